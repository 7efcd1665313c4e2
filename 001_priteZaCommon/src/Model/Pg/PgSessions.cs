using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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
        /// The plan of a query, for the session detail view.
        /// </summary>
        public Task<PgSessionDetail> GetQueryPlan(string query)
        {
            throw new NotImplementedException();
        }
    }
}
