using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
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
            Name = name;
            UserName = userName;
            ConnectionString = BuildConnectionString(name, userName, password);

            ExEvents = new ExEvents(this);
            Deadlocks = new DeadlockMonitor();
            SqlLogins = new SqlLogins(this);
            SqlSessionActivity = new SqlSessionActivity(this);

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
        }

        private static string BuildConnectionString(string name, string userName, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = name,
                ApplicationName = ApplicationName,
                TrustServerCertificate = true
            };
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
        public int QueryTimeoutSeconds { get; set; }
        public int RetryConnectionMinutes { get; set; }
        public int BackgroundSamplingIntervalMinutes { get; set; }
        public bool DetectDeadlockDetails { get; set; }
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

        public string MyServerPerms { get; set; }
        public DataTable MyServerPermsTable { get; set; }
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
        public long MaxServerMb { get; set; }
        public long MinServerMb { get; set; }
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
        public bool PerfmonServerCountersConnected { get; set; }
        public bool PerfmonSqlCountersConnected { get; set; }
        public string PerfmonInstanceName { get; set; }
        public string PerfmonInstanceOveride { get; set; }
        public List<PCntr> ServerPerfCountersList { get; set; }
        public List<PCntr> DatabasePerfCountersList { get; set; }
        public Dictionary<string, double> PointInTimeCountersDictionary { get; set; }
        public Dictionary<string, double> DbReplicaPerfDictionary { get; set; }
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

        public List<SqlDb> ChildSqlDbs { get; set; }
        public List<File> Files { get; set; }
        public DataTable DbIndexActivity { get; set; }
        public DataTable DbProcedureActivity { get; set; }
        public DataTable DbTriggerActivity { get; set; }
        public DataTable DbProperties { get; set; }
        public DataTable DbStorage { get; set; }
        public DataTable Backups { get; set; }
        public DataTable Schedulers { get; set; }
        public DataTable Traces { get; set; }
        public DataTable TraceFlags { get; set; }
        public List<AlwaysOnGroup> ListAlwaysOnGroups { get; set; }
        public List<AlwaysOnReplica> ListAlwaysOnReplicas { get; set; }
        public List<AlwaysOnDatabase> ListAlwaysOnDatabases { get; set; }

        #endregion

        #region Query statistics for the usage report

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
        /// Takes one sample of the server.
        /// </summary>
        public override void RefreshData()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the permissions and properties of the server again.
        /// </summary>
        public void GetProps()
        {
            throw new NotImplementedException();
        }

        public Task GetDbPerms()
        {
            throw new NotImplementedException();
        }

        public Task RefreshSessions()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Rebuilds the session list from the rows of QuerySessionsText.
        /// </summary>
        public void PopulateSessionRequests(DataTableReader reader)
        {
            throw new NotImplementedException();
        }

        public void BuildRequestsFromMainList()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True while a client looks at the session details of this server.
        /// </summary>
        public bool IsUserInterestedInSessionDetails()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the result text of killing one session.
        /// </summary>
        public Task<string> KillSession(int spid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs the best practice checks and returns their results.
        /// </summary>
        public Task<DataSet> GetBPA()
        {
            throw new NotImplementedException();
        }

        public Task GetActiveJobs(bool includeSteps)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the deadlocks recorded by the system_health extended events session.
        /// </summary>
        public Task<List<Deadlock>> GetSqlServerXeLogDeadlocksAsync(int commandTimeoutSeconds)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Marks every child database as needing its summary data on the next sample.
        /// </summary>
        public void SetChildDbsRequireSummaryData()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
