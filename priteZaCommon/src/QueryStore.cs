/*
 * Reads one database's Query Store through its catalog views and turns the rows into report
 * objects: the top queries of a time window, per-plan statistics by interval, a plan's XML, the
 * store's settings and health findings. Each reader opens its own connection and runs one command
 * with a 120-second timeout, mostly through GetTableAsync. Windowed queries get @startTime and
 * @endTime from WindowParameters and keep any interval that overlaps the window. The per-query and
 * per-hash readers share PlanStatsSql and fold its rows with BucketPlans. Instances hold only the
 * two strings given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace priteZaCommon
{
    /// <summary>
    /// Reads the Query Store of one database (SQL Server or Azure SQL) over the given connection
    /// string, which names that database.
    /// </summary>
    public class QueryStore
    {
        /// <summary>
        /// Shared by all instances; only RefreshTopResources writes to it here.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// How many queries a top-resources list keeps.
        /// </summary>
        public const int TopResourcesCount = 25;

        /// <summary>
        /// Set on every command, above the 30-second SqlCommand default, since aggregations over a
        /// wide window can run long.
        /// </summary>
        private const int CommandTimeoutSeconds = 120;

        /// <summary>
        /// Attached unchanged to every health-check finding as its Url.
        /// </summary>
        private const string HealthCheckUrl = "https://learn.microsoft.com/sql/relational-databases/performance/best-practice-with-the-query-store";

        private const string TopResourcesSql = @"
WITH totals AS (
    SELECT p.query_id,
        COUNT(DISTINCT p.plan_id) AS plan_count,
        SUM(rs.count_executions) AS execution_count,
        SUM(rs.avg_duration * rs.count_executions) / 1000.0 AS total_duration_ms,
        SUM(rs.avg_cpu_time * rs.count_executions) / 1000.0 AS total_cpu_ms,
        SUM(rs.avg_logical_io_reads * rs.count_executions) AS total_logical_reads,
        SUM(rs.avg_logical_io_writes * rs.count_executions) AS total_logical_writes,
        SUM(rs.avg_physical_io_reads * rs.count_executions) AS total_physical_reads,
        SUM(rs.avg_query_max_used_memory * rs.count_executions) * 8.0 AS total_memory_grant_kb,
        MAX(rs.last_execution_time) AS last_execution_time
    FROM sys.query_store_runtime_stats AS rs
    JOIN sys.query_store_runtime_stats_interval AS rsi ON rsi.runtime_stats_interval_id = rs.runtime_stats_interval_id
    JOIN sys.query_store_plan AS p ON p.plan_id = rs.plan_id
    WHERE rsi.end_time > @startTime AND rsi.start_time < @endTime
    GROUP BY p.query_id
)
SELECT TOP (@top) t.*, CONVERT(varchar(18), q.query_hash, 1) AS query_hash, OBJECT_NAME(q.object_id) AS object_name, qt.query_sql_text
FROM totals AS t
JOIN sys.query_store_query AS q ON q.query_id = t.query_id
JOIN sys.query_store_query_text AS qt ON qt.query_text_id = q.query_text_id
ORDER BY t.total_duration_ms DESC;";

        /// <summary>
        /// The runtime statistics rows of plans, one per plan, interval and execution type; the
        /// caller adds the condition on the plans.
        /// </summary>
        private const string PlanStatsSql = @"
SELECT p.query_id, p.plan_id, CONVERT(varchar(18), p.query_plan_hash, 1) AS query_plan_hash, p.is_forced_plan,
    rsi.start_time, rsi.end_time, rs.count_executions, rs.avg_duration, rs.avg_cpu_time, rs.avg_logical_io_reads,
    rs.avg_logical_io_writes, rs.avg_physical_io_reads, rs.avg_rowcount
FROM sys.query_store_runtime_stats AS rs
JOIN sys.query_store_runtime_stats_interval AS rsi ON rsi.runtime_stats_interval_id = rs.runtime_stats_interval_id
JOIN sys.query_store_plan AS p ON p.plan_id = rs.plan_id
WHERE rsi.end_time > @startTime AND rsi.start_time < @endTime AND ";

        private const string ExePlanSql = @"
SELECT TOP (1) query_plan FROM sys.query_store_plan
WHERE query_id = @queryId AND (@planId IS NULL OR plan_id = @planId)
ORDER BY last_execution_time DESC;";

        /// <summary>
        /// The options view describes the current database only, so the connection string decides
        /// whose store is read.
        /// </summary>
        private const string PropertiesSql = @"
SELECT actual_state_desc, desired_state_desc, readonly_reason, current_storage_size_mb, max_storage_size_mb,
    flush_interval_seconds, interval_length_minutes, stale_query_threshold_days, max_plans_per_query,
    query_capture_mode_desc, size_based_cleanup_mode_desc, wait_stats_capture_mode_desc
FROM sys.database_query_store_options;";

        /// <summary>
        /// Five checks are joined by UNION ALL, so each must give the same four columns; the first
        /// SELECT names them and ORDER BY priority sorts the union. Storage counts as nearly full
        /// at 90%: current * 10 &gt;= max * 9, so 900 of 1000 MB trips it and 899 does not. Only
        /// the last two checks use the window. execution_type 0 is a regular run, so the rest
        /// report aborted or failed runs.
        /// </summary>
        private const string HealthChecksSql = @"
SELECT 1 AS priority, N'Query Store' AS findings_group, N'Query Store is not in its desired state' AS finding,
    N'Actual state ' + actual_state_desc + N', desired state ' + desired_state_desc + N', read-only reason ' + CAST(readonly_reason AS nvarchar(20)) AS details
FROM sys.database_query_store_options WHERE actual_state_desc <> desired_state_desc
UNION ALL
SELECT 10, N'Query Store', N'Query Store storage is nearly full',
    CAST(current_storage_size_mb AS nvarchar(20)) + N' MB used of ' + CAST(max_storage_size_mb AS nvarchar(20)) + N' MB'
FROM sys.database_query_store_options WHERE max_storage_size_mb > 0 AND current_storage_size_mb * 10 >= max_storage_size_mb * 9
UNION ALL
SELECT 20, N'Execution Plans', N'A forced plan fails',
    N'Query ' + CAST(query_id AS nvarchar(20)) + N', plan ' + CAST(plan_id AS nvarchar(20)) + N': ' + CAST(force_failure_count AS nvarchar(20)) + N' failures, last ' + ISNULL(last_force_failure_reason_desc, N'')
FROM sys.query_store_plan WHERE is_forced_plan = 1 AND force_failure_count > 0
UNION ALL
SELECT 50, N'Execution Plans', N'A query ran with several plans',
    N'Query ' + CAST(p.query_id AS nvarchar(20)) + N' ran with ' + CAST(COUNT(DISTINCT p.plan_id) AS nvarchar(20)) + N' plans'
FROM sys.query_store_runtime_stats AS rs
JOIN sys.query_store_runtime_stats_interval AS rsi ON rsi.runtime_stats_interval_id = rs.runtime_stats_interval_id
JOIN sys.query_store_plan AS p ON p.plan_id = rs.plan_id
WHERE rsi.end_time > @startTime AND rsi.start_time < @endTime
GROUP BY p.query_id HAVING COUNT(DISTINCT p.plan_id) > 1
UNION ALL
SELECT 50, N'Execution', N'Executions of a query were aborted or failed',
    N'Query ' + CAST(p.query_id AS nvarchar(20)) + N': ' + CAST(SUM(rs.count_executions) AS nvarchar(20)) + N' ' + LOWER(rs.execution_type_desc) + N' executions'
FROM sys.query_store_runtime_stats AS rs
JOIN sys.query_store_runtime_stats_interval AS rsi ON rsi.runtime_stats_interval_id = rs.runtime_stats_interval_id
JOIN sys.query_store_plan AS p ON p.plan_id = rs.plan_id
WHERE rsi.end_time > @startTime AND rsi.start_time < @endTime AND rs.execution_type <> 0
GROUP BY p.query_id, rs.execution_type_desc
ORDER BY priority;";

        /// <summary>
        /// Only stores the strings; nothing connects until a method runs, so a bad connection
        /// string surfaces on the first call.
        /// </summary>
        public QueryStore(string connectionString, string dbName)
        {
            ConnectionString = connectionString;
            DbName = dbName;
        }

        public string ConnectionString { get; private set; }
        /// <summary>
        /// Copied onto each result object; the database actually read is the one the connection
        /// string names.
        /// </summary>
        public string DbName { get; private set; }

        /// <summary>
        /// The queries that used the most resources between startTime and endTime.
        /// </summary>
        public async Task<List<QueryStoreQuery>> RefreshTopResources(DateTime startTime, DateTime endTime, CancellationToken ct)
        {
            // The window parameters and @top are merged into one array for GetTableAsync's params
            // argument.
            var table = await GetTableAsync(TopResourcesSql, ct, WindowParameters(startTime, endTime)
                .Concat(new[] { new SqlParameter("@top", SqlDbType.Int) { Value = TopResourcesCount } }).ToArray());
            var queries = new List<QueryStoreQuery>();
            foreach (DataRow row in table.Rows)
            {
                // execution_count is a SUM over bigint, so it arrives as long. Each average below
                // divides a total by it: 35 ms over 40 runs gives 0.875 ms.
                var count = row.Field<long>("execution_count");
                // Field<T> must match each column's type exactly: plan_count is a COUNT (int),
                // query_id is long, and the float sums are double. last_execution_time is a
                // datetimeoffset shown in local time.
                queries.Add(new QueryStoreQuery
                {
                    DbName = DbName,
                    QueryId = row.Field<long>("query_id"),
                    ObjectName = row.Field<string>("object_name"),
                    QueryText = row.Field<string>("query_sql_text"),
                    QueryHash = row.Field<string>("query_hash"),
                    PlanCount = row.Field<int>("plan_count"),
                    ExecutionCount = count,
                    TotalDurationMs = row.Field<double>("total_duration_ms"),
                    AvgDurationMs = row.Field<double>("total_duration_ms") / count,
                    TotalCpuMs = row.Field<double>("total_cpu_ms"),
                    AvgCpuMs = row.Field<double>("total_cpu_ms") / count,
                    TotalLogicalReads = row.Field<double>("total_logical_reads"),
                    AvgLogicalReads = row.Field<double>("total_logical_reads") / count,
                    TotalLogicalWrites = row.Field<double>("total_logical_writes"),
                    TotalPhysicalReads = row.Field<double>("total_physical_reads"),
                    AvgMemoryGrantKb = row.Field<double>("total_memory_grant_kb") / count,
                    LastExecutionTime = row.Field<DateTimeOffset?>("last_execution_time")?.LocalDateTime
                });
            }
            logger.Debug("RefreshTopResources, DB: " + DbName + ", queries: " + queries.Count);
            return queries;
        }

        /// <summary>
        /// The runtime statistics of each plan of one query, per interval, between startTime and
        /// endTime.
        /// </summary>
        public async Task<List<QueryStoreQueryPlanBucket>> RefreshQueryPlanBuckets(long queryId, DateTime startTime, DateTime endTime)
        {
            // PlanStatsSql ends in AND, so the query filter is appended as text, while the id
            // itself goes in as a parameter.
            var table = await GetTableAsync(PlanStatsSql + "p.query_id = @queryId;", CancellationToken.None, WindowParameters(startTime, endTime)
                .Concat(new[] { new SqlParameter("@queryId", SqlDbType.BigInt) { Value = queryId } }).ToArray());
            return BucketPlans(table);
        }

        /// <summary>
        /// The XML of a plan of the query; with planId null, its most recently used plan.
        /// </summary>
        public async Task<string> GetExePlan(long queryId, long? planId)
        {
            // Reads a single value, so it uses its own connection and ExecuteScalarAsync instead
            // of GetTableAsync.
            using (var conn = new SqlConnection(ConnectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(ExePlanSql, conn) { CommandTimeout = CommandTimeoutSeconds })
                {
                    cmd.Parameters.Add(new SqlParameter("@queryId", SqlDbType.BigInt) { Value = queryId });
                    // A parameter whose Value is C# null is not sent at all, so a null planId
                    // becomes DBNull.Value, which ExePlanSql reads as "any plan".
                    cmd.Parameters.Add(new SqlParameter("@planId", SqlDbType.BigInt) { Value = (object)planId ?? DBNull.Value });
                    // query_plan is text, so the plan comes back as a string; with no matching row
                    // the method returns null.
                    return await cmd.ExecuteScalarAsync() as string;
                }
            }
        }

        /// <summary>
        /// planHash is a query plan hash as the buckets give it ("0x" and 16 hex digits).
        /// </summary>
        public async Task<QueryStorePlanHistory> GetPlanHistory(string planHash, DateTime startTime, DateTime endTime)
        {
            // The server turns the "0x" text back into binary(8) (style 1 reads the prefix), so
            // the filter compares stored hashes. One hash can cover plans of several queries,
            // hence the distinct id lists below.
            var table = await GetTableAsync(PlanStatsSql + "p.query_plan_hash = CONVERT(binary(8), @planHash, 1);", CancellationToken.None, WindowParameters(startTime, endTime)
                .Concat(new[] { new SqlParameter("@planHash", SqlDbType.VarChar, 18) { Value = planHash } }).ToArray());
            // The rows are materialized once, for the two id lists.
            var rows = table.AsEnumerable().ToList();
            return new QueryStorePlanHistory
            {
                QueryPlanHash = planHash,
                QueryIds = rows.Select(r => r.Field<long>("query_id")).Distinct().OrderBy(id => id).ToList(),
                PlanIds = rows.Select(r => r.Field<long>("plan_id")).Distinct().OrderBy(id => id).ToList(),
                Buckets = BucketPlans(table)
            };
        }

        /// <summary>
        /// A public entry point without a token; the overload that takes one is internal.
        /// </summary>
        public Task<QueryStoreProperties> GetQueryStoreProperties()
        {
            return GetQueryStoreProperties(CancellationToken.None);
        }

        internal async Task<QueryStoreProperties> GetQueryStoreProperties(CancellationToken ct)
        {
            var table = await GetTableAsync(PropertiesSql, ct);
            var row = table.Rows[0];
            // readonly_reason is int and the size, interval and limit columns are bigint, which
            // the Field<T> types below must match.
            return new QueryStoreProperties
            {
                DbName = DbName,
                ActualState = row.Field<string>("actual_state_desc"),
                DesiredState = row.Field<string>("desired_state_desc"),
                ReadOnlyReason = row.Field<int>("readonly_reason"),
                CurrentStorageSizeMb = row.Field<long>("current_storage_size_mb"),
                MaxStorageSizeMb = row.Field<long>("max_storage_size_mb"),
                FlushIntervalSeconds = row.Field<long>("flush_interval_seconds"),
                IntervalLengthMinutes = row.Field<long>("interval_length_minutes"),
                StaleQueryThresholdDays = row.Field<long>("stale_query_threshold_days"),
                MaxPlansPerQuery = row.Field<long>("max_plans_per_query"),
                QueryCaptureMode = row.Field<string>("query_capture_mode_desc"),
                SizeBasedCleanupMode = row.Field<string>("size_based_cleanup_mode_desc"),
                WaitStatsCaptureMode = row.Field<string>("wait_stats_capture_mode_desc")
            };
        }

        /// <summary>
        /// Health-check findings on the Query Store data between startTime and endTime.
        /// </summary>
        public async Task<List<QueryStoreHealthCheck>> GetDbBlitz(DateTime startTime, DateTime endTime)
        {
            var table = await GetTableAsync(HealthChecksSql, CancellationToken.None, WindowParameters(startTime, endTime));
            // The list keeps the priority order that the SQL's ORDER BY gives.
            return table.AsEnumerable().Select(row => new QueryStoreHealthCheck
            {
                Priority = row.Field<int>("priority"),
                DbName = DbName,
                FindingsGroup = row.Field<string>("findings_group"),
                Finding = row.Field<string>("finding"),
                Details = row.Field<string>("details"),
                Url = HealthCheckUrl
            }).ToList();
        }

        /// <summary>
        /// Query Store keeps a row per plan, interval and execution type (regular, aborted,
        /// exception): each bucket joins those of one plan and interval, its averages weighted by
        /// the executions of each row. Durations come in microseconds and go out in ms. Ordered
        /// by interval, then plan.
        /// </summary>
        public static List<QueryStoreQueryPlanBucket> BucketPlans(DataTable planStats)
        {
            var buckets = new List<QueryStoreQueryPlanBucket>();
            // Groups by plan and interval start. Rows within a group differ only in execution
            // type, so the query id, hash, end time and forced flag are taken from the first row.
            var groups = planStats.AsEnumerable().GroupBy(r => new { PlanId = r.Field<long>("plan_id"), Start = r.Field<DateTimeOffset>("start_time") });
            foreach (var g in groups)
            {
                var first = g.First();
                var count = g.Sum(r => r.Field<long>("count_executions"));
                // A weighted mean: each row's average times its executions, summed, over the
                // group's executions. Example: 4,000 µs over 9 runs and 40,000 µs over 1 give
                // (36,000 + 40,000) / 10 = 7,600 µs, or 7.6 ms after the /1000 below.
                Func<string, double> average = column => g.Sum(r => r.Field<double>(column) * r.Field<long>("count_executions")) / count;
                buckets.Add(new QueryStoreQueryPlanBucket
                {
                    QueryId = first.Field<long>("query_id"),
                    PlanId = g.Key.PlanId,
                    QueryPlanHash = first.Field<string>("query_plan_hash"),
                    StartTime = g.Key.Start.LocalDateTime,
                    EndTime = first.Field<DateTimeOffset>("end_time").LocalDateTime,
                    ExecutionCount = count,
                    AvgDurationMs = average("avg_duration") / 1000,
                    AvgCpuMs = average("avg_cpu_time") / 1000,
                    AvgLogicalReads = average("avg_logical_io_reads"),
                    AvgLogicalWrites = average("avg_logical_io_writes"),
                    AvgPhysicalReads = average("avg_physical_io_reads"),
                    AvgRowCount = average("avg_rowcount"),
                    IsForcedPlan = first.Field<bool>("is_forced_plan")
                });
            }
            // Sorted here because GroupBy keeps the order in which rows first appear, and
            // PlanStatsSql has no ORDER BY.
            return buckets.OrderBy(b => b.StartTime).ThenBy(b => b.PlanId).ToList();
        }

        /// <summary>
        /// The Query Store's interval times are datetimeoffset; the window's times are taken as
        /// local unless they are UTC.
        /// </summary>
        private static SqlParameter[] WindowParameters(DateTime startTime, DateTime endTime)
        {
            // new DateTimeOffset(DateTime) takes the offset from Kind. Example: 09:00 Unspecified
            // on a +02:00 machine becomes 09:00+02:00, which is 07:00 UTC.
            return new[]
            {
                new SqlParameter("@startTime", SqlDbType.DateTimeOffset) { Value = new DateTimeOffset(startTime) },
                new SqlParameter("@endTime", SqlDbType.DateTimeOffset) { Value = new DateTimeOffset(endTime) }
            };
        }

        /// <summary>
        /// Each call opens, uses and disposes its own connection, so none stays open between calls.
        /// The token reaches the open and the execute.
        /// </summary>
        private async Task<DataTable> GetTableAsync(string sql, CancellationToken ct, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds })
                {
                    // A SqlParameter can belong to one collection at a time, which is why every
                    // caller builds fresh ones.
                    cmd.Parameters.AddRange(parameters);
                    using (var reader = await cmd.ExecuteReaderAsync(ct))
                    {
                        var table = new DataTable();
                        // Load takes column names and types from the reader, which the Field<T>
                        // calls downstream rely on.
                        table.Load(reader);
                        return table;
                    }
                }
            }
        }
    }
}
