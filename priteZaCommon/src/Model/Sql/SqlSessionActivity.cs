using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Reads the detail and the live query progress of single sessions of one SQL Server.
    /// </summary>
    public class SqlSessionActivity
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string SessionTextSql = @"
SELECT t.text
FROM sys.dm_exec_connections c
CROSS APPLY sys.dm_exec_sql_text(c.most_recent_sql_handle) t
WHERE c.session_id = @spid";

        private const string PlanSql = "SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planHandle, 1))";

        private const string LiveStatsSql = @"
SELECT node_id, physical_operator_name, OBJECT_NAME(object_id, database_id) AS object_name, row_count,
       estimate_row_count, elapsed_time_ms, cpu_time_ms, logical_read_count
FROM sys.dm_exec_query_profiles
WHERE session_id = @spid AND request_id = @requestId
ORDER BY node_id, thread_id";

        private readonly SqlServer _server;

        public SqlSessionActivity(SqlServer server)
        {
            _server = server;
        }

        private int Timeout
        {
            get { return _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10; }
        }

        /// <summary>
        /// The SQL text and plan of a session: the last batch the session sent, and the cached
        /// plan of planHandle when one is given.
        /// </summary>
        public SessionDetail GetSessionDetail(string spid, string planHandle)
        {
            var detail = new SessionDetail();
            var text = SqlDataAccess.GetDataTable(_server.ConnectionString, SessionTextSql, Timeout, new SqlParameter("@spid", int.Parse(spid)));
            if (text.Rows.Count > 0)
                detail.SqlText = text.Rows[0][0] as string;
            if (!string.IsNullOrEmpty(planHandle))
            {
                var plan = SqlDataAccess.GetDataTable(_server.ConnectionString, PlanSql, Timeout,
                    new SqlParameter("@planHandle", SqlDbType.VarChar, 130) { Value = planHandle });
                if (plan.Rows.Count > 0)
                    detail.QueryPlan = plan.Rows[0][0] as string;
            }
            return detail;
        }

        /// <summary>
        /// The operators of the query a session runs now, with their progress. The rows of a
        /// parallel operator's threads are added up.
        /// </summary>
        public List<LiveQueryNode> GetLiveSessionStats(int spid, int requestId)
        {
            var table = SqlDataAccess.GetDataTable(_server.ConnectionString, LiveStatsSql, Timeout,
                new SqlParameter("@spid", spid), new SqlParameter("@requestId", requestId));
            return table.Rows.Cast<DataRow>().GroupBy(r => Convert.ToInt32(r["node_id"])).Select(g => new LiveQueryNode
            {
                NodeId = g.Key,
                PhysicalOperatorName = g.First()["physical_operator_name"].ToString(),
                ObjectName = g.First()["object_name"] as string,
                RowCount = g.Sum(r => Convert.ToInt64(r["row_count"])),
                EstimateRowCount = Convert.ToInt64(g.First()["estimate_row_count"]),
                ElapsedTimeMs = g.Max(r => Convert.ToInt64(r["elapsed_time_ms"])),
                CpuTimeMs = g.Sum(r => Convert.ToInt64(r["cpu_time_ms"])),
                LogicalReadCount = g.Sum(r => Convert.ToInt64(r["logical_read_count"]))
            }).ToList();
        }
    }
}
