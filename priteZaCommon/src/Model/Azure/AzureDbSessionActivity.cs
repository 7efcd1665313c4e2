using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Reads the detail and the live query statistics of the sessions of one Azure database.
    /// </summary>
    public class AzureDbSessionActivity
    {
        private const string QuerySessionText = @"
SELECT st.text
FROM sys.dm_exec_connections c
CROSS APPLY sys.dm_exec_sql_text(c.most_recent_sql_handle) st
WHERE c.session_id = @spid";

        private const string QueryPlan = @"
SELECT CONVERT(nvarchar(max), query_plan)
FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planHandle, 1))";

        // One row per operator of the plan; the threads of a parallel operator are summed.
        private const string QueryLiveStats = @"
SELECT node_id AS NodeId, physical_operator_name AS PhysicalOperatorName,
    SUM(row_count) AS [RowCount], MAX(estimate_row_count) AS EstimateRowCount,
    MAX(elapsed_time_ms) AS ElapsedTimeMs, SUM(cpu_time_ms) AS CpuTimeMs,
    SUM(logical_read_count) AS LogicalReadCount, COUNT(*) AS ThreadCount
FROM sys.dm_exec_query_profiles
WHERE session_id = @spid AND request_id = @requestId
GROUP BY node_id, physical_operator_name
ORDER BY node_id";

        private readonly AzureDb _azureDb;

        public AzureDbSessionActivity(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The last SQL text of the session and, when planHandle is given, that plan's XML.
        /// </summary>
        public async Task<SessionDetail> GetSessionDetailAsync(string spid, string planHandle)
        {
            var detail = new SessionDetail();
            detail.SqlText = (await _azureDb.QueryAsync<string>(QuerySessionText, new { spid = int.Parse(spid) })).FirstOrDefault();
            if (!string.IsNullOrEmpty(planHandle))
                detail.QueryPlan = (await _azureDb.QueryAsync<string>(QueryPlan, new { planHandle })).FirstOrDefault();
            return detail;
        }

        /// <summary>
        /// The operators of a running request's plan with their progress
        /// (sys.dm_exec_query_profiles).
        /// </summary>
        public Task<List<LiveQueryNode>> GetLiveSessionStatsAsync(int spid, int requestId)
        {
            return _azureDb.QueryAsync<LiveQueryNode>(QueryLiveStats, new { spid, requestId });
        }
    }
}
