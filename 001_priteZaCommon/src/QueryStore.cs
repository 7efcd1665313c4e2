using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace priteZaCommon
{
    /// <summary>
    /// Reads the Query Store of one database (SQL Server or Azure SQL) over the given connection
    /// string, which names that database.
    /// </summary>
    public class QueryStore
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public QueryStore(string connectionString, string dbName)
        {
            ConnectionString = connectionString;
            DbName = dbName;
        }

        public string ConnectionString { get; private set; }
        public string DbName { get; private set; }

        /// <summary>
        /// The queries that used the most resources between startTime and endTime.
        /// </summary>
        public Task<List<QueryStoreQuery>> RefreshTopResources(DateTime startTime, DateTime endTime, CancellationToken ct)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The runtime statistics of each plan of one query, per interval, between startTime and
        /// endTime.
        /// </summary>
        public Task<List<QueryStoreQueryPlanBucket>> RefreshQueryPlanBuckets(long queryId, DateTime startTime, DateTime endTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The XML of a plan of the query; with planId null, its most recently used plan.
        /// </summary>
        public Task<string> GetExePlan(long queryId, long? planId)
        {
            throw new NotImplementedException();
        }

        public Task<QueryStorePlanHistory> GetPlanHistory(string planHash, DateTime startTime, DateTime endTime)
        {
            throw new NotImplementedException();
        }

        public Task<QueryStoreProperties> GetQueryStoreProperties()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Health-check findings on the Query Store data between startTime and endTime.
        /// </summary>
        public Task<List<QueryStoreHealthCheck>> GetDbBlitz(DateTime startTime, DateTime endTime)
        {
            throw new NotImplementedException();
        }
    }
}
