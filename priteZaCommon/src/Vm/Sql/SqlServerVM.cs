using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using priteZaCommon.Helpers;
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
            AlerterVm = new AlerterVM(name, InstanceType.SqlServer, appDataFolder);
            AddChild(new SqlAlertsVM(AlerterVm));
        }

        protected override Dictionary<string, double> GetTriggerFigures()
        {
            return AlerterVM.FiguresOf(ServerModel);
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

        private readonly Dictionary<string, double> _hourSums = new Dictionary<string, double>();
        private readonly Dictionary<string, int> _hourCounts = new Dictionary<string, int>();
        private int _baselineHour = -1;
        private DateTime _driveCountersSetTime = DateTime.MinValue;

        /// <summary>
        /// Samples the server: the model reads it on a pool thread, then the view-model follows.
        /// The view-model's settings reach the model first; the query waits are read while a
        /// client asked for them within UserInterestSpan, the current index usage of the databases
        /// looked at while a client asks for it, and the processes of the machine while a client
        /// looks at the server.
        /// </summary>
        protected override async Task RefreshServerAsync()
        {
            ServerModel.RefreshIntervalSecs = RefreshIntervalSecs;
            ServerModel.QueryTimeoutSeconds = QueryTimeoutSeconds;
            ServerModel.RetryConnectionMinutes = RetryConnectionMinutes;
            ServerModel.BackgroundSamplingIntervalMinutes = BackgroundSamplingIntervalMinutes;
            ServerModel.DetectDeadlockDetails = DetectDeadlockDetails;
            ServerModel.PerfmonInstanceOveride = PerfmonInstanceOveride;
            ServerModel.IncludeQueryWaits = DateTime.Now - LastTimeWaitsRequested <= UserInterestSpan;

            await Task.Run(() => ServerModel.RefreshData());
            RefreshData();
            if (DateTime.Now - LastTimeIndexCurrentUsageRequested <= UserInterestSpan)
                await SqlDbSummaryVm.RefreshIndexCurrentUsage();
            if (IsUserInterestedInServer())
            {
                var cpuVm = (SqlServerCpuVM)this.GetTVIChildVm(nameof(SqlServerCpuVM));
                await Task.Run(() => cpuVm.Processes.Refresh());
            }
        }

        /// <summary>
        /// Brings the view-model up to date with its model: the product, the hourly averages of
        /// the counters and the databases node.
        /// </summary>
        public void RefreshData()
        {
            string value;
            if (ServerModel.SqlServerPropertiesDictionary.TryGetValue("Edition", out value))
                ProductName = "SQL Server " + ServerModel.ProductYear + " " + value;
            if (ServerModel.SqlServerPropertiesDictionary.TryGetValue("ProductLevel", out value))
                ProductLevel = value;
            PhysicalCpus = ServerModel.LogicalCpus;

            Dictionary<string, double> counters;
            lock (ServerModel.PointInTimeCountersDictionary)
            {
                counters = new Dictionary<string, double>(ServerModel.PointInTimeCountersDictionary);
            }
            UpdateBaselines(counters, DateTime.Now);

            try
            {
                SqlDbSummaryVm.UpdateCollections();
            }
            catch (Exception ex)
            {
                logger.Error(ex, Name + ": the databases node was not brought up to date");
            }
        }

        /// <summary>
        /// Adds one sample of the counters to the averages of the current hour; a new hour starts
        /// them again.
        /// </summary>
        public void UpdateBaselines(Dictionary<string, double> counters, DateTime sampleTime)
        {
            if (sampleTime.Hour != _baselineHour)
            {
                _baselineHour = sampleTime.Hour;
                _hourSums.Clear();
                _hourCounts.Clear();
            }
            foreach (var name in BaselineCounterNames)
            {
                double sample;
                if (!counters.TryGetValue(name, out sample) || double.IsNaN(sample))
                    continue;
                double sum;
                int count;
                _hourSums.TryGetValue(name, out sum);
                _hourCounts.TryGetValue(name, out count);
                _hourSums[name] = sum + sample;
                _hourCounts[name] = count + 1;
                RACountersDic[name].Avg = (sum + sample) / (count + 1);
            }
        }

        /// <summary>
        /// Runs a query a client sent and returns its rows as JSON text.
        /// </summary>
        public async Task<string> ExecuteQuery(string sql, int timeoutSecs)
        {
            var table = await SqlDataAccess.GetDataTableAsync(ServerModel.ConnectionString, sql, timeoutSecs);
            return JsonConvert.SerializeObject(table);
        }

        public void SetIncludeDriveCounters(bool include)
        {
            ServerModel.IncludeDriveCounters = include;
            _driveCountersSetTime = include ? DateTime.Now : DateTime.MinValue;
        }

        /// <summary>
        /// True while a client looks at the drive counters of this server: they were switched on
        /// within UserInterestSpan.
        /// </summary>
        public bool IsUserInterestedDriveCounters()
        {
            return ServerModel.IncludeDriveCounters && DateTime.Now - _driveCountersSetTime <= UserInterestSpan;
        }

        public void SetIncludeQueryFullQueryText(bool include)
        {
            ServerModel.SetIncludeQueryFullQueryText(include);
        }

        /// <summary>
        /// A client looks at the session details: keep refreshing them for a while.
        /// </summary>
        public void SetUserSessionDetailInterest()
        {
            ServerModel.SetSessionDetailInterest();
        }
    }
}
