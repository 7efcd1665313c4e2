using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The view-model of one monitored SQL Server: its model, its settings from conf.xml, and its
    /// children (CPU, memory, queries, error log, health checks, history, files, agent and the
    /// summary of its databases).
    /// </summary>
    public class SqlServerVM : AbstractServerVm
    {
        /// <summary>
        /// The counters whose hourly averages RACountersDic keeps.
        /// </summary>
        private static readonly string[] BaselineCounterNames =
        {
            "TotalCpuMs", "TotalReads", "TotalWrites", "TransactionsSec", "SessionsTotal", "SessionsActive",
            "SessionsBlocking", "SessionsBlocked", "BufferLazyWrites", "BufferPageLookups", "BufferReadaheadPages",
            "PacketErrors", "PacketsReceived", "PacketsSent", "IndexLookups", "IndexScans", "IndexSeeks",
            "IndexUpdates", "BatchRequests", "ReCompilations", "Compilations", "BulkCopyThroughput",
            "BackupRestoreThroughput", "ShrinkDataMovementMBytes", "DeadLocks", "OsAvailableMb",
            "PhysicalMemoryInUseMb", "BufferRatio", "PlanRatio", "BufferTotalMb", "TempDbLogTotal", "TempDbLogUsed"
        };

        /// <summary>
        /// guid is the server's Guid attribute in conf.xml. An empty userName means Windows
        /// authentication.
        /// </summary>
        public SqlServerVM(string name, string guid, string userName, string password, int refreshIntervalSecs,
            string appDataFolder, LogManager logManager, XElement serverElement, bool isLicensed)
            : base(name, userName, password, refreshIntervalSecs, appDataFolder, logManager, serverElement, isLicensed)
        {
            UniqueReportingGuid = guid;
            UsageStats = new SqlServerUsageStats();
            RACountersDic = new Dictionary<string, CounterBaseline>();
            foreach (var counterName in BaselineCounterNames)
            {
                RACountersDic[counterName] = new CounterBaseline();
            }

            ServerModel = new SqlServer(name, userName, password)
            {
                RefreshIntervalSecs = refreshIntervalSecs
            };
            ServerModel.ExEvents.ExEventRaised += OnModelExEventRaised;

            AddChild(new SqlServerCpuVM(ServerModel));
            AddChild(new SqlServerMemoryVM(ServerModel));
            AddChild(new SqlQueriesVM(ServerModel));
            AddChild(new ErrorLogVM(ServerModel));
            SqlServerHealthCheckVM = AddChild(new SqlServerHealthCheckVM(ServerModel));
            AddChild(new SqlServerHistoryVM(logManager));
            AddChild(new FilesVM(ServerModel));
            AddChild(new AgentVM(ServerModel));
            SqlDbSummaryVm = AddChild(new SqlDbSummaryVM(ServerModel));
        }

        public override InstanceType InstanceType
        {
            get { return InstanceType.SqlServer; }
        }

        public SqlServer ServerModel { get; private set; }
        public SqlDbSummaryVM SqlDbSummaryVm { get; private set; }
        public SqlServerHealthCheckVM SqlServerHealthCheckVM { get; private set; }

        /// <summary>
        /// Identifies this server in the usage report without naming it.
        /// </summary>
        public string UniqueReportingGuid { get; private set; }
        public SqlServerUsageStats UsageStats { get; private set; }

        /// <summary>
        /// The hourly averages of the main counters, by counter name.
        /// </summary>
        public Dictionary<string, CounterBaseline> RACountersDic { get; private set; }

        public string ProductName { get; set; }
        public string ProductLevel { get; set; }
        public string PhysicalCpus { get; set; }

        public string PerfmonInstanceOveride { get; set; }
        public bool DetectDeadlockDetails { get; set; }

        /// <summary>
        /// Whether the clients may ask this server for heavy queries.
        /// </summary>
        public bool AllowClientHeavyServiceQueries { get; set; }

        public DateTime LastTimeWaitsRequested { get; set; }
        public DateTime LastTimeIndexCurrentUsageRequested { get; set; }

        public string MaintWindowDailyStartTime { get; set; }
        public int MaintWindowDailyDurationHours { get; set; }
        public string MaintWindowWeeklyDay { get; set; }
        public string MaintWindowWeeklyStartTime { get; set; }
        public int MaintWindowWeeklyDurationHours { get; set; }
        public bool MasterEnableAlerts { get; set; }

        /// <summary>
        /// Raised for each extended event of the server's connected sessions.
        /// </summary>
        public event ExEvents.ExEventRaisedEventHandler ExEventRaised;

        private void OnModelExEventRaised(ExEvent exEvent)
        {
            ExEventRaised?.Invoke(exEvent);
        }

        protected override Task RefreshServerAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Brings the view-model up to date with its model.
        /// </summary>
        public void RefreshData()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs a query a client sent and returns its result as text.
        /// </summary>
        public Task<string> ExecuteQuery(string sql, int timeoutSecs)
        {
            throw new NotImplementedException();
        }

        public void SetIncludeDriveCounters(bool include)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True while a client looks at the drive counters of this server.
        /// </summary>
        public bool IsUSerInterestedDriveCounters()
        {
            throw new NotImplementedException();
        }

        public void SetIncludeQueryFullQueryText(bool include)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A client looks at the session details: keep refreshing them for a while.
        /// </summary>
        public void SetUserSessionDetailInterest()
        {
            throw new NotImplementedException();
        }
    }
}
