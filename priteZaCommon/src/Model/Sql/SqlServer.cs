/*
 * Models one monitored SQL Server: it builds the connection string, holds every value last read
 * from the server, and refreshes them one sample at a time. RefreshData is the entry point. Under
 * one lock it connects through GetProps when needed, runs the basic reads on every sample and the
 * once-a-minute group when a minute has passed, and then refreshes the machine's perfmon counters.
 * Each result is built in locals and copied into the long-lived public lists, dictionaries and
 * tables under a lock on that object. Rates and wait growth come from raw values kept from the
 * previous sample.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// A monitored SQL Server instance and what was last read from it. The view-model samples it;
    /// the service builds the status responses from these members. Tables and lists are never
    /// null, and callers lock them while they read them.
    /// </summary>
    public class SqlServer : Server
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Monitoring connections carry this application name, so the clients can leave the
        /// service's own sessions out of the session lists.
        /// </summary>
        private const string ApplicationName = "priteZa Server";

        /// <summary>
        /// An empty userName means Windows authentication.
        /// </summary>
        public SqlServer(string name, string userName, string password)
        {
            // Only the connection string keeps the password. UserName is also read later by
            // GetProps to set LoginType.
            Name = name;
            UserName = userName;
            ConnectionString = BuildConnectionString(name, userName, password);

            // SqlLogins reads ConnectionString and QueryTimeoutSeconds from this instance when it
            // runs, so the helpers are created after the connection string is set.
            ExEvents = new ExEvents(this);
            Deadlocks = new DeadlockMonitor();
            SqlLogins = new SqlLogins(this);
            SqlSessionActivity = new SqlSessionActivity(this);

            // Every table and list starts empty, so the refresh code can clear and refill them and
            // readers can lock them even before the first sample.
            Waits = new DataTable("Waits");
            Backups = new DataTable("Backups");
            DbIndexActivity = new DataTable("DbIndexActivity");
            DbProcedureActivity = new DataTable("DbProcedureActivity");
            DbTriggerActivity = new DataTable("DbTriggerActivity");
            DbProperties = new DataTable("DbProperties");
            DbStorage = new DataTable("DbStorage");
            Schedulers = new DataTable("Schedulers");
            Traces = new DataTable("Traces");
            TraceFlags = new DataTable("TraceFlags");

            SqlServerPropertiesDictionary = new Dictionary<string, string>();
            PointInTimeCountersDictionary = new Dictionary<string, double>();
            DbReplicaPerfDictionary = new Dictionary<string, double>();
            ServerPerfCountersList = new List<PCntr>();
            DatabasePerfCountersList = new List<PCntr>();
            ListTotalWaits = new List<WaitTotal>();
            ListCurrentWaits = new List<WaitChange>();
            SessionRequests = new List<SessionRequest>();
            ListRingBufferSqlCpu = new List<KeyValuePair<DateTime, double>>();
            ListRingBufferOtherCpu = new List<KeyValuePair<DateTime, double>>();
            Files = new List<File>();
            CpuCores = new List<CpuCore>();
            DrivesUsedBySql = new List<string>();
            ChildSqlDbs = new List<SqlDb>();
            ActiveJobs = new List<ActiveAgentJob>();
            ListAlwaysOnGroups = new List<AlwaysOnGroup>();
            ListAlwaysOnReplicas = new List<AlwaysOnReplica>();
            ListAlwaysOnDatabases = new List<AlwaysOnDatabase>();
            // Builds QuerySessionsText in its current-statement form, so the very first sample
            // already has a sessions query.
            SetIncludeQueryFullQueryText(false);
        }

        private static string BuildConnectionString(string name, string userName, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = name,
                ApplicationName = ApplicationName,
                TrustServerCertificate = true,
                // Mono's WCF leaves a completed TransactionScope on the threads it used, on which
                // enlisting would fail.
                Enlist = false
            };
            // A null or empty userName selects integrated security and ignores the password. For
            // example, ("db01", "", "x") connects with the Windows account of the process.
            if (string.IsNullOrEmpty(userName))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = userName;
                builder.Password = password;
            }
            return builder.ConnectionString;
        }

        #region Connection and settings

        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string LoginType { get; set; }
        public string AccessLevel { get; set; }
        public bool IsConnected { get; set; }
        public string SqlConnectionErrorMessage { get; set; }
        public int RefreshIntervalSecs { get; set; }
        /// <summary>
        /// Timeout in seconds for the commands this class runs, except the deadlock file read,
        /// which takes its own. Zero or less means 10.
        /// </summary>
        public int QueryTimeoutSeconds { get; set; }
        public int RetryConnectionMinutes { get; set; }
        public int BackgroundSamplingIntervalMinutes { get; set; }
        /// <summary>
        /// Enables the once-a-minute deadlock read from the system_health ring buffer.
        /// </summary>
        public bool DetectDeadlockDetails { get; set; }
        /// <summary>
        /// When set, perfmon counters are refreshed on every sample instead of only on the
        /// once-a-minute samples.
        /// </summary>
        public bool IncludeDriveCounters { get; set; }
        public bool IncludeQueryWaits { get; set; }

        /// <summary>
        /// Counts the samples taken since the connection was made.
        /// </summary>
        public int RefreshCounter { get; set; }

        /// <summary>
        /// True on the samples that also run the once-a-minute queries.
        /// </summary>
        public bool ExecuteEveryMinuteQueries { get; set; }

        #endregion

        #region Permissions and properties

        /// <summary>
        /// The permission names from the first column of GetProps' first table, joined with ", ",
        /// for example "VIEW SERVER STATE, ALTER TRACE".
        /// </summary>
        public string MyServerPerms { get; set; }
        public DataTable MyServerPermsTable { get; set; }
        /// <summary>
        /// Most Has flags are set in GetProps by exact match against those names. HasReadErrorLog,
        /// HasSysJobs and HasSsrs come from the properties row, and HasTraceFlag1222 comes from the
        /// global trace flags.
        /// </summary>
        public bool HasViewServerState { get; set; }
        public bool HasViewAnyDatabase { get; set; }
        public bool HasViewAnyDefinition { get; set; }
        public bool HasReadErrorLog { get; set; }
        public bool HasAlterAnyEventSession { get; set; }
        public bool HasAlterAnyConnection { get; set; }
        public bool HasAlterTrace { get; set; }
        public bool HasTraceFlag1222 { get; set; }
        public bool HasSysJobs { get; set; }
        public bool HasSsrs { get; set; }
        public bool DefaultTraceRunning { get; set; }
        public string TraceFlagInfo { get; set; }
        public string ProductYear { get; set; }
        public string LogicalCpus { get; set; }
        public long ServerPhysicalMb { get; set; }
        /// <summary>
        /// MaxServerMb and MinServerMb are 0 when the properties row holds NULL for them.
        /// </summary>
        public long MaxServerMb { get; set; }
        public long MinServerMb { get; set; }
        /// <summary>
        /// Maps each column name of the properties row to its text; GetProps refills it under a
        /// lock on itself.
        /// </summary>
        public Dictionary<string, string> SqlServerPropertiesDictionary { get; set; }

        /// <summary>
        /// Permissions of the monitoring login per database: columns "db" and "perm". Null until
        /// read; lock DbPermsLock to read it.
        /// </summary>
        public DataTable DbPerms { get; set; }
        public object DbPermsLock { get; } = new object();

        #endregion

        #region Performance counters

        /// <summary>
        /// Null until the perfmon counters of the server machine are connected.
        /// </summary>
        public PerfmonCounterSet PerfmonCounters { get; set; }
        /// <summary>
        /// Copied from PerfmonCounters after each perfmon refresh.
        /// </summary>
        public bool PerfmonServerCountersConnected { get; set; }
        public bool PerfmonSqlCountersConnected { get; set; }
        /// <summary>
        /// Set once, from the text before ':' in the first SQL counter object name that has one. A
        /// non-empty PerfmonInstanceOveride takes its place when perfmon is read.
        /// </summary>
        public string PerfmonInstanceName { get; set; }
        public string PerfmonInstanceOveride { get; set; }
        public List<PCntr> ServerPerfCountersList { get; set; }
        public List<PCntr> DatabasePerfCountersList { get; set; }
        /// <summary>
        /// Written both by the session counts and by the perf counter values. Both writers lock it
        /// and only set keys, so a key that a later sample cannot compute keeps its earlier value.
        /// </summary>
        public Dictionary<string, double> PointInTimeCountersDictionary { get; set; }
        /// <summary>
        /// Keys are "instance:counter", built from the Database Replica counters.
        /// </summary>
        public Dictionary<string, double> DbReplicaPerfDictionary { get; set; }
        /// <summary>
        /// (time, CPU) pairs in the reverse of the query's row order. Negative values of the
        /// other-CPU series are clamped to 0.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListRingBufferSqlCpu { get; set; }
        public List<KeyValuePair<DateTime, double>> ListRingBufferOtherCpu { get; set; }
        public List<CpuCore> CpuCores { get; set; }
        public List<string> DrivesUsedBySql { get; set; }

        #endregion

        #region Waits, sessions and activity

        /// <summary>
        /// Columns by position: wait type, percentage, wait ms, signal ms, max ms, task count.
        /// </summary>
        public DataTable Waits { get; set; }
        public List<WaitTotal> ListTotalWaits { get; set; }
        /// <summary>
        /// Only the wait types whose total grew since the previous sample, each with its growth in
        /// ms.
        /// </summary>
        public List<WaitChange> ListCurrentWaits { get; set; }
        public List<SessionRequest> SessionRequests { get; set; }

        /// <summary>
        /// The query whose rows PopulateSessionRequests reads.
        /// </summary>
        public string QuerySessionsText { get; set; }
        public SqlSessionActivity SqlSessionActivity { get; set; }
        public DeadlockMonitor Deadlocks { get; set; }
        public ExEvents ExEvents { get; set; }
        public SqlLogins SqlLogins { get; set; }
        public List<ActiveAgentJob> ActiveJobs { get; set; }

        #endregion

        #region Databases, files and server objects

        /// <summary>
        /// The databases the login can reach. An object stays in the list for as long as its
        /// database stays reachable.
        /// </summary>
        public List<SqlDb> ChildSqlDbs { get; set; }
        public List<File> Files { get; set; }
        /// <summary>
        /// These tables get their columns from the first result copied into them by ReplaceTable
        /// and keep those columns from then on.
        /// </summary>
        public DataTable DbIndexActivity { get; set; }
        public DataTable DbProcedureActivity { get; set; }
        public DataTable DbTriggerActivity { get; set; }
        public DataTable DbProperties { get; set; }
        public DataTable DbStorage { get; set; }
        public DataTable Backups { get; set; }
        public DataTable Schedulers { get; set; }
        public DataTable Traces { get; set; }
        public DataTable TraceFlags { get; set; }
        /// <summary>
        /// RefreshAlwaysOn replaces these three lists with new objects rather than refilling them.
        /// </summary>
        public List<AlwaysOnGroup> ListAlwaysOnGroups { get; set; }
        public List<AlwaysOnReplica> ListAlwaysOnReplicas { get; set; }
        public List<AlwaysOnDatabase> ListAlwaysOnDatabases { get; set; }

        #endregion

        #region Query statistics for the usage report

        /// <summary>
        /// Figures for the usage report. RefreshData counts basic samples, GetProps counts property
        /// reads, RefreshEveryMinute counts minute groups and OptionalQuery counts each optional
        /// read. Timeouts count SqlException number -2, and each Longest value keeps the slowest
        /// duration seen.
        /// </summary>
        public int AttemptedBasicQueries { get; set; }
        public int AttemptedOptionalQueries { get; set; }
        public int AttemptedMinuteQueries { get; set; }
        public int AttemptedPropertiesQueries { get; set; }
        public int BasicQueriesTimeouts { get; set; }
        public int OptionalQueriesTimeouts { get; set; }
        public int MinuteQueriesTimeouts { get; set; }
        public int PropertiesQueriesTimeouts { get; set; }
        public TimeSpan LongestBasicQueriesTs { get; set; }
        public TimeSpan LongestOptionalQueriesTs { get; set; }
        public TimeSpan LongestMinuteQueriesTs { get; set; }
        public TimeSpan LongestPropertiesQueriesTs { get; set; }

        #endregion

        #region Queries

        /// <summary>
        /// How long a client's look at the session details keeps them in the status responses.
        /// </summary>
        public static readonly TimeSpan SessionDetailInterestSpan = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Cumulative counters turned into rates per second: the key in
        /// PointInTimeCountersDictionary, the counter object (after the instance prefix), the
        /// counter and its instance ("" for any).
        /// </summary>
        private static readonly string[][] RateCounters =
        {
            new[] { "TransactionsSec", "Databases", "Transactions/sec", "_Total" },
            new[] { "BatchRequests", "SQL Statistics", "Batch Requests/sec", "" },
            new[] { "Compilations", "SQL Statistics", "SQL Compilations/sec", "" },
            new[] { "ReCompilations", "SQL Statistics", "SQL Re-Compilations/sec", "" },
            new[] { "BufferLazyWrites", "Buffer Manager", "Lazy writes/sec", "" },
            new[] { "BufferPageLookups", "Buffer Manager", "Page lookups/sec", "" },
            new[] { "BufferReadaheadPages", "Buffer Manager", "Readahead pages/sec", "" },
            new[] { "IndexScans", "Access Methods", "Full Scans/sec", "" },
            new[] { "IndexSeeks", "Access Methods", "Index Searches/sec", "" },
            new[] { "BulkCopyThroughput", "Databases", "Bulk Copy Throughput/sec", "_Total" },
            new[] { "BackupRestoreThroughput", "Databases", "Backup/Restore Throughput/sec", "_Total" },
            new[] { "DeadLocks", "Locks", "Number of Deadlocks/sec", "_Total" }
        };

        /// <summary>
        /// Serializes RefreshData, so two samples never interleave their reads or their updates of
        /// the previous-value dictionaries.
        /// </summary>
        private readonly object _sampleLock = new object();
        /// <summary>
        /// The sessions last read. PopulateSessionRequests fills it and BuildRequestsFromMainList
        /// copies it out, both under a lock on the list.
        /// </summary>
        private readonly List<SessionRequest> _mainSessionList = new List<SessionRequest>();
        /// <summary>
        /// Raw cumulative values from the previous sample and, below, when they were taken;
        /// CounterValues computes rates from them.
        /// </summary>
        private readonly Dictionary<string, long> _lastRawCounters = new Dictionary<string, long>();
        /// <summary>
        /// Total wait ms per wait type from the previous sample, used for the growth in
        /// ListCurrentWaits. It is kept across reconnects.
        /// </summary>
        private readonly Dictionary<string, long> _lastWaitTimes = new Dictionary<string, long>();
        private DateTime _lastRawCountersTime;
        /// <summary>
        /// MinValue makes the first sample run the minute group.
        /// </summary>
        private DateTime _lastEveryMinuteQueries = DateTime.MinValue;
        /// <summary>
        /// MinValue means no client has shown interest yet.
        /// </summary>
        private DateTime _sessionDetailInterestUntil = DateTime.MinValue;
        private bool _includeQueryFullQueryText;

        /// <summary>
        /// The machine the server runs on, from SERVERPROPERTY; the WMI and perfmon reads go to it.
        /// </summary>
        public string MachineName { get; set; }
        public bool IsHadrEnabled { get; set; }

        private int Timeout
        {
            get { return QueryTimeoutSeconds > 0 ? QueryTimeoutSeconds : 10; }
        }

        /// <summary>
        /// A synchronous single-table read using the shared timeout.
        /// </summary>
        private DataTable Query(string sql, params SqlParameter[] parameters)
        {
            return SqlDataAccess.GetDataTable(ConnectionString, sql, Timeout, parameters);
        }

        private DataSet QuerySet(string sql)
        {
            // Blocks on the asynchronous data set read, because the sampling code around it runs
            // synchronously inside the sample lock.
            return SqlDataAccess.GetDataSetAsync(ConnectionString, sql, Timeout).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Takes one sample of the server: connects first when not connected, then reads the
        /// sessions, counters, waits, files, schedulers and CPU history, and once a minute the
        /// databases and the heavier views. A failure of the connection or of these reads
        /// throws and leaves the server disconnected; the once-a-minute reads fail on their own.
        /// </summary>
        public override void RefreshData()
        {
            lock (_sampleLock)
            {
                try
                {
                    // A new connection reads the properties first. If GetProps throws, IsConnected
                    // stays false and the next sample tries again.
                    if (!IsConnected)
                    {
                        GetProps();
                        RefreshCounter = 0;
                        // Forces the minute group on the first sample of every connection.
                        _lastEveryMinuteQueries = DateTime.MinValue;
                        IsConnected = true;
                    }

                    var now = DateTime.Now;
                    // A gap of 59 s since the last minute group gives false, and a gap of 60 s
                    // gives true.
                    ExecuteEveryMinuteQueries = now - _lastEveryMinuteQueries >= TimeSpan.FromMinutes(1);

                    AttemptedBasicQueries++;
                    var sw = Stopwatch.StartNew();
                    // Sessions are read even without VIEW SERVER STATE; the other basic reads need
                    // that permission.
                    RefreshSessionsCore();
                    if (HasViewServerState)
                    {
                        RefreshPerfCounters(now);
                        RefreshWaits();
                        RefreshFiles();
                        RefreshSchedulers();
                        RefreshRingBufferCpu();
                    }
                    // This duration covers only the basic reads, not the minute group or perfmon.
                    if (sw.Elapsed > LongestBasicQueriesTs)
                        LongestBasicQueriesTs = sw.Elapsed;

                    if (ExecuteEveryMinuteQueries)
                    {
                        RefreshEveryMinute();
                        // Set to this sample's start time, so the next minute group is due one
                        // minute after this sample began.
                        _lastEveryMinuteQueries = now;
                    }

                    // Perfmon is read only after GetProps has created the counter set from a known
                    // machine name. It is then read on every sample when drive counters are
                    // included, and otherwise once a minute.
                    if (PerfmonCounters != null && (IncludeDriveCounters || ExecuteEveryMinuteQueries))
                    {
                        // A non-empty override replaces the instance prefix taken from the SQL
                        // counters.
                        PerfmonCounters.SqlCategoryPrefix = string.IsNullOrEmpty(PerfmonInstanceOveride) ? PerfmonInstanceName : PerfmonInstanceOveride;
                        PerfmonCounters.Refresh();
                        PerfmonServerCountersConnected = PerfmonCounters.ServerCountersConnected;
                        PerfmonSqlCountersConnected = PerfmonCounters.SqlCountersConnected;
                    }

                    // Reached only when every read above succeeded. After a failure the counter
                    // stays as it was and the error text is kept.
                    RefreshCounter++;
                    SqlConnectionErrorMessage = null;
                }
                catch (Exception ex)
                {
                    IsConnected = false;
                    SqlConnectionErrorMessage = ex.Message;
                    // SqlException number -2 is counted as a timeout of the basic reads. The
                    // exception is rethrown after IsConnected and the error text are updated.
                    if (ex is SqlException sqlEx && sqlEx.Number == -2)
                        BasicQueriesTimeouts++;
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the permissions and properties of the server again. Only the first query is
        /// needed to connect; the others fail on their own.
        /// </summary>
        public void GetProps()
        {
            AttemptedPropertiesQueries++;
            var sw = Stopwatch.StartNew();
            // The Props batch gives the permission names in the first column of table 0 and one
            // row of server properties in table 1, whose columns are read below by name.
            var set = QuerySet(SqlServerQueries.Props);
            var perms = set.Tables[0];
            var permNames = perms.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            MyServerPermsTable = perms;
            MyServerPerms = string.Join(", ", permNames);
            // Exact, case-sensitive matches against the permission names.
            HasViewServerState = permNames.Contains("VIEW SERVER STATE");
            HasViewAnyDatabase = permNames.Contains("VIEW ANY DATABASE");
            HasViewAnyDefinition = permNames.Contains("VIEW ANY DEFINITION");
            HasAlterAnyEventSession = permNames.Contains("ALTER ANY EVENT SESSION");
            HasAlterAnyConnection = permNames.Contains("ALTER ANY CONNECTION");
            HasAlterTrace = permNames.Contains("ALTER TRACE");

            // Table 1 must hold a row. With none, Rows[0] throws and the connection attempt fails.
            var row = set.Tables[1].Rows[0];
            var props = new Dictionary<string, string>();
            // Every column is stored as text, so NULL becomes "" and the checks below compare
            // strings such as "1".
            foreach (DataColumn column in set.Tables[1].Columns)
                props[column.ColumnName] = row[column].ToString();
            // Built outside the lock and copied in, so readers never wait on the query.
            lock (SqlServerPropertiesDictionary)
            {
                SqlServerPropertiesDictionary.Clear();
                foreach (var prop in props)
                    SqlServerPropertiesDictionary[prop.Key] = prop.Value;
            }
            bool isSysAdmin = props["IsSysAdmin"] == "1";
            HasReadErrorLog = isSysAdmin || props["IsSecurityAdmin"] == "1";
            HasSysJobs = props["HasSysJobs"] == "1";
            // Any value other than "0" counts as true here, including the "" that a NULL becomes.
            HasSsrs = props["HasSsrs"] != "0";
            IsHadrEnabled = props["IsHadrEnabled"] == "1";
            DisplayName = props["ServerName"];
            // The machine named here is where PerfmonCounterSet points.
            MachineName = props["MachineName"];
            ProductYear = ProductYearOf(props["ProductVersion"]);
            // The raw row is read here rather than the text copy, so NULL becomes 0 instead of
            // failing to convert.
            MaxServerMb = row["MaxServerMb"] == DBNull.Value ? 0 : Convert.ToInt64(row["MaxServerMb"]);
            MinServerMb = row["MinServerMb"] == DBNull.Value ? 0 : Convert.ToInt64(row["MinServerMb"]);
            LoginType = string.IsNullOrEmpty(UserName) ? "Windows" : "SQL";
            // Sysadmin wins over everything else; a login with VIEW SERVER STATE but without
            // sysadmin gets "ViewServerState".
            AccessLevel = isSysAdmin ? "SysAdmin" : HasViewServerState ? "ViewServerState" : "Restricted";

            if (HasViewServerState)
            {
                // Each failure of these optional reads is logged and counted but leaves the
                // connection up.
                OptionalQuery("system information", () =>
                {
                    var sysInfo = Query(SqlServerQueries.SysInfo).Rows[0];
                    LogicalCpus = sysInfo["cpu_count"].ToString();
                    ServerPhysicalMb = Convert.ToInt64(sysInfo["physical_mb"]);
                });
            }
            if (HasAlterTrace)
                OptionalQuery("default trace", () => DefaultTraceRunning = Convert.ToInt32(Query(SqlServerQueries.DefaultTrace).Rows[0][0]) > 0);
            OptionalQuery("trace flags", RefreshTraceFlags);
            OptionalQuery("database permissions", () => GetDbPerms().GetAwaiter().GetResult());

            // The perfmon set is created once, on the first connection that reports a machine
            // name, and is kept across reconnects.
            if (PerfmonCounters == null && !string.IsNullOrEmpty(MachineName))
                PerfmonCounters = new PerfmonCounterSet(MachineName);

            if (sw.Elapsed > LongestPropertiesQueriesTs)
                LongestPropertiesQueriesTs = sw.Elapsed;
        }

        /// <summary>
        /// The release year of a product version ("15.0.4236.7" gives "2019").
        /// </summary>
        public static string ProductYearOf(string productVersion)
        {
            // A null version is treated as empty. Fewer than two parts or a non-numeric major give
            // "". "10.50.6000.34" gives "2008 R2", "10.0.6000" gives "2008", "8.0.2039" gives
            // "before 2005" and "17.0.1" gives "after 2022".
            var parts = (productVersion ?? "").Split('.');
            int major;
            if (parts.Length < 2 || !int.TryParse(parts[0], out major))
                return "";
            switch (major)
            {
                case 9: return "2005";
                case 10: return parts[1] == "50" ? "2008 R2" : "2008";
                case 11: return "2012";
                case 12: return "2014";
                case 13: return "2016";
                case 14: return "2017";
                case 15: return "2019";
                case 16: return "2022";
                default: return major > 16 ? "after 2022" : "before 2005";
            }
        }

        private void RefreshTraceFlags()
        {
            // The TraceFlags table gets every row of the query. Only rows whose global column is 1
            // feed HasTraceFlag1222 and TraceFlagInfo, for example "1222, 3226".
            var flags = Query(SqlServerQueries.TraceFlags);
            ReplaceTable(TraceFlags, flags);
            var globalFlags = flags.Rows.Cast<DataRow>()
                .Where(r => r["global"] != DBNull.Value && Convert.ToInt32(r["global"]) == 1)
                .Select(r => r["flag"].ToString()).ToList();
            HasTraceFlag1222 = globalFlags.Contains("1222");
            TraceFlagInfo = string.Join(", ", globalFlags);
        }

        /// <summary>
        /// Reads the permissions of the login in every database it can reach into DbPerms.
        /// </summary>
        public async Task GetDbPerms()
        {
            // Swapped in as a new table under DbPermsLock, so a reader holding the lock sees
            // either the old table or the new one, whole.
            var perms = await SqlDataAccess.GetDataTableAsync(ConnectionString, SqlServerQueries.DbPerms, Timeout);
            lock (DbPermsLock)
            {
                DbPerms = perms;
            }
        }

        /// <summary>
        /// Builds the query whose rows PopulateSessionRequests reads: with the whole batch text
        /// when the full query text is asked for, otherwise the current statement.
        /// </summary>
        public void SetIncludeQueryFullQueryText(bool include)
        {
            _includeQueryFullQueryText = include;
            // SqlServerQueries.Sessions is a format string whose {0} receives the text expression,
            // so changing the option rebuilds the whole sessions query.
            QuerySessionsText = string.Format(SqlServerQueries.Sessions,
                include ? SqlServerQueries.BatchText : SqlServerQueries.StatementText);
        }

        public bool IncludeQueryFullQueryText
        {
            get { return _includeQueryFullQueryText; }
        }

        public Task RefreshSessions()
        {
            // Runs the same session read as a sample, on a thread-pool thread, without taking the
            // sample lock.
            return Task.Run(() => RefreshSessionsCore());
        }

        private void RefreshSessionsCore()
        {
            // The query's rows replace the main list, and then SessionRequests and the session
            // counts are rebuilt from it.
            using (var table = Query(QuerySessionsText))
            using (var reader = table.CreateDataReader())
            {
                PopulateSessionRequests(reader);
            }
            BuildRequestsFromMainList();
        }

        /// <summary>
        /// Rebuilds the session list from the rows of QuerySessionsText.
        /// </summary>
        public void PopulateSessionRequests(DataTableReader reader)
        {
            // Columns are read by name. session_id and request_id must be non-null for
            // Convert.ToInt32, while the text columns turn DBNull into "" through ToString.
            var sessions = new List<SessionRequest>();
            while (reader.Read())
            {
                sessions.Add(new SessionRequest
                {
                    SessionId = Convert.ToInt32(reader["session_id"]),
                    RequestId = Convert.ToInt32(reader["request_id"]),
                    BlockingSpid = reader["blocking_session_id"].ToString(),
                    DbName = reader["db_name"].ToString(),
                    Status = reader["status"].ToString(),
                    Program = reader["program_name"].ToString(),
                    User = reader["login_name"].ToString(),
                    Command = reader["command"].ToString(),
                    Query = reader["query_text"].ToString(),
                    PlanHandle = reader["plan_handle"].ToString()
                });
            }
            // The main list is swapped only after every row has been read, so a bad row leaves the
            // previous sessions in place.
            lock (_mainSessionList)
            {
                _mainSessionList.Clear();
                _mainSessionList.AddRange(sessions);
            }
        }

        /// <summary>
        /// Puts the sessions last read into SessionRequests, and counts them (total, active,
        /// blocking, blocked) into PointInTimeCountersDictionary.
        /// </summary>
        public void BuildRequestsFromMainList()
        {
            List<SessionRequest> sessions;
            lock (_mainSessionList)
            {
                // Copies the list under its lock so the counting below runs without holding it.
                sessions = _mainSessionList.ToList();
            }
            // Blocker ids are kept as text to match BlockingSpid; "0" and "" both mean not
            // blocked.
            var blockers = new HashSet<string>(sessions.Where(s => s.BlockingSpid != "0" && s.BlockingSpid != "")
                .Select(s => s.BlockingSpid));
            lock (SessionRequests)
            {
                SessionRequests.Clear();
                SessionRequests.AddRange(sessions);
            }
            lock (PointInTimeCountersDictionary)
            {
                PointInTimeCountersDictionary["SessionsTotal"] = sessions.Count;
                // A session counts as active when it has a request id above zero or any command
                // text.
                PointInTimeCountersDictionary["SessionsActive"] = sessions.Count(s => s.RequestId > 0 || s.Command != "");
                PointInTimeCountersDictionary["SessionsBlocked"] = sessions.Count(s => s.BlockingSpid != "0" && s.BlockingSpid != "");
                // Sessions 51 and 53 both blocked by 52 give SessionsBlocked 2 and
                // SessionsBlocking 1, as long as 52 is itself in the list.
                PointInTimeCountersDictionary["SessionsBlocking"] = sessions.Count(s => blockers.Contains(s.SessionId.ToString()));
            }
        }

        /// <summary>
        /// A client looks at the session details: send them for SessionDetailInterestSpan.
        /// </summary>
        public void SetSessionDetailInterest()
        {
            // Each call pushes the end of the interest window back, to SessionDetailInterestSpan
            // from now.
            _sessionDetailInterestUntil = DateTime.Now + SessionDetailInterestSpan;
        }

        /// <summary>
        /// True while a client looks at the session details of this server.
        /// </summary>
        public bool IsUserInterestedInSessionDetails()
        {
            return DateTime.Now <= _sessionDetailInterestUntil;
        }

        private void RefreshPerfCounters(DateTime now)
        {
            var table = Query(SqlServerQueries.PerfCounters);
            var serverCounters = new List<PCntr>();
            var dbCounters = new List<PCntr>();
            var raw = new Dictionary<string, long>();
            foreach (DataRow row in table.Rows)
            {
                var counter = new PCntr { Obj = row["obj"].ToString(), Cntr = row["cntr"].ToString(), Inst = row["inst"].ToString(), Val = row["cntr_value"].ToString() };
                // Object names look like "prefix:Buffer Manager". The text after the first colon
                // is the object, and the text before it is the instance prefix.
                int colon = counter.Obj.IndexOf(':');
                string objectName = colon < 0 ? counter.Obj : counter.Obj.Substring(colon + 1);
                // colon > 0 requires a non-empty prefix; the prefix is remembered only the first
                // time it is seen.
                if (PerfmonInstanceName == null && colon > 0)
                    PerfmonInstanceName = counter.Obj.Substring(0, colon);
                // Databases and Database Replica counters go to the database list; all other
                // counters go to the server list.
                if (objectName == "Databases" || objectName == "Database Replica")
                    dbCounters.Add(counter);
                else
                    serverCounters.Add(counter);
                // The raw key is "object|counter|instance", for example
                // "Databases|Transactions/sec|_Total". A repeated key keeps the last row's value.
                raw[objectName + "|" + counter.Cntr + "|" + counter.Inst] = Convert.ToInt64(row["cntr_value"]);
            }
            lock (ServerPerfCountersList)
            {
                ServerPerfCountersList.Clear();
                ServerPerfCountersList.AddRange(serverCounters);
            }
            lock (DatabasePerfCountersList)
            {
                DatabasePerfCountersList.Clear();
                DatabasePerfCountersList.AddRange(dbCounters);
            }
            lock (DbReplicaPerfDictionary)
            {
                DbReplicaPerfDictionary.Clear();
                // Val is the counter's text, parsed with the invariant culture.
                foreach (var c in dbCounters.Where(c => c.Obj.EndsWith(":Database Replica")))
                    DbReplicaPerfDictionary[c.Inst + ":" + c.Cntr] = double.Parse(c.Val, CultureInfo.InvariantCulture);
            }

            // The packet totals join the raw values so they get per-second rates like the perf
            // counters. The two memory sizes are taken as they are.
            var memory = Query(SqlServerQueries.Memory).Rows[0];
            raw["PacketErrors"] = Convert.ToInt64(memory["packet_errors"]);
            raw["PacketsReceived"] = Convert.ToInt64(memory["packets_received"]);
            raw["PacketsSent"] = Convert.ToInt64(memory["packets_sent"]);

            // seconds is the time since the previous sample. On the first sample _lastRawCounters
            // is empty, so no rates are produced.
            var values = CounterValues(raw, _lastRawCounters, (now - _lastRawCountersTime).TotalSeconds);
            values["OsAvailableMb"] = Convert.ToDouble(memory["os_available_mb"]);
            values["PhysicalMemoryInUseMb"] = Convert.ToDouble(memory["physical_in_use_mb"]);
            // Only the keys produced this time are overwritten; keys missing now keep their
            // earlier values.
            lock (PointInTimeCountersDictionary)
            {
                foreach (var value in values)
                    PointInTimeCountersDictionary[value.Key] = value.Value;
            }
            // This sample's raw values become the previous values, including counters that have no
            // rate.
            _lastRawCounters.Clear();
            foreach (var entry in raw)
                _lastRawCounters[entry.Key] = entry.Value;
            _lastRawCountersTime = now;
        }

        /// <summary>
        /// The point-in-time values of the sample: rates per second of the cumulative counters
        /// (from the previous sample's values, taken seconds before; none on the first sample),
        /// the buffer and plan cache hit ratios, the buffer pool size and the tempdb log.
        /// Keys of raw are "object|counter|instance", the object without its instance prefix.
        /// </summary>
        public static Dictionary<string, double> CounterValues(Dictionary<string, long> raw, Dictionary<string, long> previous, double seconds)
        {
            var values = new Dictionary<string, double>();
            // Returns the first raw value whose key has this object and counter, and this instance
            // unless inst is empty. Returns null when there is none.
            Func<string, string, string, long?> find = (obj, cntr, inst) =>
            {
                var key = raw.Keys.FirstOrDefault(k =>
                {
                    var p = k.Split('|');
                    return p.Length == 3 && p[0] == obj && p[1] == cntr && (inst == "" || p[2] == inst);
                });
                return key == null ? (long?)null : raw[key];
            };
            // Each RateCounters entry is matched by the key prefix "object|counter|" and, when it
            // names an instance, by the suffix "|instance". Its first entry matches
            // "Databases|Transactions/sec|_Total". The packet totals use their own names as keys.
            var rates = RateCounters.Select(c => new { Name = c[0], Key = raw.Keys.FirstOrDefault(k => k.StartsWith(c[1] + "|" + c[2] + "|") && (c[3] == "" || k.EndsWith("|" + c[3]))) })
                .Concat(new[] { "PacketErrors", "PacketsReceived", "PacketsSent" }.Select(n => new { Name = n, Key = n }));
            foreach (var rate in rates)
            {
                long before;
                // A rate needs the key both now and in previous, plus a positive interval. 1200
                // now after 600, 30 s apart, gives 20 per second. A counter that went down gives
                // 0, never a negative rate.
                if (rate.Key != null && raw.ContainsKey(rate.Key) && previous.TryGetValue(rate.Key, out before) && seconds > 0)
                    values[rate.Name] = Math.Max(0, raw[rate.Key] - before) / seconds;
            }
            var shrink = find("Databases", "Shrink Data Movement Bytes/sec", "_Total");
            long shrinkBefore;
            // Bytes per second are turned into MB per second: a rise of 31457280 bytes over 30 s
            // gives 1.0.
            if (shrink.HasValue && previous.TryGetValue("Databases|Shrink Data Movement Bytes/sec|_Total", out shrinkBefore) && seconds > 0)
                values["ShrinkDataMovementMBytes"] = Math.Max(0, shrink.Value - shrinkBefore) / seconds / 1048576.0;

            var bufferHits = find("Buffer Manager", "Buffer cache hit ratio", "");
            var bufferBase = find("Buffer Manager", "Buffer cache hit ratio base", "");
            // Ratio counters come as a value and a base; a missing base or a base of 0 leaves the
            // key out. 990 over 1000 gives 99.0.
            if (bufferHits.HasValue && bufferBase.GetValueOrDefault() > 0)
                values["BufferRatio"] = 100.0 * bufferHits.Value / bufferBase.Value;
            var planHits = find("Plan Cache", "Cache Hit Ratio", "_Total");
            var planBase = find("Plan Cache", "Cache Hit Ratio Base", "_Total");
            if (planHits.HasValue && planBase.GetValueOrDefault() > 0)
                values["PlanRatio"] = 100.0 * planHits.Value / planBase.Value;
            var pages = find("Buffer Manager", "Database pages", "");
            // Database pages are 8 KB, so 12800 pages give 100 MB.
            if (pages.HasValue)
                values["BufferTotalMb"] = pages.Value * 8 / 1024.0;
            var logSize = find("Databases", "Log File(s) Size (KB)", "tempdb");
            // KB to MB: 524288 KB gives 512.
            if (logSize.HasValue)
                values["TempDbLogTotal"] = logSize.Value / 1024.0;
            var logUsed = find("Databases", "Log File(s) Used Size (KB)", "tempdb");
            if (logUsed.HasValue)
                values["TempDbLogUsed"] = logUsed.Value / 1024.0;
            return values;
        }

        private void RefreshWaits()
        {
            var table = Query(SqlServerQueries.Waits);
            var totals = new List<WaitTotal>();
            var changes = new List<WaitChange>();
            foreach (DataRow row in table.Rows)
            {
                // Columns are read by position in the order given on Waits. The (long) casts need
                // bigint values in columns 2 to 5 and text in column 0.
                var total = new WaitTotal
                {
                    WaitType = (string)row[0],
                    PcOfAllWaitTypes = Convert.ToSingle(row[1]),
                    WaitTime = (long)row[2],
                    SignalWaitTime = (long)row[3],
                    MaxWaitTime = (long)row[4],
                    WaitingTasksCount = (long)row[5]
                };
                // Resource wait is total wait minus signal wait: 500 ms with 120 ms of signal
                // gives 380, and over 4 tasks the averages are 125, 30 and 95 ms.
                total.ResourceWaitTime = total.WaitTime - total.SignalWaitTime;
                // With no waiting tasks the averages keep their defaults instead of dividing by
                // zero.
                if (total.WaitingTasksCount > 0)
                {
                    total.AvgWaitTime = (double)total.WaitTime / total.WaitingTasksCount;
                    total.AvgSignalWaitTime = (double)total.SignalWaitTime / total.WaitingTasksCount;
                    total.AvgResourceWaitTime = (double)total.ResourceWaitTime / total.WaitingTasksCount;
                }
                totals.Add(total);
                long before;
                // A type appears among the changes only if it was seen before and its total grew.
                // 7000 ms after 6500 gives a change of 500; a first sighting or a drop gives none.
                if (_lastWaitTimes.TryGetValue(total.WaitType, out before) && total.WaitTime > before)
                    changes.Add(new WaitChange { WaitType = total.WaitType, WaitTime = total.WaitTime - before });
                _lastWaitTimes[total.WaitType] = total.WaitTime;
            }
            // The raw rows also go into the Waits table, alongside the typed lists.
            ReplaceTable(Waits, table);
            lock (ListTotalWaits)
            {
                ListTotalWaits.Clear();
                ListTotalWaits.AddRange(totals);
            }
            lock (ListCurrentWaits)
            {
                ListCurrentWaits.Clear();
                ListCurrentWaits.AddRange(changes);
            }
        }

        private void RefreshFiles()
        {
            var files = ReadFiles(null);
            lock (Files)
            {
                Files.Clear();
                Files.AddRange(files);
            }
        }

        /// <summary>
        /// The files of dbName (every database when null) with their I/O since the last restart.
        /// </summary>
        public List<File> ReadFiles(string dbName)
        {
            // A null dbName is passed as DBNull.
            var table = Query(SqlServerQueries.Files, new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = (object)dbName ?? DBNull.Value });
            return table.Rows.Cast<DataRow>().Select(row => new File
            {
                DbId = Convert.ToInt32(row["database_id"]),
                Id = Convert.ToInt32(row["file_id"]),
                NumOfReads = Convert.ToInt64(row["num_of_reads"]),
                NumOfWrites = Convert.ToInt64(row["num_of_writes"]),
                IoReadStallMs = Convert.ToInt64(row["io_stall_read_ms"]),
                IoWriteStallMs = Convert.ToInt64(row["io_stall_write_ms"])
            }).ToList();
        }

        private void RefreshSchedulers()
        {
            var table = Query(SqlServerQueries.Schedulers);
            ReplaceTable(Schedulers, table);
        }

        private void RefreshRingBufferCpu()
        {
            var table = Query(SqlServerQueries.RingBufferCpu);
            var sqlCpu = new List<KeyValuePair<DateTime, double>>();
            var otherCpu = new List<KeyValuePair<DateTime, double>>();
            // The rows are taken in reverse query order. Negative other-CPU values are clamped to
            // 0.
            foreach (DataRow row in table.Rows.Cast<DataRow>().Reverse())
            {
                var time = (DateTime)row["event_time"];
                sqlCpu.Add(new KeyValuePair<DateTime, double>(time, Convert.ToDouble(row["sql_cpu"])));
                otherCpu.Add(new KeyValuePair<DateTime, double>(time, Math.Max(0, Convert.ToDouble(row["other_cpu"]))));
            }
            lock (ListRingBufferSqlCpu)
            {
                ListRingBufferSqlCpu.Clear();
                ListRingBufferSqlCpu.AddRange(sqlCpu);
            }
            lock (ListRingBufferOtherCpu)
            {
                ListRingBufferOtherCpu.Clear();
                ListRingBufferOtherCpu.AddRange(otherCpu);
            }
        }

        /// <summary>
        /// The once-a-minute reads. Each fails on its own (OptionalQuery): its error is logged and
        /// counted, and its table keeps the previous minute's rows.
        /// </summary>
        private void RefreshEveryMinute()
        {
            AttemptedMinuteQueries++;
            // This group's timeouts are counted as the growth of OptionalQueriesTimeouts while it
            // runs.
            int timeoutsBefore = OptionalQueriesTimeouts;
            var sw = Stopwatch.StartNew();
            OptionalQuery("databases", () => RefreshDatabases(Query(SqlServerQueries.Databases)));
            OptionalQuery("backups", () => ReplaceTable(Backups, Query(SqlServerQueries.Backups)));
            OptionalQuery("storage", () => ReplaceTable(DbStorage, Query(SqlServerQueries.DbStorage)));
            OptionalQuery("drives", () => ReplaceDrives(Query(SqlServerQueries.Drives)));
            if (HasViewServerState)
            {
                OptionalQuery("index activity", () => ReplaceTable(DbIndexActivity, Query(SqlServerQueries.DbIndexActivity)));
                OptionalQuery("procedure activity", () => ReplaceTable(DbProcedureActivity, Query(SqlServerQueries.DbProcedureActivity)));
                OptionalQuery("trigger activity", () => ReplaceTable(DbTriggerActivity, Query(SqlServerQueries.DbTriggerActivity)));
                if (DetectDeadlockDetails)
                    OptionalQuery("deadlocks", RefreshRingBufferDeadlocks);
                if (IsHadrEnabled)
                    OptionalQuery("always on", RefreshAlwaysOn);
            }
            if (HasAlterTrace)
                OptionalQuery("traces", () => ReplaceTable(Traces, Query(SqlServerQueries.Traces)));
            // Trace flags are read again every minute, not only when connecting.
            OptionalQuery("trace flags", RefreshTraceFlags);
            MinuteQueriesTimeouts += OptionalQueriesTimeouts - timeoutsBefore;
            if (sw.Elapsed > LongestMinuteQueriesTs)
                LongestMinuteQueriesTs = sw.Elapsed;
        }

        /// <summary>
        /// Counts the attempt and runs read. Any exception is swallowed after a timeout
        /// (SqlException -2) is counted and a warning is logged with the server name and the read's
        /// name.
        /// </summary>
        private void OptionalQuery(string name, Action read)
        {
            AttemptedOptionalQueries++;
            try
            {
                read();
            }
            catch (Exception ex)
            {
                if (ex is SqlException sqlEx && sqlEx.Number == -2)
                    OptionalQueriesTimeouts++;
                logger.Warn(Name + ": the " + name + " query failed: " + ex.Message);
            }
        }

        private static void ReplaceTable(DataTable target, DataTable rows)
        {
            // The clear and the copy happen under the target's lock, so readers that take the lock
            // see either the old rows or the new ones.
            lock (target)
            {
                target.Clear();
                // Columns are created only while the target has none, from the first result copied
                // in. Later results are imported into those same columns.
                if (target.Columns.Count == 0)
                    foreach (DataColumn column in rows.Columns)
                        target.Columns.Add(column.ColumnName, column.DataType);
                foreach (DataRow row in rows.Rows)
                    target.ImportRow(row);
            }
        }

        private void ReplaceDrives(DataTable drives)
        {
            lock (DrivesUsedBySql)
            {
                DrivesUsedBySql.Clear();
                // Each drive is the text of the first column of its row.
                DrivesUsedBySql.AddRange(drives.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            }
        }

        /// <summary>
        /// Keeps DbProperties and ChildSqlDbs in line with sys.databases; ChildSqlDbs holds the
        /// databases the login can reach, keeping the objects of those already known.
        /// </summary>
        private void RefreshDatabases(DataTable databases)
        {
            ReplaceTable(DbProperties, databases);
            // accessible is cast to bool, so the query must return it as a non-null bit.
            var reachable = databases.Rows.Cast<DataRow>().Where(r => (bool)r["accessible"]).Select(r => r["name"].ToString()).ToList();
            lock (ChildSqlDbs)
            {
                // Databases that are no longer reachable are dropped. Reachable ones already
                // listed keep their objects and state, such as RequiresSummaryData.
                ChildSqlDbs.RemoveAll(db => !reachable.Contains(db.Name));
                foreach (var name in reachable.Where(n => ChildSqlDbs.All(db => db.Name != n)))
                {
                    // A newly found database gets the server's connection string with its own name
                    // as the initial catalog.
                    var builder = new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = name };
                    ChildSqlDbs.Add(new SqlDb { Name = name, ConnectionString = builder.ConnectionString });
                }
            }
        }

        private void RefreshAlwaysOn()
        {
            // Three tables in order: groups, replicas, then database states per replica.
            var set = QuerySet(SqlServerQueries.AlwaysOn);
            var groups = set.Tables[0].Rows.Cast<DataRow>().Select(r => new AlwaysOnGroup
            {
                GroupName = r["group_name"].ToString(),
                PrimaryReplica = r["primary_replica"].ToString(),
                SynchronizationHealth = r["synchronization_health_desc"].ToString()
            }).ToList();
            var replicas = set.Tables[1].Rows.Cast<DataRow>().Select(r => new AlwaysOnReplica
            {
                GroupName = r["group_name"].ToString(),
                ReplicaServerName = r["replica_server_name"].ToString(),
                Role = r["role_desc"].ToString(),
                AvailabilityMode = r["availability_mode_desc"].ToString(),
                FailoverMode = r["failover_mode_desc"].ToString(),
                ConnectedState = r["connected_state_desc"].ToString(),
                SynchronizationHealth = r["synchronization_health_desc"].ToString()
            }).ToList();
            // A NULL is_suspended counts as not suspended. NULL queue sizes stay null rather than
            // becoming 0.
            var databases = set.Tables[2].Rows.Cast<DataRow>().Select(r => new AlwaysOnDatabase
            {
                GroupName = r["group_name"].ToString(),
                ReplicaServerName = r["replica_server_name"].ToString(),
                DatabaseName = r["database_name"].ToString(),
                SynchronizationState = r["synchronization_state_desc"].ToString(),
                IsSuspended = r["is_suspended"] != DBNull.Value && (bool)r["is_suspended"],
                LogSendQueueKb = r["log_send_queue_size"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["log_send_queue_size"]),
                RedoQueueKb = r["redo_queue_size"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["redo_queue_size"])
            }).ToList();
            ListAlwaysOnGroups = groups;
            ListAlwaysOnReplicas = replicas;
            ListAlwaysOnDatabases = databases;
        }

        /// <summary>
        /// ExistingDeadlocks becomes the deadlocks the system_health ring buffer holds now.
        /// </summary>
        private void RefreshRingBufferDeadlocks()
        {
            var table = Query(SqlServerQueries.SystemHealthRingBuffer);
            // No row, or a NULL value, leaves the previous deadlocks in place.
            if (table.Rows.Count == 0 || table.Rows[0][0] == DBNull.Value)
                return;
            // Column 0 holds the ring buffer's XML text, and the event children of its root are
            // parsed.
            var found = ParseDeadlocks(XDocument.Parse((string)table.Rows[0][0]).Root.Elements("event"));
            lock (Deadlocks.ExistingDeadlocks)
            {
                Deadlocks.ExistingDeadlocks.Clear();
                Deadlocks.ExistingDeadlocks.AddRange(found);
            }
        }

        /// <summary>
        /// The deadlocks of the xml_deadlock_report events among events (extended events'
        /// &lt;event&gt; elements); other events are skipped. Their UTC timestamps become local
        /// times.
        /// </summary>
        public static List<Deadlock> ParseDeadlocks(IEnumerable<XElement> events)
        {
            var list = new List<Deadlock>();
            // Only events named xml_deadlock_report are used, and an event with no deadlock
            // element is skipped.
            foreach (var ev in events.Where(e => (string)e.Attribute("name") == "xml_deadlock_report"))
            {
                var graph = ev.Descendants("deadlock").FirstOrDefault();
                if (graph == null)
                    continue;
                // Resource names are the objectname attributes of the resource-list children, with
                // empty ones dropped and duplicates removed. A missing list gives "".
                var resources = graph.Element("resource-list")?.Elements()
                    .Select(r => (string)r.Attribute("objectname")).Where(n => !string.IsNullOrEmpty(n)).Distinct()
                    ?? Enumerable.Empty<string>();
                // Each process's inputbuf is trimmed and the non-empty ones are joined, one per
                // line.
                var queries = graph.Descendants("process").Select(p => p.Element("inputbuf")?.Value.Trim())
                    .Where(q => !string.IsNullOrEmpty(q));
                // RoundtripKind keeps a trailing Z as UTC, and ToLocalTime also treats a timestamp
                // without a zone as UTC. Graph keeps the whole deadlock element as unformatted
                // XML.
                list.Add(new Deadlock
                {
                    Time = DateTime.Parse((string)ev.Attribute("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                    ResourceObjects = string.Join(", ", resources),
                    QueryText = string.Join("\n", queries),
                    Graph = graph.ToString(SaveOptions.DisableFormatting)
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the result text of killing one session.
        /// </summary>
        public async Task<string> KillSession(int spid)
        {
            try
            {
                // The session id goes in as a parameter. A SqlException becomes the returned text,
                // while other exceptions propagate.
                await SqlDataAccess.ExecuteScalarAsync(ConnectionString, SqlServerQueries.KillSession, Timeout, new SqlParameter("@spid", spid));
                return "Session " + spid + " killed. ";
            }
            catch (SqlException ex)
            {
                return "Session " + spid + " not killed: " + ex.Message + " ";
            }
        }

        /// <summary>
        /// Runs the best practice checks and returns their results: one table per check, named
        /// after it, each row a finding.
        /// </summary>
        public async Task<DataSet> GetBPA()
        {
            var set = await SqlDataAccess.GetDataSetAsync(ConnectionString, SqlServerQueries.Bpa, Timeout);
            set.DataSetName = "BestPracticeChecks";
            // Tables are named by position from BpaCheckNames. Extra tables keep their default
            // names, and extra names go unused.
            for (int i = 0; i < set.Tables.Count && i < SqlServerQueries.BpaCheckNames.Length; i++)
                set.Tables[i].TableName = SqlServerQueries.BpaCheckNames[i];
            return set;
        }

        /// <summary>
        /// Reads the Agent jobs running now into ActiveJobs, with their current step when
        /// includeSteps.
        /// </summary>
        public async Task GetActiveJobs(bool includeSteps)
        {
            var table = await SqlDataAccess.GetDataTableAsync(ConnectionString, SqlServerQueries.ActiveJobs, Timeout);
            // job_id, name and start_execution_date must be non-null for the casts. The step
            // columns are read only when includeSteps is set, and a NULL or non-text step name
            // becomes null.
            var jobs = table.Rows.Cast<DataRow>().Select(r => new ActiveAgentJob
            {
                JobId = (Guid)r["job_id"],
                JobName = r["name"].ToString(),
                StartTime = (DateTime)r["start_execution_date"],
                CurrentStepId = includeSteps && r["current_step_id"] != DBNull.Value ? Convert.ToInt32(r["current_step_id"]) : (int?)null,
                CurrentStepName = includeSteps ? r["step_name"] as string : null
            }).ToList();
            lock (ActiveJobs)
            {
                ActiveJobs.Clear();
                ActiveJobs.AddRange(jobs);
            }
        }

        /// <summary>
        /// Reads the deadlocks recorded by the system_health extended events session.
        /// </summary>
        public async Task<List<Deadlock>> GetSqlServerXeLogDeadlocksAsync(int commandTimeoutSeconds)
        {
            // Uses the caller's timeout instead of Timeout. Each row's first column is one event's
            // XML, parsed as its own element.
            var table = await SqlDataAccess.GetDataTableAsync(ConnectionString, SqlServerQueries.SystemHealthFileDeadlocks, commandTimeoutSeconds);
            return ParseDeadlocks(table.Rows.Cast<DataRow>().Select(r => XElement.Parse((string)r[0])));
        }

        /// <summary>
        /// Marks every child database as needing its summary data on the next sample.
        /// </summary>
        public void SetChildDbsRequireSummaryData()
        {
            lock (ChildSqlDbs)
            {
                foreach (var db in ChildSqlDbs)
                    db.RequiresSummaryData = true;
            }
        }

        #endregion
    }
}
