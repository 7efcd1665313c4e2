using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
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

        /// <summary>
        /// {0} is the ORDER BY expression; @db null covers every database.
        /// </summary>
        private const string QueriesSql = @"
SELECT TOP (50) DB_NAME(CONVERT(int, pa.value)) AS db_name,
       SUBSTRING(t.text, qs.statement_start_offset / 2 + 1,
           (CASE WHEN qs.statement_end_offset = -1 THEN DATALENGTH(t.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1) AS query_text,
       CONVERT(varchar(130), qs.plan_handle, 1) AS plan_handle, qs.execution_count,
       qs.total_worker_time / 1000 AS total_cpu_ms, qs.total_elapsed_time / 1000 AS total_elapsed_ms,
       qs.total_elapsed_time / qs.execution_count / 1000 AS avg_elapsed_ms, qs.total_logical_reads,
       qs.total_logical_writes, qs.total_physical_reads, qs.last_execution_time, qs.creation_time
FROM sys.dm_exec_query_stats qs
CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) t
CROSS APPLY (SELECT value FROM sys.dm_exec_plan_attributes(qs.plan_handle) WHERE attribute = N'dbid') pa
WHERE @db IS NULL OR CONVERT(int, pa.value) = DB_ID(@db)
ORDER BY {0} DESC";

        private const string PlanSql = "SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planHandle, 1))";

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

        private int Timeout
        {
            get { return _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10; }
        }

        /// <summary>
        /// The 50 cached statements with the highest value of orderBy, a column expression of
        /// sys.dm_exec_query_stats qs.
        /// </summary>
        public async Task<List<SqlQuery>> ReadQueries(string orderBy)
        {
            var table = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, string.Format(QueriesSql, orderBy), Timeout,
                new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = (object)_dbName ?? DBNull.Value });
            var queries = table.Rows.Cast<DataRow>().Select(r => new SqlQuery
            {
                DbName = r["db_name"] as string,
                QueryText = r["query_text"] as string,
                PlanHandle = r["plan_handle"] as string,
                ExecutionCount = Convert.ToInt64(r["execution_count"]),
                TotalCpuMs = Convert.ToInt64(r["total_cpu_ms"]),
                TotalElapsedMs = Convert.ToInt64(r["total_elapsed_ms"]),
                AvgElapsedMs = Convert.ToInt64(r["avg_elapsed_ms"]),
                TotalLogicalReads = Convert.ToInt64(r["total_logical_reads"]),
                TotalLogicalWrites = Convert.ToInt64(r["total_logical_writes"]),
                TotalPhysicalReads = Convert.ToInt64(r["total_physical_reads"]),
                LastExecutionTime = (DateTime)r["last_execution_time"],
                CreationTime = (DateTime)r["creation_time"]
            }).ToList();
            ListQueries = queries;
            return queries;
        }

        /// <summary>
        /// The XML of the cached plan with this handle, or null when it is no longer cached.
        /// </summary>
        public async Task<string> GetExePlan(string planHandle)
        {
            var table = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, PlanSql, Timeout,
                new SqlParameter("@planHandle", SqlDbType.VarChar, 130) { Value = planHandle });
            return table.Rows.Count == 0 ? null : table.Rows[0][0] as string;
        }

        /// <summary>
        /// Fills ListExecutionPlanOperations from the cached plan with this handle. It reads the
        /// plan before returning, since its caller reads the list straight after the call.
        /// </summary>
        public Task RefreshExePlanOperationsAsync(string planHandle)
        {
            var table = SqlDataAccess.GetDataTable(_server.ConnectionString, PlanSql, Timeout,
                new SqlParameter("@planHandle", SqlDbType.VarChar, 130) { Value = planHandle });
            ListExecutionPlanOperations = ParsePlanOperations(table.Rows.Count == 0 ? null : table.Rows[0][0] as string);
            return Task.FromResult(0);
        }

        /// <summary>
        /// The operators (RelOp elements) of a showplan, each with its parent operator, the object
        /// it reads and, for an actual plan, its rows and executions over all threads.
        /// </summary>
        public static List<SqlExecutionPlanOperation> ParsePlanOperations(string planXml)
        {
            var list = new List<SqlExecutionPlanOperation>();
            if (string.IsNullOrEmpty(planXml))
                return list;
            Func<XElement, bool> isRelOp = e => e.Name.LocalName == "RelOp";
            foreach (var relOp in XDocument.Parse(planXml).Descendants().Where(isRelOp))
            {
                var parent = relOp.Ancestors().FirstOrDefault(isRelOp);
                var obj = relOp.Descendants().FirstOrDefault(e => e.Name.LocalName == "Object" && e.Ancestors().First(isRelOp) == relOp);
                var threads = relOp.Elements().Where(e => e.Name.LocalName == "RunTimeInformation").Elements().ToList();
                list.Add(new SqlExecutionPlanOperation
                {
                    NodeId = (int)relOp.Attribute("NodeId"),
                    ParentNodeId = parent == null ? (int?)null : (int)parent.Attribute("NodeId"),
                    PhysicalOp = (string)relOp.Attribute("PhysicalOp"),
                    LogicalOp = (string)relOp.Attribute("LogicalOp"),
                    ObjectName = obj == null ? null : string.Join(".", new[] { "Database", "Schema", "Table", "Index" }
                        .Select(a => (string)obj.Attribute(a)).Where(v => v != null)),
                    EstimateRows = (double?)relOp.Attribute("EstimateRows") ?? 0,
                    EstimateIO = (double?)relOp.Attribute("EstimateIO") ?? 0,
                    EstimateCpu = (double?)relOp.Attribute("EstimateCPU") ?? 0,
                    EstimatedTotalSubtreeCost = (double?)relOp.Attribute("EstimatedTotalSubtreeCost") ?? 0,
                    ActualRows = threads.Count == 0 ? (long?)null : threads.Sum(t => (long?)t.Attribute("ActualRows") ?? 0),
                    ActualExecutions = threads.Count == 0 ? (long?)null : threads.Sum(t => (long?)t.Attribute("ActualExecutions") ?? 0)
                });
            }
            return list;
        }
    }
}
