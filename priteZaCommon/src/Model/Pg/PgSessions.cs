using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Vm.Pg;

namespace priteZaCommon.Model.Pg
{
    /// <summary>
    /// The sessions of a PostgreSQL server. Also sent as it stands in the status response, so the
    /// connection string is kept in a non-public member that is never serialized.
    /// </summary>
    public class PgSessions
    {
        public PgSessions()
        {
        }

        public PgSessions(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        public List<PgStatActivity> PgStatActivityList { get; set; } = new List<PgStatActivity>();

        /// <summary>
        /// The plan of a query, for the session detail view: EXPLAIN of the query text, run in a
        /// read-only transaction that is rolled back. A query EXPLAIN cannot plan (one with
        /// parameters, or not a plannable statement) throws the server's error.
        /// </summary>
        public async Task<PgSessionDetail> GetQueryPlan(string query)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var tran = conn.BeginTransaction())
                {
                    await conn.ExecuteAsync("SET TRANSACTION READ ONLY", transaction: tran).ConfigureAwait(false);
                    var lines = await conn.QueryAsync<string>("EXPLAIN " + query, transaction: tran).ConfigureAwait(false);
                    tran.Rollback();
                    return new PgSessionDetail { Query = query, Plan = string.Join("\n", lines) };
                }
            }
        }
    }
}
