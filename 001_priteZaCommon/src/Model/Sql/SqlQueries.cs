using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The expensive, slow and recent queries of one SQL Server, or of one of its databases, read
    /// from the plan cache, and the plans of single queries.
    /// </summary>
    public class SqlQueries
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;
        private readonly string _dbName;

        /// <summary>
        /// A null dbName covers the whole server.
        /// </summary>
        public SqlQueries(SqlServer server, string dbName)
        {
            _server = server;
            _dbName = dbName;
            ListQueries = new List<SqlQuery>();
            ListSlowQueries = new List<SqlQuery>();
            ListRecentQueries = new List<SqlQuery>();
            ListCpuQueries = new List<SqlQuery>();
            ListReadsQueries = new List<SqlQuery>();
            ListExecutionPlanOperations = new List<SqlExecutionPlanOperation>();
        }

        public List<SqlQuery> ListQueries { get; set; }
        public List<SqlQuery> ListSlowQueries { get; set; }
        public List<SqlQuery> ListRecentQueries { get; set; }
        public List<SqlQuery> ListCpuQueries { get; set; }
        public List<SqlQuery> ListReadsQueries { get; set; }
        public List<SqlExecutionPlanOperation> ListExecutionPlanOperations { get; set; }

        /// <summary>
        /// The XML of the cached plan with this handle.
        /// </summary>
        public Task<string> GetExePlan(string planHandle)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fills ListExecutionPlanOperations from the cached plan with this handle.
        /// </summary>
        public Task RefreshExePlanOperationsAsync(string planHandle)
        {
            throw new NotImplementedException();
        }
    }
}
