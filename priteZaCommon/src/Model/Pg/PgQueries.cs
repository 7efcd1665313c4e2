using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using priteZaCommon.DTO.Pg;

namespace priteZaCommon.Model.Pg
{
    /// <summary>
    /// Query statistics of a PostgreSQL server (pg_stat_statements).
    /// </summary>
    public class PgQueries
    {
        /// <summary>
        /// The statements with the most execution time first, as many as the analysis shows.
        /// </summary>
        private const int StatementLimit = 100;

        private const string StatementsSql =
            "SELECT r.rolname AS username, d.datname, s.queryid, s.query, s.calls," +
            " s.total_exec_time AS totalexectime, s.mean_exec_time AS meanexectime," +
            " s.min_exec_time AS minexectime, s.max_exec_time AS maxexectime, s.rows," +
            " s.shared_blks_hit AS sharedblkshit, s.shared_blks_read AS sharedblksread," +
            " s.temp_blks_written AS tempblkswritten" +
            " FROM pg_stat_statements s" +
            " LEFT JOIN pg_roles r ON r.oid = s.userid LEFT JOIN pg_database d ON d.oid = s.dbid" +
            " ORDER BY s.total_exec_time DESC LIMIT @limit";

        public PgQueries(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// The statements read by the last GetStatementAnalysis.
        /// </summary>
        public List<PgStatStatement> StatementAnalysisList { get; set; } = new List<PgStatStatement>();

        /// <summary>
        /// Reads pg_stat_statements into StatementAnalysisList. Throws the server's error when the
        /// extension is not installed in the maintenance database or not preloaded.
        /// </summary>
        public async Task GetStatementAnalysis()
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                StatementAnalysisList = (await conn.QueryAsync<PgStatStatement>(StatementsSql, new { limit = StatementLimit }).ConfigureAwait(false)).ToList();
            }
        }
    }
}
