/*
 * Samples one database of an Azure SQL logical server and keeps what it read in public properties
 * for readers. Every query opens its own SqlConnection and runs through Dapper under
 * QueryTimeoutSeconds. RefreshAsync is the entry point: each sample reads resource stats, the
 * sessions and, if asked, the waits. Once a minute it also reads properties, storage and
 * permissions through GetProps, SetStorage and GetPermissions. The internal Set methods take
 * results that were already read and replace the matching properties, and SetWaits keeps the
 * previous totals so it can report growth between calls. GetDeadLocks runs on the parent server's
 * connection string instead of this database's.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// One database of an Azure SQL logical server and what was last read from it. Its instance
    /// name is "server::db" (TVIHelper.AzInstanceSeparator).
    /// </summary>
    public class AzureDb : Server
    {
        /// <summary>
        /// Only the newest row is read. Its column names become the keys of
        /// PointInTimeCountersDictionary, and SetResourceStats looks up dtu_limit and cpu_limit by
        /// these exact names.
        /// </summary>
        private const string QueryResourceStats = @"
SELECT TOP (1) avg_cpu_percent, avg_data_io_percent, avg_log_write_percent, avg_memory_usage_percent,
    xtp_storage_percent, max_worker_percent, max_session_percent, dtu_limit, cpu_limit,
    avg_instance_cpu_percent, avg_instance_memory_percent
FROM sys.dm_db_resource_stats
ORDER BY end_time DESC";

        /// <summary>
        /// The aliases match WaitTotal's properties so Dapper can map them. NULLIF makes the
        /// averages NULL instead of dividing by zero when waiting_tasks_count is 0.
        /// PcOfAllWaitTypes divides by a window sum over all returned rows, so waits of 300 and 100
        /// ms give 75 and 25.
        /// </summary>
        private const string QueryWaits = @"
SELECT wait_type AS WaitType, wait_time_ms AS WaitTime, signal_wait_time_ms AS SignalWaitTime,
    wait_time_ms - signal_wait_time_ms AS ResourceWaitTime, max_wait_time_ms AS MaxWaitTime,
    waiting_tasks_count AS WaitingTasksCount,
    CAST(wait_time_ms * 1.0 / NULLIF(waiting_tasks_count, 0) AS float) AS AvgWaitTime,
    CAST(signal_wait_time_ms * 1.0 / NULLIF(waiting_tasks_count, 0) AS float) AS AvgSignalWaitTime,
    CAST((wait_time_ms - signal_wait_time_ms) * 1.0 / NULLIF(waiting_tasks_count, 0) AS float) AS AvgResourceWaitTime,
    CAST(100.0 * wait_time_ms / NULLIF(SUM(wait_time_ms) OVER (), 0) AS real) AS PcOfAllWaitTypes
FROM sys.dm_db_wait_stats
WHERE wait_time_ms > 0
ORDER BY wait_time_ms DESC";

        private const string QuerySessions = @"
SELECT CAST(s.session_id AS int) AS SessionId, ISNULL(r.request_id, 0) AS RequestId,
    CONVERT(nvarchar(11), NULLIF(r.blocking_session_id, 0)) AS BlockingSpid,
    DB_NAME(COALESCE(r.database_id, s.database_id)) AS DbName, COALESCE(r.status, s.status) AS Status,
    s.program_name AS Program, s.login_name AS [User], r.command AS Command,
    CASE WHEN @includeText = 1 THEN st.text END AS Query,
    CONVERT(varchar(130), r.plan_handle, 1) AS PlanHandle
FROM sys.dm_exec_sessions s
LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id
OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) st
WHERE s.is_user_process = 1 AND s.session_id <> @@SPID
ORDER BY s.session_id";

        /// <summary>
        /// This returns two result sets. GetProps loads the first into a DataTable and then reads
        /// the query store state from the second.
        /// </summary>
        private const string QueryProps = @"
SELECT name, state_desc, user_access_desc, collation_name, compatibility_level, is_in_standby, is_read_only,
    log_reuse_wait_desc, snapshot_isolation_state_desc, is_auto_create_stats_on, is_auto_update_stats_on,
    is_auto_update_stats_async_on, is_ansi_null_default_on, is_ansi_nulls_on, is_ansi_padding_on,
    is_ansi_warnings_on, is_arithabort_on, is_concat_null_yields_null_on, is_numeric_roundabort_on,
    is_quoted_identifier_on, is_fulltext_enabled, is_published, is_subscribed, is_merge_published,
    is_distributor, is_sync_with_backup, is_broker_enabled
FROM sys.databases
WHERE database_id = DB_ID();
SELECT actual_state_desc FROM sys.database_query_store_options;";

        // The storage figures as sp_spaceused computes them, plus the data files' allocated and
        // used space and the log space used.
        private const string QueryStorage = @"
SELECT DB_NAME() AS dbname,
    CONVERT(decimal(18, 2), f.total_pages * 8 / 1024.0) AS size,
    CONVERT(decimal(18, 2), (f.data_pages - p.reserved) * 8 / 1024.0) AS unallocated_mb,
    CONVERT(decimal(18, 2), p.reserved * 8 / 1024.0) AS reserved_mb,
    CONVERT(decimal(18, 2), p.data * 8 / 1024.0) AS data_mb,
    CONVERT(decimal(18, 2), (p.used - p.data) * 8 / 1024.0) AS index_mb,
    CONVERT(decimal(18, 2), (p.reserved - p.used) * 8 / 1024.0) AS unused_mb,
    CAST(f.data_pages * 8 / 1024.0 AS float) AS allocated_mb,
    CAST(f.data_used_pages * 8 / 1024.0 AS float) AS used_mb,
    (SELECT used_log_space_in_bytes / 1024 FROM sys.dm_db_log_space_usage) AS log_used_kb
FROM (SELECT SUM(CAST(size AS bigint)) AS total_pages,
        SUM(CASE WHEN type = 0 THEN CAST(size AS bigint) ELSE 0 END) AS data_pages,
        SUM(CASE WHEN type = 0 THEN CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint) ELSE 0 END) AS data_used_pages
    FROM sys.database_files) f
CROSS JOIN (SELECT ISNULL(SUM(reserved_page_count), 0) AS reserved, ISNULL(SUM(used_page_count), 0) AS used,
        ISNULL(SUM(CASE WHEN index_id < 2 THEN in_row_data_page_count + lob_used_page_count + row_overflow_used_page_count
            ELSE lob_used_page_count + row_overflow_used_page_count END), 0) AS data
    FROM sys.dm_db_partition_stats) p";

        private const string QueryKill = "DECLARE @kill nvarchar(30) = N'KILL ' + CONVERT(nvarchar(11), @spid); EXEC (@kill);";

        // Run on master: the deadlocks that Azure SQL records for the whole server.
        private const string QueryDeadlocks = @"
WITH dl AS (
    SELECT CAST(event_data AS xml) AS x, timestamp_utc
    FROM sys.fn_xe_telemetry_blob_target_read_file('dl', NULL, NULL, NULL)
    WHERE object_name = 'database_xml_deadlock_report'),
g AS (
    SELECT timestamp_utc, x.query('(event/data[@name=""xml_report""]/value/deadlock)[1]') AS graph
    FROM dl
    WHERE x.value('(event/data[@name=""database_name""]/value)[1]', 'nvarchar(128)') = @dbName)
SELECT TOP (@count) CONVERT(datetime2, timestamp_utc) AS [Time],
    STUFF((SELECT DISTINCT ', ' + r.value('@objectname', 'nvarchar(512)')
        FROM g.graph.nodes('deadlock/resource-list/*') o(r)
        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '') AS ResourceObjects,
    STUFF((SELECT CHAR(10) + p.value('(inputbuf)[1]', 'nvarchar(max)')
        FROM g.graph.nodes('deadlock/process-list/process') q(p)
        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '') AS QueryText,
    CONVERT(nvarchar(max), graph) AS Graph
FROM g
ORDER BY timestamp_utc DESC";

        /// <summary>
        /// It starts at MinValue so the first RefreshAsync runs the once-a-minute queries. It is
        /// set only after all of those succeed, so a failed sample makes the next one try them
        /// again.
        /// </summary>
        private DateTime _lastEveryMinuteQueries = DateTime.MinValue;
        /// <summary>
        /// Holds the cumulative wait time per wait type from the previous SetWaits call. It is null
        /// before the first call.
        /// </summary>
        private Dictionary<string, long> _previousWaitTimes;

        /// <summary>
        /// "server::db".
        /// </summary>
        public string FullyQualifiedDbName { get; set; }

        /// <summary>
        /// The name under which the clients know this database: "server::db".
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// GetDeadLocks uses this server's connection string, so it must be set before deadlocks
        /// are read.
        /// </summary>
        public AzureServer ParentAzureServer { get; set; }
        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }
        public string SqlConnectionErrorMessage { get; set; }
        /// <summary>
        /// The command timeout for every query here except ExecuteScalarQuery, which takes its own.
        /// </summary>
        public int QueryTimeoutSeconds { get; set; } = 10;

        public string ServiceTier { get; set; }
        public string ServiceObjective { get; set; }
        public string ElasticPoolName { get; set; }
        /// <summary>
        /// DtuLimit and CoreCount are set by SetResourceStats and are 0 when the newest row has no
        /// value for them.
        /// </summary>
        public int DtuLimit { get; set; }
        public int CoreCount { get; set; }
        /// <summary>
        /// Set by SetStorage from the storage query's allocated_mb, used_mb and log_used_kb; a NULL
        /// log figure becomes 0.
        /// </summary>
        public double AzureAllocatedStorageMb { get; set; }
        public double AzureStorageMb { get; set; }
        public long LogFilesUsedSizeKb { get; set; }

        /// <summary>
        /// Set from GetPermissions on the once-a-minute samples; between those they keep the last
        /// values read.
        /// </summary>
        public bool HasViewDatabaseState { get; set; }
        public bool HasViewDefinition { get; set; }
        public bool HasAlterEventSession { get; set; }
        public bool HasKillDatabaseConnection { get; set; }

        /// <summary>
        /// sys.databases state_desc.
        /// </summary>
        public string PropStateDesc { get; set; }

        /// <summary>
        /// sys.databases user_access_desc.
        /// </summary>
        public string AccessLevel { get; set; }

        public string Collation { get; set; }
        public int CompatibilityLevel { get; set; }

        /// <summary>
        /// sys.databases snapshot_isolation_state_desc.
        /// </summary>
        public string SnapshotIsolation { get; set; }

        /// <summary>
        /// sys.databases log_reuse_wait_desc.
        /// </summary>
        public string LogReuseWait { get; set; }

        /// <summary>
        /// Each of these flags is false when its column holds anything other than a bool, DBNull
        /// included.
        /// </summary>
        public bool AutoCreateStats { get; set; }
        public bool AutoUpdateStats { get; set; }
        public bool AutoUpdateStatsAsync { get; set; }
        public bool AnsiNullDefault { get; set; }
        public bool AnsiNulls { get; set; }
        public bool AnsiPadding { get; set; }
        public bool AnsiWarnings { get; set; }
        public bool ArithAbort { get; set; }
        public bool ConcatNullYieldsNull { get; set; }
        public bool NumericRoundAbort { get; set; }
        public bool QuotedIdentifier { get; set; }
        public bool FulltextEnabled { get; set; }
        public bool Published { get; set; }
        public bool Subscribed { get; set; }
        public bool MergePublished { get; set; }
        public bool Distributor { get; set; }
        public bool SyncWithBackup { get; set; }
        public bool BrokerEnabled { get; set; }
        public bool ReadOnly { get; set; }

        /// <summary>
        /// True on the samples that also run the once-a-minute queries.
        /// </summary>
        public bool ExecuteEveryMinuteQueries { get; set; }

        /// <summary>
        /// When true, every sample reads the sessions' query text; when false, only the
        /// once-a-minute samples do.
        /// </summary>
        public bool IncludeQueryFullQueryText { get; set; }

        /// <summary>
        /// The latest resource counters of the database (sys.dm_db_resource_stats), by counter name.
        /// </summary>
        public Dictionary<string, double> PointInTimeCountersDictionary { get; set; } = new Dictionary<string, double>();

        public List<WaitTotal> ListTotalWaits { get; set; } = new List<WaitTotal>();
        /// <summary>
        /// Filled by SetWaits; it stays empty until the second call because it needs earlier totals
        /// to compare against.
        /// </summary>
        public List<WaitChange> ListCurrentWaits { get; set; } = new List<WaitChange>();
        public List<SessionRequest> SessionRequests { get; set; } = new List<SessionRequest>();

        /// <summary>
        /// The database's row of sys.databases, read by column name.
        /// </summary>
        public DataTable DbProperties { get; set; } = new DataTable();

        /// <summary>
        /// Space used and reserved by the database (dbname, size, unallocated_mb, reserved_mb,
        /// data_mb, index_mb, unused_mb); locked while it is read or replaced.
        /// </summary>
        public DataTable DbStorage { get; set; } = new DataTable();

        public ExEvents ExEvents { get; set; }

        /// <summary>
        /// Null until GetProps has read the query store state, and while the query store is off.
        /// </summary>
        public QueryStore QueryStore { get; set; }

        public AzureDbSessionActivity SqlSessionActivity { get; set; }

        /// <summary>
        /// Samples the database: its resource use, its sessions and, with includeWaits, its
        /// waits; once a minute, or after MarkAsNeedsRefreshing, also its properties, storage and
        /// permissions. A failure is kept in SqlConnectionErrorMessage and thrown.
        /// </summary>
        public async Task RefreshAsync(bool includeWaits)
        {
            // This is decided before the try block on local time. With the last run at 10:00:00, a
            // sample at 10:00:59 skips the minute queries and one at 10:01:00 runs them.
            ExecuteEveryMinuteQueries = DateTime.Now - _lastEveryMinuteQueries >= TimeSpan.FromMinutes(1);
            try
            {
                SetResourceStats(await QueryTableAsync(QueryResourceStats));
                if (includeWaits)
                    SetWaits(await QueryAsync<WaitTotal>(QueryWaits));
                // The text is read either when the full text is requested or on a once-a-minute
                // sample.
                await RefreshSessionsAsync(IncludeQueryFullQueryText || ExecuteEveryMinuteQueries);
                if (ExecuteEveryMinuteQueries)
                {
                    // GetProps is synchronous and blocks the calling thread while it queries.
                    GetProps();
                    SetStorage(await QueryTableAsync(QueryStorage));
                    var perms = await GetPermissions();
                    HasViewDatabaseState = perms.ContainsKey("VIEW DATABASE STATE");
                    HasViewDefinition = perms.ContainsKey("VIEW DEFINITION");
                    HasAlterEventSession = perms.ContainsKey("ALTER ANY DATABASE EVENT SESSION");
                    HasKillDatabaseConnection = perms.ContainsKey("KILL DATABASE CONNECTION");
                    // This runs only when every once-a-minute query before it has succeeded.
                    _lastEveryMinuteQueries = DateTime.Now;
                }
                IsConnected = true;
                // A successful sample clears any earlier error.
                SqlConnectionErrorMessage = null;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                SqlConnectionErrorMessage = ex.Message;
                // The exception is rethrown, so the caller sees the failure after the state above
                // has been recorded.
                throw;
            }
        }

        /// <summary>
        /// The counters of the newest row of sys.dm_db_resource_stats; a NULL counter is left out.
        /// </summary>
        internal void SetResourceStats(DataTable stats)
        {
            // A new dictionary is built and assigned as a whole at the end, so the old one is
            // replaced rather than changed in place.
            var counters = new Dictionary<string, double>();
            if (stats.Rows.Count > 0)
            {
                foreach (DataColumn column in stats.Columns)
                {
                    // A NULL counter is left out of the dictionary instead of being stored as 0.
                    if (stats.Rows[0][column] != DBNull.Value)
                        counters[column.ColumnName] = Convert.ToDouble(stats.Rows[0][column]);
                }
            }
            double limit;
            // The value is truncated, so 100.0 becomes 100; a missing counter gives 0.
            DtuLimit = counters.TryGetValue("dtu_limit", out limit) ? (int)limit : 0;
            CoreCount = counters.TryGetValue("cpu_limit", out limit) ? (int)limit : 0;
            PointInTimeCountersDictionary = counters;
        }

        /// <summary>
        /// Keeps the totals and, from the second call on, how much each wait type grew since the
        /// previous one.
        /// </summary>
        internal void SetWaits(List<WaitTotal> totals)
        {
            var current = new List<WaitChange>();
            // On the first call there are no previous totals, so no change is computed.
            if (_previousWaitTimes != null)
            {
                foreach (var wait in totals)
                {
                    long previous;
                    // A wait type missing from the previous totals counts from 0, so its whole
                    // current time shows as growth.
                    _previousWaitTimes.TryGetValue(wait.WaitType, out previous);
                    // Only growth is kept. If PAGEIOLATCH_SH went from 1000 to 1500 it is listed
                    // with 500, while an unchanged or smaller total is skipped.
                    if (wait.WaitTime > previous)
                        current.Add(new WaitChange { WaitType = wait.WaitType, WaitTime = wait.WaitTime - previous });
                }
            }
            // ToDictionary throws if totals repeats a wait type; in that case none of the three
            // properties are updated.
            _previousWaitTimes = totals.ToDictionary(w => w.WaitType, w => w.WaitTime);
            ListTotalWaits = totals;
            ListCurrentWaits = current.OrderByDescending(w => w.WaitTime).ToList();
        }

        internal void SetStorage(DataTable storage)
        {
            // An empty result leaves the previous storage figures in place.
            if (storage.Rows.Count > 0)
            {
                var row = storage.Rows[0];
                AzureAllocatedStorageMb = Convert.ToDouble(row["allocated_mb"]);
                AzureStorageMb = Convert.ToDouble(row["used_mb"]);
                LogFilesUsedSizeKb = row["log_used_kb"] == DBNull.Value ? 0 : Convert.ToInt64(row["log_used_kb"]);
            }
            // Readers lock DbStorage too; the new table is swapped in while the lock on the table
            // being replaced is held.
            lock (DbStorage)
            {
                DbStorage = storage;
            }
        }

        /// <summary>
        /// Reads the database's sessions into SessionRequests, with their query text when
        /// includeText is true.
        /// </summary>
        public async Task RefreshSessionsAsync(bool includeText)
        {
            // Dapper sends includeText as the @includeText parameter that QuerySessions tests.
            SessionRequests = await QueryAsync<SessionRequest>(QuerySessions, new { includeText });
        }

        /// <summary>
        /// Kills one session and returns the outcome as text.
        /// </summary>
        public async Task<string> KillSession(int spid)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                await conn.ExecuteAsync(QueryKill, new { spid }, commandTimeout: QueryTimeoutSeconds);
            }
            // This is reached only when the KILL ran without throwing; errors go to the caller.
            return "Session " + spid + " killed. ";
        }

        /// <summary>
        /// The database-level permissions of the login, by permission name.
        /// </summary>
        public async Task<Dictionary<string, bool>> GetPermissions()
        {
            var names = await QueryAsync<string>("SELECT permission_name FROM fn_my_permissions(NULL, 'DATABASE')");
            // Distinct keeps ToDictionary from throwing when a permission name appears twice.
            // RefreshAsync only checks the keys, never the values.
            return names.Distinct().ToDictionary(n => n, n => true);
        }

        /// <summary>
        /// The latest count deadlocks of this database, from the server's deadlock records on
        /// master.
        /// </summary>
        public async Task<List<Deadlock>> GetDeadLocks(int count)
        {
            using (var conn = new SqlConnection(ParentAzureServer.ConnectionString))
            {
                // dbName = Name narrows the server-wide deadlock records to this database, newest
                // first, up to count.
                var rows = await conn.QueryAsync<Deadlock>(QueryDeadlocks, new { count, dbName = Name }, commandTimeout: QueryTimeoutSeconds);
                return rows.ToList();
            }
        }

        /// <summary>
        /// Runs a query and returns its first value as text.
        /// </summary>
        public async Task<string> ExecuteScalarQuery(string sql, int timeoutSecs)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                var value = await conn.ExecuteScalarAsync(sql, commandTimeout: timeoutSecs);
                // A null or DBNull result comes back as an empty string.
                return value == null || value == DBNull.Value ? "" : value.ToString();
            }
        }

        /// <summary>
        /// Reads the database properties, including the query store state into QueryStore.
        /// </summary>
        public void GetProps()
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var reader = conn.ExecuteReader(QueryProps, commandTimeout: QueryTimeoutSeconds))
            {
                // Load leaves the reader on the query store's result.
                var props = new DataTable();
                props.Load(reader);
                // If the second result set has no row, the state is null and SetProps clears
                // QueryStore.
                SetProps(props, reader.Read() ? reader.GetString(0) : null);
            }
        }

        /// <summary>
        /// Takes the database's row of sys.databases and its query store state (null when the
        /// database has none); a query store that is not OFF gets a QueryStore.
        /// </summary>
        internal void SetProps(DataTable props, string queryStoreState)
        {
            // DbProperties is replaced even when the row is missing; the other properties then
            // keep their previous values.
            DbProperties = props;
            if (props.Rows.Count > 0)
            {
                var row = props.Rows[0];
                // Checking the type first makes a DBNull or non-bool value read as false instead
                // of failing the cast.
                Func<string, bool> flag = c => row[c] is bool && (bool)row[c];
                PropStateDesc = row["state_desc"] as string;
                AccessLevel = row["user_access_desc"] as string;
                Collation = row["collation_name"] as string;
                CompatibilityLevel = Convert.ToInt32(row["compatibility_level"]);
                SnapshotIsolation = row["snapshot_isolation_state_desc"] as string;
                LogReuseWait = row["log_reuse_wait_desc"] as string;
                AutoCreateStats = flag("is_auto_create_stats_on");
                AutoUpdateStats = flag("is_auto_update_stats_on");
                AutoUpdateStatsAsync = flag("is_auto_update_stats_async_on");
                AnsiNullDefault = flag("is_ansi_null_default_on");
                AnsiNulls = flag("is_ansi_nulls_on");
                AnsiPadding = flag("is_ansi_padding_on");
                AnsiWarnings = flag("is_ansi_warnings_on");
                ArithAbort = flag("is_arithabort_on");
                ConcatNullYieldsNull = flag("is_concat_null_yields_null_on");
                NumericRoundAbort = flag("is_numeric_roundabort_on");
                QuotedIdentifier = flag("is_quoted_identifier_on");
                FulltextEnabled = flag("is_fulltext_enabled");
                Published = flag("is_published");
                Subscribed = flag("is_subscribed");
                MergePublished = flag("is_merge_published");
                Distributor = flag("is_distributor");
                SyncWithBackup = flag("is_sync_with_backup");
                BrokerEnabled = flag("is_broker_enabled");
                ReadOnly = flag("is_read_only");
            }
            // An existing QueryStore is kept while the store stays on, so the once-a-minute reads
            // don't rebuild it; an OFF or missing state drops it.
            if (queryStoreState == null || queryStoreState == "OFF")
                QueryStore = null;
            else if (QueryStore == null)
                QueryStore = new QueryStore(ConnectionString, Name);
        }

        /// <summary>
        /// Makes the next sample read everything again.
        /// </summary>
        public void MarkAsNeedsRefreshing()
        {
            // With MinValue, the elapsed check at the start of the next RefreshAsync is always
            // true.
            _lastEveryMinuteQueries = DateTime.MinValue;
        }

        internal async Task<List<T>> QueryAsync<T>(string sql, object param = null)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                // The rows are copied into a list before the connection is disposed.
                var rows = await conn.QueryAsync<T>(sql, param, commandTimeout: QueryTimeoutSeconds);
                return rows.ToList();
            }
        }

        internal async Task<DataTable> QueryTableAsync(string sql, object param = null)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var reader = await conn.ExecuteReaderAsync(sql, param, commandTimeout: QueryTimeoutSeconds))
            {
                var table = new DataTable();
                // Load reads every row before the reader and connection are disposed, so the
                // returned table is fully filled.
                table.Load(reader);
                return table;
            }
        }
    }
}
