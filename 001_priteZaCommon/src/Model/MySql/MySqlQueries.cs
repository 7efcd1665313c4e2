using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.MySql;

namespace priteZaCommon.Model.MySql
{
    /// <summary>
    /// The statement statistics of a MySQL or MariaDB server (sys.statement_analysis).
    /// </summary>
    public class MySqlQueries
    {
        public MySqlQueries(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// Filled by GetStatementAnalysis.
        /// </summary>
        public List<MySqlStatementAnalysis> StatementAnalysisList { get; set; } = new List<MySqlStatementAnalysis>();

        /// <summary>
        /// Reads sys.statement_analysis into StatementAnalysisList.
        /// </summary>
        public Task GetStatementAnalysis()
        {
            throw new NotImplementedException();
        }
    }
}
