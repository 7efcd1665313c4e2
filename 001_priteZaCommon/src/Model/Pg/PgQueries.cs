using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Pg;

namespace priteZaCommon.Model.Pg
{
    /// <summary>
    /// Query statistics of a PostgreSQL server (pg_stat_statements).
    /// </summary>
    public class PgQueries
    {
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
        /// Reads pg_stat_statements into StatementAnalysisList.
        /// </summary>
        public Task GetStatementAnalysis()
        {
            throw new NotImplementedException();
        }
    }
}
