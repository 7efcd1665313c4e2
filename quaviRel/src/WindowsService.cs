/*
 * Loads the database servers listed in conf.xml under the common application data folder, creates
 * one view model per SQL Server, Azure, PostgreSQL or MySQL entry, keeps them in one name-sorted
 * list and starts their connections. The constructor prepares the template database files, the
 * trigger and alerts stores and the configuration file, then reads the four server types on a
 * background task while the constructor itself returns. Refresh, start and stop notifications from
 * each view model are passed on through this class's own events, and every data refresh rebuilds
 * the server lists held by the index manager. A static lock guards the duplicate scans, sorted
 * inserts and index syncs that touch the shared list. Start runs a second, sequential loader on
 * its own STA thread.
 */
using Microsoft.Win32;
using priteZaCommon;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace quaviRel
{
    /// <summary>
    /// Disposal only calls ShutdownAllServers, which detaches the SQL Server refresh handlers and
    /// empties the list; it does not disconnect or dispose any view model.
    /// </summary>
    public class WindowsService : IDisposable
    {
        /// <summary>
        /// Receives a full replacement of each per-type server model list every time
        /// SyncSqlServersToIndexManager runs.
        /// </summary>
        private IndexManager _indexManager;
        /// <summary>
        /// Static, so one lock is shared by every instance of the class; it covers the duplicate
        /// scans, the sorted insert and the scan that feeds the index manager.
        /// </summary>
        private static Object _serverListlock = new Object();
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each delegate takes a single argument object; the relay handlers below build it by
        /// casting the event sender to the matching view model type.
        /// </summary>
        public delegate void SqlServerRefreshedEventHandler(SqlServerRegeristeredEventArgs args);
        public delegate void AzureServerRefreshedEventHandler(AzureServerRegeristeredEventArgs args);
        public delegate void AzureDbRefreshedEventHandler(AzureDbRegeristeredEventArgs args);
        public delegate void PgServerRefreshedEventHandler(PgServerRegeristeredEventArgs args);
        public delegate void MySqlServerRefreshedEventHandler(MySqlServerRegeristeredEventArgs args);
        public delegate void ExEventRaisedEventHandler(ExEvent exEvent);

        /// <summary>
        /// Records the mode last applied by SetServersToNormalSampling or
        /// SetServersToBackgroundSampling; it is not read anywhere else in this class.
        /// </summary>
        public bool BackGroundSamplingMode { get; set; }

        /// <summary>
        /// Set to false when the constructor's background load ends, whether or not conf.xml could
        /// be read.
        /// </summary>
        public bool LoadingInitialServers = false;
        /// <summary>
        /// Runs BgWorkerRefreshAll_DoWork when RefreshAllServers is called; it is wired in the
        /// constructor.
        /// </summary>
        public BackgroundWorker BgWorkerRefreshAll;

        /// <summary>
        /// Supplies the log folder, the telemetry object and the exception queue used here, and the
        /// handler attached to the AppDomain's unhandled-exception event.
        /// </summary>
        public Useage UseageWinService;

        /// <summary>
        /// Root Servers element of conf.xml, replaced on every successful ReadServersXmlFile;
        /// server view models get a delegate that returns whichever element is current.
        /// </summary>
        public XElement ServersXmlFile;

        public AppSettingsSection AppSettings;

        /// <summary>
        /// Both stores stay null if their constructor throws, because OpenTriggerFile and
        /// OpenAlertsFile catch the error and carry on.
        /// </summary>
        public TriggerDbFileLite TriggerDb;
        public AlertsDbFileLite AlertsDb;

        private bool KeepAlive = true;

        /// <summary>
        /// Licence cap compared with the number of entries in ServerVmsList, counting every server
        /// type together.
        /// </summary>
        private int _maxConcurrentConnections;
        /// <summary>
        /// Folder under the common application data path that holds conf.xml, alerts.db and
        /// trig.db.
        /// </summary>
        private string _appDataFolder;
        private string _logFolder;
        /// <summary>
        /// Both values are passed to Helper.UnprotectPw for every non-empty stored hash read from
        /// conf.xml.
        /// </summary>
        private string _k1;
        private string _k2;

        /// <summary>
        /// Backing list for the monitored servers; InsertNewServerIntoList keeps it ordered by an
        /// ordinal comparison of server names.
        /// </summary>
        private ObservableCollection<TreeViewItemVM> _serverVmsList;
        /// <summary>
        /// The setter swaps the whole collection, which DoWork does, so anything bound to the old
        /// collection stops seeing changes.
        /// </summary>
        public ObservableCollection<TreeViewItemVM> ServerVmsList
        {
            get { return _serverVmsList; }
            set { _serverVmsList = value; }
        }

        /// <summary>
        /// Counts list entries, not live connections, so a stopped or unlicensed server still adds
        /// one.
        /// </summary>
        public int CurrentConnections { get { return ServerVmsList.Count; } }

        /// <summary>
        /// Each server type has three events: data refreshed, refresh stopped and refresh started,
        /// raised by the matching HandleMonitored handlers.
        /// </summary>
        public event SqlServerRefreshedEventHandler SqlServerVmRefreshed;
        public event SqlServerRefreshedEventHandler SqlServerVmRefreshStopped;
        public event SqlServerRefreshedEventHandler SqlServerVmRefreshStarted;

        public event AzureServerRefreshedEventHandler AzureServerVmRefreshed;
        public event AzureServerRefreshedEventHandler AzureServerVmRefreshStopped;
        public event AzureServerRefreshedEventHandler AzureServerVmRefreshStarted;

        public event AzureDbRefreshedEventHandler AzureDbVmRefreshed;
        public event AzureDbRefreshedEventHandler AzureDbVmRefreshStopped;
        public event AzureDbRefreshedEventHandler AzureDbVmRefreshStarted;

        public event PgServerRefreshedEventHandler PgServerVmRefreshed;
        public event PgServerRefreshedEventHandler PgServerVmRefreshStopped;
        public event PgServerRefreshedEventHandler PgServerVmRefreshStarted;
       
        public event MySqlServerRefreshedEventHandler MySqlServerVmRefreshed;
        public event MySqlServerRefreshedEventHandler MySqlServerVmRefreshStopped;
        public event MySqlServerRefreshedEventHandler MySqlServerVmRefreshStarted;

        /// <summary>
        /// Raised for extended events forwarded from SQL Server models and from Azure databases
        /// through ExEvents_ExEventRaised.
        /// </summary>
        public event ExEventRaisedEventHandler ExEventRaised;


        /// <summary>
        /// Thread created by Start to run DoWork.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Writes to the Application event log under the source created in the constructor.
        /// </summary>
        private EventLog eventLog;



        /// <summary>
        /// Stores the licence cap, keys, usage object and index manager, prepares files and the
        /// event log source, then hands the server load to a background task; the constructor
        /// returns before any server is loaded.
        /// </summary>
        public WindowsService(Useage useage, string k1, string k2, int maxConns, IndexManager indexManager)
        {
            _maxConcurrentConnections = maxConns;
            _indexManager = indexManager;
            // Common application data is the all-users folder, so every account running the
            // service shares the same conf.xml and database files.
            _appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\priteZa Server";

            logger.Info("Set AppDataFolder: " + _appDataFolder);

            UseageWinService = useage;
            // Attached per instance, so constructing this class twice would attach the handler
            // twice.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UseageWinService.CurrentDomain_UnhandledException);

            _k1 = k1;
            _k2 = k2;

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists("priteZa"))
            {
                // Registering a new event source needs administrative rights; after the first run
                // SourceExists returns true and the call is skipped.
                EventLog.CreateEventSource("priteZa", "Application");
            }

            // The dot names the local machine; entries are written to the Application log under
            // the source registered above.
            eventLog = new EventLog("Application", ".", "priteZa");

            // A single worker means at most one refresh-all pass runs at a time; RefreshAllServers
            // checks IsBusy before starting it.
            BgWorkerRefreshAll = new BackgroundWorker();
            BgWorkerRefreshAll.DoWork += new DoWorkEventHandler(BgWorkerRefreshAll_DoWork);

            // Assigning the flag replaces the process-wide protocol set, so outgoing HTTPS
            // connections made through ServicePointManager offer only TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            //automatically increase thread pool size if more threads 
            //are required
            int min_workers, min_IO;
            // Only the worker minimum is raised to 200; the I/O completion minimum read here is
            // passed back unchanged, so each server's Parallel.ForEach work and Connect task can
            // get a thread without the pool's gradual injection delay.
            ThreadPool.GetMinThreads(out min_workers, out min_IO);
            ThreadPool.SetMinThreads(200, min_IO);

            //log 
            int w, io;
            // Logged for diagnosis only; the maximums are not changed.
            ThreadPool.GetMaxThreads(out w, out io);
            logger.Info(String.Format("CPU threads; max worker:{0}, max completions:{1}", w, io));

            try
            {
                // Created before any loader runs so IsNextServerLicensed and CurrentConnections
                // always have a list to count.
                ServerVmsList = new ObservableCollection<TreeViewItemVM>();

                // Base directory of the running executable, where the template folder is expected.
                var startUpPath = AppDomain.CurrentDomain.BaseDirectory;

                // Copy alerts file from server to appdata folder
                CopyFile(startUpPath + @"\template\alerts.db", _appDataFolder + @"\alerts.db");
                // CopyFile copies only when the target is missing or zero bytes long, so existing
                // alert and trigger data survive a restart.
                CopyFile(startUpPath + @"\template\trig.db", _appDataFolder + @"\trig.db");

                logger.Info("Set Alerts File: " + _appDataFolder + @"\alerts.db");

                // Trigger store is opened before the alerts store; OpenTriggerFile tries another
                // template copy, this time using the path from GetTemplateFilePath.
                OpenTriggerFile();
                OpenAlertsFile();

                // False means conf.xml is missing or would not parse; CreateConfFile then writes
                // an empty Servers document, which also overwrites a file that failed to parse.
                if (!ReadServersXmlFile())
                {
                    //there is no xml, perhaps the setup failed to create it?
                    //this will happen if reading from the server confing file fails!
                    CreateConfFile();

                    // If even the freshly written file cannot be read the process ends with exit
                    // code 0.
                    if (!ReadServersXmlFile())
                    {
                        logger.Error(new Exception(), "Corrupt conf file - exiting app");
                        Environment.Exit(0);
                    }
                }

                // Everything below runs on the thread pool, so callers must not assume servers are
                // in the list when the constructor returns; the file is read again here.
                Task.Run(() =>
                {
                    if (ReadServersXmlFile())
                    {
                        try
                        {
                            // Measures the whole parallel load for the log line after
                            // Task.WaitAll.
                            var sw = Stopwatch.StartNew();
                           
                            // Four tasks, one per server type, run at the same time and all insert
                            // into the shared list, which is why inserts and duplicate scans take
                            // the static lock; WaitAll rethrows any task failure as an
                            // AggregateException caught below.
                            Task.WaitAll(Task.Run(() =>
                            {
                                // Matches the enum name or the short alias sql; an element with no
                                // Type or Name attribute makes the query throw, which ends this
                                // whole task rather than one node.
                                var sqlServerNodes = ServersXmlFile.Descendants("Server").Where(
                                    server => server.Attribute("Type").Value == InstanceType.SqlServer.ToString() ||
                                              server.Attribute("Type").Value == "sql"
                                ).OrderBy(server => server.Attribute("Name").Value);

                                // Count() runs and sorts the query once for the log, and
                                // Parallel.ForEach runs it again.
                                logger.Info(String.Format("sql servers found: {0} , CurrentConnections: {1}, _maxConcurrentConnections: {2}.", sqlServerNodes.Count(), CurrentConnections, _maxConcurrentConnections));

                                // Nodes are processed concurrently, so the name ordering of the
                                // query does not decide list order; InsertNewServerIntoList places
                                // each server by name instead.
                                Parallel.ForEach(sqlServerNodes, server =>
                               {
                                   try
                                   {
                                       // The lock statement covers only the foreach, so the scan
                                       // is atomic but the insert further down is a separate
                                       // locked step; the match requires the runtime type name to
                                       // be exactly ServerVM and the same name as the node.
                                       bool contains = false;
                                       lock (_serverListlock)
                                       foreach (var vm in ServerVmsList)
                                       {
                                           if (vm.GetType().Name == "ServerVM" && ((SqlServerVM)vm).Name == server.Attribute("Name").Value)
                                           {
                                               contains = true;
                                               break;
                                           }
                                       }

                                       if (!contains)
                                       {
                                           // Intervals below 2 are raised to 2, so a stored value
                                           // of 0 or 1 becomes 2 while 5 stays 5; a missing or
                                           // non-numeric value throws and the node is skipped by
                                           // the catch below.
                                           int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                           if (refreshInterval < 2)
                                               refreshInterval = 2;
                                           string username = server.Attribute("Username").Value;
                                           // An empty Hash means no password and is passed on as
                                           // an empty string; anything else is decoded with the
                                           // two keys.
                                           string pw = server.Attribute("Hash").Value;
                                           if (pw.Length > 0)
                                               pw = Helper.UnprotectPw(pw, _k1, _k2);
                                           // Each server gets its own log manager under the usage
                                           // object's log folder; the last argument is the licence
                                           // flag, taken from the list count at the moment this
                                           // server is built.
                                           SqlServerVM sqlServerVm = new SqlServerVM(
                                               server.Attribute("Name").Value,
                                               server.Attribute("Guid").Value,
                                               username,
                                               pw,
                                               refreshInterval,
                                               _appDataFolder,
                                               new LogManager(UseageWinService.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                               server,
                                               IsNextServerLicensed());
                                           // These attributes are required: int.Parse and
                                           // bool.Parse throw on a missing or malformed value,
                                           // sending the node to the catch before it is added to
                                           // the list.
                                           sqlServerVm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                                           sqlServerVm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                                           // Optional attributes go through TryReadServerAttribute
                                           // with a default; the two flags are true only when the
                                           // text equals TRUE ignoring case, so "yes" or "1" gives
                                           // false.
                                           sqlServerVm.PerfmonInstanceOveride = Helper.TryReadServerAttribute(server, "PerfmonInstanceOveride", "");
                                           sqlServerVm.DetectDeadlockDetails = Helper.TryReadServerAttribute(server, "DetectDeadlockDetails", "true").ToUpper() == "TRUE" ? true : false;
                                           sqlServerVm.AllowClientHeavyServiceQueries = Helper.TryReadServerAttribute(server, "AllowClientHeavyQueries", "true").ToUpper() == "TRUE" ? true : false;
                                           sqlServerVm.WriteToLog = bool.Parse(server.Attribute("WriteToLog").Value);
                                           sqlServerVm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                                           sqlServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                                           // The server is listed before its handlers are attached
                                           // and before Connect is started, so it appears in the
                                           // list and the index manager even if it never connects.
                                           InsertNewServerIntoList(sqlServerVm);

                                           // Handlers are attached before Connect runs, so the
                                           // first refresh after connecting is already relayed to
                                           // subscribers.
                                           sqlServerVm.DataRefreshed += HandleMonitoredSqlServerVmRefresh;
                                           sqlServerVm.RefreshStopped += HandleMonitoredSqlServerVmRefreshStopped;
                                           sqlServerVm.RefreshStarted += HandleMonitoredSqlServerVmRefreshStarted;

                                           // Extended events are taken from the server model, and
                                           // each is passed on through ExEventRaised.
                                           sqlServerVm.ServerModel.ExEvents.ExEventRaised += ExEvents_ExEventRaised;

                                           // temporarily call connect here when serverVm is created


                                           if (!sqlServerVm.IsStoppedByUser)
                                               Task.Run(() => sqlServerVm.Connect());
                                       }
                                   }
                                   catch (Exception ex)
                                   {
                                       // The full exception text is logged and printed; the loop
                                       // moves on, so one bad node does not stop the other SQL
                                       // Server entries.
                                       string s = "Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                       ex;
                                       logger.Error(s);
                                       Console.WriteLine(s);
                                   }

                               });

                               // The list count here includes any Azure, PostgreSQL or MySQL
                               // servers the other tasks have added so far.
                               logger.Info(String.Format("loaded {0} sql servers, CurrentConnections: {1}, _maxConcurrentConnections: {2}.", ServerVmsList.Count, CurrentConnections, _maxConcurrentConnections));
                               return;
                           }),

                            Task.Run(() =>
                            {
                                // Azure entries are read one at a time inside this task; the enum
                                // name or the alias azure is accepted.
                                foreach (XElement server in ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.AzureDatabase.ToString() || server.Attribute("Type").Value == "azure").OrderBy(server => server.Attribute("Name").Value))
                                {


                                    try
                                    {
                                        bool contains = false;
                                        // As above, the lock covers only the scan; the match needs
                                        // the exact runtime type name AzureServerVM and the same
                                        // name.
                                        lock (_serverListlock)
                                        foreach (TreeViewItemVM vm in ServerVmsList)
                                        {
                                            if (vm.GetType().Name == "AzureServerVM" && ((AzureServerVM)vm).Name == server.Attribute("Name").Value)
                                            {
                                                contains = true;
                                                break;
                                            }
                                        }

                                        if (!contains)
                                        {
                                            // Same floor as for SQL Server: values below 2 become
                                            // 2.
                                            int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                            if (refreshInterval < 2)
                                                refreshInterval = 2;

                                            string username = server.Attribute("Username").Value;
                                            string pw = server.Attribute("Hash").Value;
                                            if (pw.Length > 0)
                                                pw = Helper.UnprotectPw(pw, _k1, _k2);

                                            // Unlike the SQL Server log manager, this one is
                                            // rooted at the app data folder rather than the usage
                                            // object's log folder.
                                            AzureServerVM azureServerVm = new AzureServerVM(
                                                            server.Attribute("Name").Value,
                                                            username,
                                                            pw,
                                                            refreshInterval,
                                                            _appDataFolder,
                                                            new LogManager(_appDataFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                                            server,
                                                            IsNextServerLicensed());
                                            azureServerVm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                                            azureServerVm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                                            // Logging is switched on regardless of any WriteToLog
                                            // attribute in the file.
                                            azureServerVm.WriteToLog = true;
                                            azureServerVm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                                            azureServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                                            InsertNewServerIntoList(azureServerVm);

                                            azureServerVm.DataRefreshed += HandleMonitoredAzureServerVmRefresh;
                                            azureServerVm.RefreshStopped += HandleMonitoredAzureServerVmRefreshStopped;
                                            azureServerVm.RefreshStarted += HandleMonitoredAzureServerVmRefreshStarted;

                                            if (!azureServerVm.IsStoppedByUser)
                                                // temporarily call connect here when serverVm is created
                                                Task.Run(async () =>
                                                {
                                                    // Extended-event forwarding is attached once, after
                                                    // Connect finishes, to the databases present in
                                                    // Children at that time; data, start and stop
                                                    // handlers for databases are attached on each server
                                                    // refresh instead.
                                                    await azureServerVm.Connect();
                                                    Parallel.ForEach(azureServerVm.Children, db =>
                                                    {
                                                        if (db is AzureDbVM)
                                                            ((AzureDbVM)db).ExEventRaised += ExEvents_ExEventRaised;
                                                    });
                                                });

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only the exception message is logged here, not the stack
                                        // trace, and nothing is printed to the console.
                                        logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                                ex.Message);

                                    }
                                }
                                return;
                            }),

                            Task.Run(() =>
                            {
                                // Only the enum name is accepted for PostgreSQL; there is no short
                                // alias.
                                foreach (XElement server in ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.Pg.ToString()).OrderBy(server => server.Attribute("Name").Value))
                                {

                                    try
                                    {
                                        bool contains = false;
                                        lock (_serverListlock)
                                        foreach (TreeViewItemVM vm in ServerVmsList)
                                        {
                                            if (vm is PgServerVm && ((PgServerVm)vm).Name == server.Attribute("Name").Value)
                                            {
                                                contains = true;
                                                break;
                                            }
                                        }

                                        if (!contains)
                                        {
                                            // Unlike the other types in this loader, the interval
                                            // is passed on as stored, with no floor of 2.
                                            int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);

                                            string username = server.Attribute("Username").Value;
                                            string pw = server.Attribute("Hash").Value;
                                            if (pw.Length > 0)
                                                pw = Helper.UnprotectPw(pw, _k1, _k2);

                                            // OS credentials are optional here: a missing
                                            // OSUserName becomes an empty string, and a missing or
                                            // empty OSHash becomes an empty password instead of
                                            // being decoded.
                                            PgServerVm pgServerVm = new PgServerVm(
                                                server.Attribute("Name").Value,
                                                username,
                                                pw,
                                                server.Attribute("OSUserName")?.Value ?? "",
                                                string.IsNullOrEmpty(server.Attribute("OSHash")?.Value) ? "" : Helper.UnprotectPw(server.Attribute("OSHash").Value, _k1, _k2),
                                                refreshInterval,
                                                _appDataFolder,
                                                new LogManager(UseageWinService.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                                server,
                                                true,
                                                IsNextServerLicensed()
                                            );

                                            pgServerVm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                                            pgServerVm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                                            // As for Azure, logging is on regardless of the file.
                                            pgServerVm.WriteToLog = true;
                                            pgServerVm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                                            pgServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                                            InsertNewServerIntoList(pgServerVm);

                                            pgServerVm.DataRefreshed += HandleMonitoredPgServerVmRefresh;
                                            pgServerVm.RefreshStopped += HandleMonitoredPgServerVmRefreshStopped;
                                            pgServerVm.RefreshStarted += HandleMonitoredPgServerVmRefreshStarted;


                                            if (!pgServerVm.IsStoppedByUser)
                                                Task.Run(async () =>
                                                {
                                                     await pgServerVm.Connect();
                                                });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                                       ex.Message);

                                    }
                                }
                                return;
                            }),

                            Task.Run(() =>
                            {
                                // Only the enum name is accepted for MySQL.
                                foreach (XElement server in ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.MySql.ToString()).OrderBy(server => server.Attribute("Name").Value))
                                {

                                    try
                                    {
                                        bool contains = false;
                                        lock (_serverListlock)
                                        foreach (TreeViewItemVM vm in ServerVmsList)
                                        {
                                            if (vm is MySqlServerVm && ((MySqlServerVm)vm).Name == server.Attribute("Name").Value)
                                            {
                                                contains = true;
                                                break;
                                            }
                                        }

                                        if (!contains)
                                        {
                                            // Same floor of 2 as for SQL Server and Azure.
                                            int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                            if (refreshInterval < 2)
                                                refreshInterval = 2;

                                            string username = server.Attribute("Username").Value;
                                            string pw = server.Attribute("Hash").Value;
                                            if (pw.Length > 0)
                                                pw = Helper.UnprotectPw(pw, _k1, _k2);

                                            // Empty OS attributes are added to the in-memory
                                            // element so the reads below never return null;
                                            // conf.xml on disk only changes when
                                            // SaveServersXmlFile runs.
                                            if (server.Attribute("OSUserName") == null || server.Attribute("OSHash") == null)
                                            {
                                                server.Add(new XAttribute("OSUserName", ""));
                                                server.Add(new XAttribute("OSHash", ""));
                                            }

                                            string osUsername = server.Attribute("OSUserName").Value;
                                            // An empty OSHash stays empty; only non-empty values
                                            // are decoded.
                                            string osPw = server.Attribute("OSHash").Value;
                                            //process secret from conf.xml
                                            if (osPw.Length > 0)
                                                osPw = Helper.UnprotectPw(osPw, _k1, _k2);

                                            MySqlServerVm mySqlServerVm = new MySqlServerVm(
                                                           server.Attribute("Name").Value,//name
                                                           username,//Username
                                                           pw,//Password
                                                           osUsername,//OS Username
                                                           osPw,//OS password
                                                           refreshInterval,//refreash interval
                                                           _appDataFolder,//local AppData folder
                                                           new LogManager(UseageWinService.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),//server managment for this server
                                                           server, //the existing server element is used for property initialisation
                                                           true,
                                                           IsNextServerLicensed()
                                                       );

                                            // Timeout, retry, sampling and stopped settings are
                                            // not parsed in this method for MySQL;
                                            // IsStoppedByUser, tested below, is not set here
                                            // either, so its value comes from the view model
                                            // constructor or this helper.
                                            ConfHelper.SetMySqlServerVmFromXElement(mySqlServerVm, server);

                                            InsertNewServerIntoList(mySqlServerVm);
                                            mySqlServerVm.DataRefreshed += HandleMonitoredMySqlServerVmRefresh;
                                            mySqlServerVm.RefreshStopped += HandleMonitoredMySqlServerVmRefreshStopped;
                                            mySqlServerVm.RefreshStarted += HandleMonitoredMySqlServerVmRefreshStarted;

                                            if (!mySqlServerVm.IsStoppedByUser)
                                                Task.Run(async () =>
                                                {
                                                    await mySqlServerVm.Connect();
                                                });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                                       ex.Message);

                                    }
                                }
                                return;
                            })
                        );


                            // Logged once all four loader tasks end; Connect tasks they started
                            // may still be running.
                            logger.Info(String.Format("loaded {0} servers, in {1} seconds.", ServerVmsList.Count, sw.Elapsed.Seconds));


                        }
                        catch (Exception ex)
                        {
                            // Catches the AggregateException from WaitAll when a whole task fails,
                            // such as a Server element with no Type attribute.
                            logger.Error(ex, "Error reading conf.xml file");
                        }
                    }

                    // Runs even when the read failed or a task threw, because it sits outside both
                    // the if and the try.
                    LoadingInitialServers = false;
                });


            }
            catch (Exception ex)
            {
                // Setup errors are logged rather than thrown, so the object can exist with the
                // trigger or alerts store still null.
                logger.Error(ex, "Error configuring WindowsService");

            }




        }

        /// <summary>
        /// Compares the list size before the new server is inserted: with a cap of 5 and five
        /// servers listed, the sixth is built with false, yet it is still added and, unless
        /// stopped, connected.
        /// </summary>
        private bool IsNextServerLicensed()
        {
            if (ServerVmsList.Count >= _maxConcurrentConnections)
            {
                logger.Warn(String.Format("Max concurrent connections reached: {0} >= {1}. Next server will not be licensed.", ServerVmsList.Count, _maxConcurrentConnections));
                return false;
            }
            else
                return true;
        }


        /// <summary>
        /// Every refresh of the sever vms will call this to sync the current list of sql servers into the index manager (used for alert searching)
        /// </summary>
        private void SyncSqlServersToIndexManager()
        {
            // Four new lists are built on every call and each replaces the index manager's list in
            // full, so a removed server drops out on the next sync.
            List<SqlServer> sqlServers = new List<SqlServer>();
            List<AzureServer> azureServers = new List<AzureServer>();
            List<PgServer> pgServers = new List<PgServer>();
            List<MySqlServer> mySqlServers = new List<MySqlServer>();

            // A null list leaves all four lists empty, which clears the index manager's view.
            if (ServerVmsList != null)
            {
                // The lock covers only the scan; the four Set calls below run after it is
                // released.
                lock (_serverListlock)
                foreach (TreeViewItemVM vm in ServerVmsList)
                {
                    if (vm != null)
                    {
                        // SQL Server is matched by exact runtime type name, so a subclass of
                        // SqlServerVM would be left out, whereas the other types use is and
                        // include subclasses.
                        if (vm.GetType().Name == "SqlServerVM")
                        {
                            SqlServerVM sqlServerVm = (SqlServerVM)vm;
                            sqlServers.Add(sqlServerVm.ServerModel);
                        }
                        if (vm is AzureServerVM)
                        {
                            AzureServerVM azureServerVm = (AzureServerVM)vm;
                            azureServers.Add(azureServerVm.AzureServer);
                        }

                        if (vm is PgServerVm)
                        {
                            PgServerVm pgServerVm = (PgServerVm)vm;
                            pgServers.Add(pgServerVm.ServerModel);
                        }

                        if (vm is MySqlServerVm)
                        {
                            MySqlServerVm mySqlServerVm = (MySqlServerVm)vm;
                            mySqlServers.Add(mySqlServerVm.ServerModel);
                        }
                    }
                }
            }

            // The four setters run in a fixed order; a reader between calls can see new SQL Server
            // data with the older lists for the other types.
            _indexManager.SetSqlServerList(sqlServers);
            _indexManager.SetAzureServerList(azureServers);
            _indexManager.SetPgServerList(pgServers);
            _indexManager.SetMySqlServerList(mySqlServers);
        }

        /// <summary>
        /// Triggers database - stores users triggers
        /// </summary>
        private void OpenTriggerFile()
        {
            // The app-data file is created from the template only when it is missing or empty.
            string templateFilename = priteZaCommon.Helper.GetTemplateFilePath("trig.db");
            // Same target path the constructor has already tried to fill from the base-directory
            // template.
            string dbFilename = _appDataFolder + @"\trig.db";

            // A second attempt from the template path given by GetTemplateFilePath; it does
            // nothing if the first copy already produced a non-empty file.
            CopyFile(templateFilename, dbFilename);
            try
            {
                // If the store cannot be opened, the error goes to the console, the log and the
                // usage exception queue, and the constructor carries on with TriggerDb null.
                TriggerDb = new TriggerDbFileLite(dbFilename);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Error initialising server trigger file {0}, \n\n{1}\n\nshutting down", templateFilename, ex));
                logger.Error(ex);
                UseageWinService.EnqueueException(ex, "");
            }
        }

        /// <summary>
        /// No copy is attempted here; the file depends on the constructor's CopyFile call made
        /// earlier.
        /// </summary>
        private void OpenAlertsFile()
        {
            string dbFilename = _appDataFolder + @"\alerts.db";

            try
            {
                // On failure AlertsDb stays null and the error is reported to the console, the log
                // and the usage exception queue.
                AlertsDb = new AlertsDbFileLite(dbFilename);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Error initialising server alerts file {0}, \n\n{1}\n\nshutting down", dbFilename, ex));
                logger.Error(ex);
                UseageWinService.EnqueueException(ex, "");
            }
        }

        /// <summary>
        /// Relays a SQL Server data refresh to subscribers and then rebuilds the index manager
        /// lists, so alert search sees the refreshed model.
        /// </summary>
        public void HandleMonitoredSqlServerVmRefresh(object sender, EventArgs e)
        {
            try
            {
                // A sender that is not a SqlServerVM throws InvalidCastException, which the catch
                // logs with a subscriber's own exceptions.
                SqlServerVmRefreshed?.Invoke(new SqlServerRegeristeredEventArgs { SqlServerVm = (SqlServerVM)sender });

                SyncSqlServersToIndexManager();
            }
            catch (Exception ex)
            {
                string s = "HandleMonitoredSqlServerRefresh error: " + ex;
                logger.Error(s);
                Console.WriteLine(s);
            }
        }

        /// <summary>
        /// The start and stop relays have no try block, so an exception from a subscriber
        /// propagates back into the view model that raised the event.
        /// </summary>
        public void HandleMonitoredSqlServerVmRefreshStopped(object sender, EventArgs e)
        {
            SqlServerVmRefreshStopped?.Invoke(new SqlServerRegeristeredEventArgs { SqlServerVm = (SqlServerVM)sender });
        }

        public void HandleMonitoredSqlServerVmRefreshStarted(object sender, EventArgs e)
        {
            SqlServerVmRefreshStarted?.Invoke(new SqlServerRegeristeredEventArgs { SqlServerVm = (SqlServerVM)sender });
        }


        /// <summary>
        /// Reattaches handlers to every Azure database on each server refresh, so databases found
        /// by later refreshes are also relayed; the server refresh itself does not sync the index
        /// manager, database refreshes do.
        /// </summary>
        public void HandleMonitoredAzureServerVmRefresh(object sender, EventArgs e)
        {
            try
            {
                var azureServerVm = (AzureServerVM)sender;

                foreach (TreeViewItemVM treeItem in azureServerVm.Children)
                {
                    if (treeItem is AzureDbVM)
                    {
                        var azureDbVm = (AzureDbVM)treeItem;

                        // Removing before adding keeps exactly one subscription per handler: after
                        // three refreshes each database still has one, not three.
                        azureDbVm.DataRefreshed -= HandleMonitoredAzureDbVmRefresh;
                        azureDbVm.RefreshStopped -= HandleMonitoredAzureDbVmRefreshStopped;
                        azureDbVm.RefreshStarted -= HandleMonitoredAzureDbVmRefreshStarted;

                        azureDbVm.DataRefreshed += HandleMonitoredAzureDbVmRefresh;
                        azureDbVm.RefreshStopped += HandleMonitoredAzureDbVmRefreshStopped;
                        azureDbVm.RefreshStarted += HandleMonitoredAzureDbVmRefreshStarted;

                    }
                }

                // Raised after the database handlers are in place, so a subscriber reacting to
                // this event already gets that database's events.
                AzureServerVmRefreshed?.Invoke(new AzureServerRegeristeredEventArgs { AzureServerVm = azureServerVm });

            }
            catch (Exception ex)
            {
                string s = "HandleMonitoredAzureServerRefresh error: " + ex;
                logger.Error(s);
                Console.WriteLine(s);
            }
        }

        public void HandleMonitoredAzureServerVmRefreshStopped(object sender, EventArgs e)
        {
            AzureServerVmRefreshStopped?.Invoke(new AzureServerRegeristeredEventArgs { AzureServerVm = (AzureServerVM)sender });
        }

        public void HandleMonitoredAzureServerVmRefreshStarted(object sender, EventArgs e)
        {
            AzureServerVmRefreshStarted?.Invoke(new AzureServerRegeristeredEventArgs { AzureServerVm = (AzureServerVM)sender });
        }



        /// <summary>
        /// Azure database refreshes are the point where Azure data reaches the index manager.
        /// </summary>
        public void HandleMonitoredAzureDbVmRefresh(object sender, EventArgs e)
        {
            try
            {
                AzureDbVmRefreshed?.Invoke(new AzureDbRegeristeredEventArgs { AzureDbVm = (AzureDbVM)sender });


                SyncSqlServersToIndexManager();
            }
            catch (Exception ex)
            {
                string s = "HandleMonitoredAzureDbRefresh error: " + ex;
                logger.Error(s);
                Console.WriteLine(s);
            }
        }

        public void HandleMonitoredAzureDbVmRefreshStopped(object sender, EventArgs e)
        {
            AzureDbVmRefreshStopped?.Invoke(new AzureDbRegeristeredEventArgs { AzureDbVm = (AzureDbVM)sender });
        }

        public void HandleMonitoredAzureDbVmRefreshStarted(object sender, EventArgs e)
        {
            AzureDbVmRefreshStarted?.Invoke(new AzureDbRegeristeredEventArgs { AzureDbVm = (AzureDbVM)sender });
        }



        /// <summary>
        /// Same pattern as the SQL Server relay: notify subscribers first, then rebuild the index
        /// manager lists.
        /// </summary>
        public void HandleMonitoredPgServerVmRefresh(object sender, EventArgs e)
        {
            try
            {


                PgServerVmRefreshed?.Invoke(new PgServerRegeristeredEventArgs { PgServerVm = (PgServerVm)sender });


                SyncSqlServersToIndexManager();
            }
            catch (Exception ex)
            {
                string s = "HandleMonitoredPgServerRefresh error: " + ex;
                logger.Error(s);
                Console.WriteLine(s);
            }
        }

        public void HandleMonitoredPgServerVmRefreshStopped(object sender, EventArgs e)
        {
            PgServerVmRefreshStopped?.Invoke(new PgServerRegeristeredEventArgs { PgServerVm = (PgServerVm)sender });
        }

        public void HandleMonitoredPgServerVmRefreshStarted(object sender, EventArgs e)
        {
            PgServerVmRefreshStarted?.Invoke(new PgServerRegeristeredEventArgs { PgServerVm = (PgServerVm)sender });
        }

        /// <summary>
        /// Same pattern for MySQL; the catch logs and prints the exception so one failing refresh
        /// does not reach the raising view model.
        /// </summary>
        public void HandleMonitoredMySqlServerVmRefresh(object sender, EventArgs e)
        {
            try
            {
                MySqlServerVmRefreshed?.Invoke(new MySqlServerRegeristeredEventArgs { MySqlServerVm = (MySqlServerVm)sender });

                SyncSqlServersToIndexManager();
            }
            catch (Exception ex)
            {
                string s = "HandleMonitoredPgServerRefresh error: " + ex;
                logger.Error(s);
                Console.WriteLine(s);
            }
        }

        public void HandleMonitoredMySqlServerVmRefreshStopped(object sender, EventArgs e)
        {
            MySqlServerVmRefreshStopped?.Invoke(new MySqlServerRegeristeredEventArgs { MySqlServerVm = (MySqlServerVm)sender });
        }

        public void HandleMonitoredMySqlServerVmRefreshStarted(object sender, EventArgs e)
        {
            MySqlServerVmRefreshStarted?.Invoke(new MySqlServerRegeristeredEventArgs { MySqlServerVm = (MySqlServerVm)sender });
        }


        /// <summary>
        /// Expects the sender itself to be the ExEvent; any other sender throws
        /// InvalidCastException, which is not caught here.
        /// </summary>
        public void HandleExEventRaised (object sender, EventArgs e) {
            ExEventRaised?.Invoke((ExEvent)sender);
        }

        /// <summary>
        /// A call while a pass is running is ignored rather than queued, so a subscriber arriving
        /// mid-pass sees that pass's results only.
        /// </summary>
        public void RefreshAllServers()
        {
            logger.Info("RefreshAllServers() for a new subscriber");
            if (!BgWorkerRefreshAll.IsBusy)
            {
                BgWorkerRefreshAll.RunWorkerAsync();
            }
        }

        /// <summary>
        /// foreach casts every entry to IControllableServerObjectVm, so an entry not implementing
        /// it throws InvalidCastException part way through; the list is walked without the lock.
        /// </summary>
        public void SetServersToNormalSampling()
        {
            BackGroundSamplingMode = false;
            foreach (IControllableServerObjectVm serverVm in ServerVmsList)
            {
                serverVm.IsInBackgroundSleepingMode = false;
            }
        }

        /// <summary>
        /// Same walk as the normal-sampling method, setting every server's flag to true.
        /// </summary>
        public void SetServersToBackgroundSampling()
        {
            BackGroundSamplingMode = true;
            foreach (IControllableServerObjectVm serverVm in ServerVmsList)
            {
                serverVm.IsInBackgroundSleepingMode = true;
            }
        }

        /// <summary>
        /// A name with no matching SQL Server view model is ignored; names are matched exactly and
        /// case-sensitively by GetSqlServerVm.
        /// </summary>
        public void SetServerFullTextRequest (string serverName, bool enable) {
            SqlServerVM sqlServerVm = GetSqlServerVm(serverName);

            if (sqlServerVm == null)
                return;

            sqlServerVm.SetIncludeQueryFullQueryText(enable);
        }

        /// <summary>
        /// Runs on the worker's thread and touches only SQL Server entries, refreshing the server
        /// model before the view model so the view model reads fresh data.
        /// </summary>
        private void BgWorkerRefreshAll_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (var serverVm in ServerVmsList)
            {
                if (serverVm.GetType().Name == "SqlServerVM")
                {
                    var sqlServerVM = (SqlServerVM)serverVm;

                    Console.WriteLine("Kicking/refreshing " + sqlServerVM.Name);

                    sqlServerVM.ServerModel.RefreshData();
                    sqlServerVM.RefreshData();
                }
            }
        }



        /// <summary>
        /// Detaches handlers only from SQL Server view models, then clears the whole list; nothing
        /// is disconnected, and subscribers bound to the list see a reset.
        /// </summary>
        public void ShutdownAllServers()
        {
            try
            {
                foreach (var serverVm in ServerVmsList)
                {
                    if (serverVm.GetType().Name == "SqlServerVM")
                    {
                        try
                        {
                            var sqlServerVM = (SqlServerVM)serverVm;
                            // Each server has its own try, so a failure detaching one does not
                            // stop the loop.
                            sqlServerVM.DataRefreshed -= HandleMonitoredSqlServerVmRefresh;
                            sqlServerVM.RefreshStopped -= HandleMonitoredSqlServerVmRefreshStopped;
                            sqlServerVM.RefreshStarted -= HandleMonitoredSqlServerVmRefreshStarted;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                        }
                    }
                }
                // Clear runs after the loop, so a throw in the enumeration itself skips it and
                // lands in the outer catch.
                ServerVmsList.Clear();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

        }

        /// <summary>
        /// Writes a document with only an XML declaration and an empty Servers root, overwriting
        /// any existing conf.xml, then loads it and grants file access.
        /// </summary>
        private void CreateConfFile()
        {

            try
            {
                logger.Info("Creating conf file...");

                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);

                xmlDoc.AppendChild(xmldecl);

                XmlElement root = xmlDoc.CreateElement("Servers");

                xmlDoc.AppendChild(root);

                xmlDoc.Save(_appDataFolder + @"\conf.xml");

                // Loaded from disk rather than built in memory, so ServersXmlFile matches exactly
                // what was saved.
                ServersXmlFile = XElement.Load(_appDataFolder + @"\conf.xml");

                priteZaCommon.Helper.GrantFileAccess(_appDataFolder + @"\conf.xml");

                logger.Info("Finished creating conf file.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error creating conf file!");

            }

        }

        /// <summary>
        /// Example: target missing, template copied; target present with 0 bytes, template copied
        /// over it; target present with data, left alone. Only IOException is caught, which
        /// includes a missing template, so other exceptions reach the caller.
        /// </summary>
        private void CopyFile(string from, string to)
        {

            try
            {
                FileInfo fiFrom = new FileInfo(from);

                // Existence of the target is checked first so user data in an existing file is
                // never overwritten.
                if (!File.Exists(to)) //if the file is not found, then copy
                {
                    logger.Info("Copying " + from + " to " + to);


                    FileInfo fiTo = new FileInfo(to);

                    // fiTo was created before the copy; setting its Attributes applies the
                    // template's attributes to the file now on disk.
                    fiFrom.CopyTo(to, true);
                    fiTo.Attributes = fiFrom.Attributes;
                }
                else
                {
                    //if the file is found, then copy only if ZERO BYTE sized - this is a bug fix for a crash on a partially installed install!
                    FileInfo fiTo = new FileInfo(to);
                    // Only an empty file counts as unusable; any non-zero size, even a damaged
                    // file, is kept.
                    if (fiTo.Length == 0)
                    {
                        logger.Info("Copying " + from + " to " + to + ", as 0 byte size target found.");

                        fiFrom.CopyTo(to, true);
                        fiTo.Attributes = fiFrom.Attributes;
                    }
                }
            }
            //suppress any file locking errors, e.g. if the file is already opened. 
            catch (IOException ex)
            {
                string s = "Error in copying file \nFrom: " + from + "\nTo: " + to + "\n" + ex.Message;
                logger.Error(s + "\n" + priteZaCommon.Helper.GetFormattedExceptionString(ex));
            }

        }


        /// <summary>
        /// Sequential loader run by Start on its own thread; it replaces ServerVmsList with a new
        /// collection, takes no lock, and does not open the trigger or alerts stores.
        /// </summary>
        private void DoWork()
        {
            try
            {
                ServerVmsList = new ObservableCollection<TreeViewItemVM>();

                var startUpPath = AppDomain.CurrentDomain.BaseDirectory;

                // Copy alerts file from server to appdata folder
                CopyFile(startUpPath + @"\template\alerts.db", _appDataFolder + @"\alerts.db");
                    CopyFile(startUpPath + @"\template\trig.db", _appDataFolder + @"\trig.db");

                logger.Info("Set Alerts File: " + _appDataFolder + @"\alerts.db");

                if (!ReadServersXmlFile())
                {
                    //there is no xml, perhaps the setup failed to create it?
                    //this will happen if reading from the server confing file fails!
                    CreateConfFile();

                    if (!ReadServersXmlFile())
                    {
                        logger.Error(new Exception(), "Corrupt conf file - exiting app");
                        Environment.Exit(0);
                    }

                }

                // Read a third time so ServersXmlFile holds the file as now on disk.
                if (ReadServersXmlFile())
                {
                    var sqlServerNodes = ServersXmlFile.Descendants("Server").Where(
                        server => server.Attribute("Type").Value == InstanceType.SqlServer.ToString() ||
                                  server.Attribute("Type").Value == "sql"
                    ).OrderBy(server => server.Attribute("Name").Value);

                    // Uses the same type match as the constructor: the enum name or the alias sql.
                    logger.Info(String.Format("sql servers found: {0} , CurrentConnections: {1}, _maxConcurrentConnections: {2}.", sqlServerNodes.Count(), CurrentConnections, _maxConcurrentConnections));

                    foreach (XElement server in sqlServerNodes)
                    {
                        // Here the cap skips nodes outright: with a cap of 3 and five SQL Server
                        // nodes, the first three by name load and the other two are never created;
                        // other types have no cap in this method.
                        if (CurrentConnections < _maxConcurrentConnections)
                        {
                            try
                            {
                                bool contains = false;
                                // The scan is unlocked here; like the constructor it matches only
                                // the runtime type name ServerVM.
                                foreach (var vm in ServerVmsList)
                                {
                                    if (vm.GetType().Name == "ServerVM" && ((SqlServerVM)vm).Name == server.Attribute("Name").Value)
                                    {
                                        contains = true;
                                        break;
                                    }
                                }

                                if (!contains)
                                {
                                    // Values below 2 become 2; a missing or non-numeric value
                                    // throws and the node is skipped.
                                    int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                    if (refreshInterval < 2)
                                        refreshInterval = 2;
                                    string username = server.Attribute("Username").Value;
                                    string pw = server.Attribute("Hash").Value;
                                    if (pw.Length > 0)
                                        pw = Helper.UnprotectPw(pw, _k1, _k2);
                                    // Built with the licence flag true, since the cap check above
                                    // has already passed.
                                    SqlServerVM sqlServerVm = new SqlServerVM(
                                        server.Attribute("Name").Value,
                                        server.Attribute("Guid").Value,
                                        username,
                                        pw,
                                        refreshInterval,
                                        _appDataFolder,
                                        new LogManager(UseageWinService.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                        server,
                                        true);
                                    // Same parsing rules as the constructor: required attributes
                                    // throw when missing, optional ones fall back to defaults.
                                    sqlServerVm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                                    sqlServerVm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                                    sqlServerVm.PerfmonInstanceOveride = Helper.TryReadServerAttribute(server, "PerfmonInstanceOveride", "");
                                    sqlServerVm.DetectDeadlockDetails = Helper.TryReadServerAttribute(server, "DetectDeadlockDetails", "true").ToUpper() == "TRUE" ? true : false;
                                    sqlServerVm.AllowClientHeavyServiceQueries = Helper.TryReadServerAttribute(server, "AllowClientHeavyQueries", "true").ToUpper() == "TRUE" ? true : false;
                                    sqlServerVm.WriteToLog = bool.Parse(server.Attribute("WriteToLog").Value);
                                    sqlServerVm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                                    sqlServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                                    // Inserted before handlers are attached and before Connect
                                    // starts, as in the constructor.
                                    InsertNewServerIntoList(sqlServerVm);

                                    sqlServerVm.DataRefreshed += HandleMonitoredSqlServerVmRefresh;
                                    sqlServerVm.RefreshStopped += HandleMonitoredSqlServerVmRefreshStopped;
                                    sqlServerVm.RefreshStarted += HandleMonitoredSqlServerVmRefreshStarted;

                                    // Here extended events are taken from the view model itself
                                    // rather than from its server model.
                                    sqlServerVm.ExEventRaised += ExEvents_ExEventRaised;

                                    // temporarily call connect here when serverVm is created


                                    if (!sqlServerVm.IsStoppedByUser)
                                        Task.Run(() => sqlServerVm.Connect());
                                }
                            }
                            catch (Exception ex)
                            {
                                string s = "Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                ex;
                                logger.Error(s);
                                Console.WriteLine(s);
                            }
                        }
                    }

                    // Logged after the SQL Server pass only; no summary is written for the other
                    // types.
                    logger.Info(String.Format("loaded {0} sql servers, CurrentConnections: {1}, _maxConcurrentConnections: {2}.", ServerVmsList.Count, CurrentConnections, _maxConcurrentConnections));




                    // Azure entries are loaded one by one with no cap check; each is built with
                    // the licence flag false.
                    foreach (XElement server in ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.AzureDatabase.ToString() || server.Attribute("Type").Value == "azure").OrderBy(server => server.Attribute("Name").Value))
                    {


                        try
                        {
                            bool contains = false;
                            foreach (TreeViewItemVM vm in ServerVmsList)
                            {
                                if (vm.GetType().Name == "AzureServerVM" && ((AzureServerVM)vm).Name == server.Attribute("Name").Value)
                                {
                                    contains = true;
                                    break;
                                }
                            }

                            if (!contains)
                            {
                                // Same floor of 2 for the refresh interval.
                                int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                if (refreshInterval < 2)
                                    refreshInterval = 2;

                                string username = server.Attribute("Username").Value;
                                string pw = server.Attribute("Hash").Value;
                                if (pw.Length > 0)
                                    pw = Helper.UnprotectPw(pw, _k1, _k2);

                                AzureServerVM azureServerVm = new AzureServerVM(
                                                server.Attribute("Name").Value,
                                                username,
                                                pw,
                                                refreshInterval,
                                                _appDataFolder,
                                                new LogManager(_appDataFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                                server,
                                                false
                                                );
                                azureServerVm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                                azureServerVm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                                azureServerVm.WriteToLog = true;
                                azureServerVm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                                azureServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                                InsertNewServerIntoList(azureServerVm);

                                azureServerVm.DataRefreshed += HandleMonitoredAzureServerVmRefresh;
                                azureServerVm.RefreshStopped += HandleMonitoredAzureServerVmRefreshStopped;
                                azureServerVm.RefreshStarted += HandleMonitoredAzureServerVmRefreshStarted;

                                if (!azureServerVm.IsStoppedByUser)
                                    // temporarily call connect here when serverVm is created
                                    Task.Run(async () =>
                                    {
                                        // Extended-event forwarding is attached to the databases
                                        // present right after Connect completes.
                                        await azureServerVm.Connect();
                                        Parallel.ForEach(azureServerVm.Children, db =>
                                        {
                                            if (db is AzureDbVM)
                                                ((AzureDbVM)db).ExEventRaised += ExEvents_ExEventRaised;
                                        });
                                    });

                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                    ex.Message);

                        }
                    }

                    //pgs
                    foreach (XElement server in ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.Pg.ToString()).OrderBy(server => server.Attribute("Name").Value))
                    {

                        try
                        {
                            bool contains = false;
                            foreach (TreeViewItemVM vm in ServerVmsList)
                            {
                                if (vm is PgServerVm && ((PgServerVm)vm).Name == server.Attribute("Name").Value)
                                {
                                    contains = true;
                                    break;
                                }
                            }

                            if (!contains)
                            {
                                // In this loader the PostgreSQL interval is raised to 2 like the
                                // others.
                                int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                if (refreshInterval < 2)
                                    refreshInterval = 2;

                                string username = server.Attribute("Username").Value;
                                string pw = server.Attribute("Hash").Value;
                                if (pw.Length > 0)
                                    pw = Helper.UnprotectPw(pw, _k1, _k2);

                                // OS credentials are always empty here, whatever conf.xml holds,
                                // and the licence flag is false.
                                PgServerVm pgServerVm = new PgServerVm(
                                            server.Attribute("Name").Value,
                                            username,
                                            pw,
                                            "",
                                            "",
                                            refreshInterval,
                                            _appDataFolder,
                                            new LogManager(_appDataFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                            server,
                                            true,
                                            false
                                        );
                                pgServerVm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                                pgServerVm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                                pgServerVm.WriteToLog = true;
                                pgServerVm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                                pgServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                                InsertNewServerIntoList(pgServerVm);

                                // Only the data refresh is relayed; start and stop notifications
                                // from these servers are not passed on by this loader.
                                pgServerVm.DataRefreshed += HandleMonitoredPgServerVmRefresh;

                                if (!pgServerVm.IsStoppedByUser)
                                    Task.Run(async () =>
                                    {
                                        await pgServerVm.Connect();
                                    });


                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                    ex.Message);

                        }
                    }


                    //mysql
                    foreach (XElement server in ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.MySql.ToString()).OrderBy(server => server.Attribute("Name").Value))
                    {

                        try
                        {
                            bool contains = false;
                            foreach (TreeViewItemVM vm in ServerVmsList)
                            {
                                if (vm is MySqlServerVm && ((MySqlServerVm)vm).Name == server.Attribute("Name").Value)
                                {
                                    contains = true;
                                    break;
                                }
                            }

                            if (!contains)
                            {
                                // Same floor of 2 for the refresh interval.
                                int refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                                if (refreshInterval < 2)
                                    refreshInterval = 2;

                                string username = server.Attribute("Username").Value;
                                string pw = server.Attribute("Hash").Value;
                                if (pw.Length > 0)
                                    pw = Helper.UnprotectPw(pw, _k1, _k2);


                                // Missing OS attributes are added to the in-memory element so the
                                // reads below never return null.
                                if (server.Attribute("OSUserName") == null || server.Attribute("OSHash") == null)
                                {
                                    server.Add(new XAttribute("OSUserName", ""));
                                    server.Add(new XAttribute("OSHash", ""));
                                }

                                string osUsername = server.Attribute("OSUserName").Value;
                                string osPw = server.Attribute("OSHash").Value;
                                //process secret from conf.xml
                                if (osPw.Length > 0)
                                    osPw = Helper.UnprotectPw(osPw, _k1, _k2);

                                // The licence flag is false and only the data refresh handler is
                                // attached below.
                                MySqlServerVm mySqlServerVm = new MySqlServerVm(
                                        server.Attribute("Name").Value,
                                        username,
                                        pw,
                                        osUsername,
                                        osPw,
                                        refreshInterval,
                                        _appDataFolder,
                                        new LogManager(UseageWinService.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWinService.AITelemetry),
                                        server,
                                        true,
                                        false
                                    );

                                // Settings beyond the constructor arguments are applied by this
                                // helper; IsStoppedByUser is read right after it.
                                ConfHelper.SetMySqlServerVmFromXElement(mySqlServerVm, server);

                                InsertNewServerIntoList(mySqlServerVm);
                                mySqlServerVm.DataRefreshed += HandleMonitoredMySqlServerVmRefresh;

                                if (!mySqlServerVm.IsStoppedByUser)
                                    Task.Run(async () =>
                                    {
                                        await mySqlServerVm.Connect();
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" +
                                    ex.Message);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error configuring WindowsService");

            }

        }
        
        /// <summary>
        /// Passes each extended event straight on through ExEventRaised, with no filtering.
        /// </summary>
        private void ExEvents_ExEventRaised(ExEvent exEvent)
        {
            ExEventRaised?.Invoke(exEvent);
        }

        /// <summary>
        /// A new Thread is a foreground thread by default, so the process stays alive until DoWork
        /// returns; calling Start twice runs two loaders that each replace the list.
        /// </summary>
        public void Start()
        {
            _thread = new Thread(DoWork);

            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }




        /// <summary>
        /// Only SQL Server view models are disconnected and disposed; other server types stay
        /// connected and the list is not cleared.
        /// </summary>
        public void Stop()
        {
            foreach (TreeViewItemVM serverVM in ServerVmsList)
            {
                if (serverVM is SqlServerVM)
                {
                    SqlServerVM sqlServerVM = (SqlServerVM)serverVM;
                    sqlServerVM.Disconnect();
                    sqlServerVM.Dispose();
                }
            }

            logger.Info("Service stopped at " + DateTime.Now.ToString());
        }

        /// <summary>
        /// Inserts in ordinal name order. With names alpha, delta and kappa, inserting charlie
        /// passes alpha, stops at delta and lands at index 1. Ordinal order puts uppercase before
        /// lowercase, so Zeta sorts before alpha; equal names go after the existing ones.
        /// </summary>
        public void InsertNewServerIntoList(TreeViewItemVM vm)
        {
            try
            {
                if (vm == null)
                    return;
                // Server view models get a delegate rather than the element itself, so they see
                // the current document after a later ReadServersXmlFile.
                if (vm is AbstractServerVm serverVm)
                    serverVm.ServersDocument = () => ServersXmlFile;

                lock (_serverListlock)
                {
                    int pos = 0;

                    // Index 0 is the name; an item that is not an IControllableServerObjectVm
                    // yields an empty list, so indexing throws and the server is logged but not
                    // added.
                    string newServerName = GetTreeViewItemVmServerDetails(vm)[0];

                    foreach (TreeViewItemVM item in ServerVmsList)
                    {
                        if (string.CompareOrdinal(GetTreeViewItemVmServerDetails(item)[0], newServerName) > 0)
                            break;
                        pos++;
                    }

                    ServerVmsList.Insert(pos, vm);
                    logger.Info(String.Format("Added {0} to ServerVmsList (ServerVmsList.Count: {1}, _maxConcurrentConnections: {2})", newServerName, ServerVmsList.Count, _maxConcurrentConnections));
                }

                //sync server lists in index manager
                SyncSqlServersToIndexManager();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns the name and then the literal interface name for controllable servers, and an
        /// empty list for anything else.
        /// </summary>
        private List<string> GetTreeViewItemVmServerDetails(TreeViewItemVM treeViewItemVm)
        {
            List<string> details = new List<string>();


            if (treeViewItemVm is IControllableServerObjectVm)
            {
                var controllableServerVm = ((IControllableServerObjectVm)treeViewItemVm);
                details.Add(controllableServerVm.Name);
                details.Add(nameof(IControllableServerObjectVm));
            }





            return details;
        }

        /// <summary>
        /// True only when conf.xml exists and parses; on failure ServersXmlFile keeps its previous
        /// value and the caller decides what to do.
        /// </summary>
        private bool ReadServersXmlFile()
        {
            if (File.Exists(_appDataFolder + @"\conf.xml"))
            {

                try
                {
                    // The using block disposes the stream as soon as the element is built, so the
                    // file is not held open.
                    using (Stream xmlStream = File.OpenRead(_appDataFolder + @"\conf.xml"))
                    {
                        ServersXmlFile = XElement.Load(xmlStream); // <<=== XELement does not lock the file!
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error loading ServersFile: " + _appDataFolder + @"\conf.xml");

                    return false;
                }
            }
            else
            {
                logger.Info("Could not find conf.xml");
                return false;
            }

            //if successful read
            return true;
        }


        /// <summary>
        /// Saves the servers element to conf.xml in the app data folder.
        /// </summary>
        public void SaveServersXmlFile()
        {
            try
            {
                // Overwrites conf.xml with the whole in-memory document, including attributes the
                // loaders added; a null ServersXmlFile throws and is logged here.
                ServersXmlFile.Save(_appDataFolder + @"\conf.xml");
            }
            catch (Exception ex)
            {
                string s = "Failed to save servers.xml file: " + ex;
                logger.Error(s);
                Console.WriteLine(s);
            }
        }

        /// <summary>
        /// Attempts to find server in servers.conf.xml file. If found, will return element, otherwise will add new element and return new element.
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="guid"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="instanceType"></param>
        /// <param name="refreshInterval"></param>
        /// <returns></returns>
        public XElement AddServerToFile(string serverName, string guid, string username, string password, InstanceType instanceType, int refreshInterval, string osUsername = null, string osPassword = null)
        {
            // Returns null for a null or empty name before touching the document.
            if (string.IsNullOrEmpty(serverName))
                return null;

            try
            {


                // The type must equal the enum name exactly, so elements stored under an alias
                // such as sql are not found; names compare case-insensitively through ToUpper.
                var matchedServerElementByType = from server
                                                 in ServersXmlFile.Descendants("Server")
                                                 where server.Attribute("Type").Value == instanceType.ToString() &&
                                                       server.Attribute("Name").Value.ToUpper() == serverName.ToUpper()
                                                 select server;


                //if found simply return xelement
                if (matchedServerElementByType.Any())
                    return matchedServerElementByType.First();


                // New entries get defaults for every attribute the loaders read, so a server added
                // here loads without parse failures; a null guid, username or password makes the
                // XAttribute constructor throw and the method returns null.
                XElement serverElement = new XElement("Server",
                    new XAttribute("Name", serverName),
                    new XAttribute("Type", instanceType.ToString()),
                    new XAttribute("Guid", guid),
                    new XAttribute("Year", ""),
                    new XAttribute("RefreshInterval", refreshInterval.ToString()),
                    new XAttribute("Username", username),
                    new XAttribute("Hash", password),
                    new XAttribute("WriteAlerts", "FALSE"),
                    new XAttribute("EnableAlerts", "true"),
                    new XAttribute("SendEmails", "FALSE"),
                    new XAttribute("QueryTimeoutSeconds", 10),
                    new XAttribute("RetryConnectionMinutes", 1), //I found that 1 minute is good - i was horribily disapointed with 5 - as it allows the full ring buffer to become full - it was generating weird data
                    new XAttribute("IgnoreReoccuringAlertMinutes", 5),
                    new XAttribute("WriteToLog", "TRUE"),
                    new XAttribute("BackgroundSamplingIntervalMinutes", "1"),
                    new XAttribute("StoppedByUser", "false"),
                    new XAttribute("PerfmonInstanceOveride", ""),
                    new XAttribute("DetectDeadlockDetails", "true"),
                    new XAttribute("AllowClientHeavyQueries", "true"),
                    new XAttribute("MaintWindowDailyStartTime", "23:00"),
                    new XAttribute("MaintWindowDailyDurationHours", "0"),
                    new XAttribute("MaintWindowWeeklyDay", "Sunday"),
                    new XAttribute("MaintWindowWeeklyStartTime", "16:00"),
                    new XAttribute("MaintWindowWeeklyDurationHours", "0"),
                    new XAttribute("ServerGroup", ""),
                    new XAttribute("OSUserName", osUsername ?? ""),
                    new XAttribute("OSHash", osPassword ?? "")
                );

                Console.WriteLine("added to file: " + serverName);


                // Saved right away, so the new element is on disk before it is returned.
                ServersXmlFile.Add(serverElement);
                SaveServersXmlFile();


                return serverElement;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Problem around ServersXMLFile.Add.");

            }
            return null;
        }

        /// <summary>
        /// Detaches this class's handlers and removes the server from the list; it takes no lock,
        /// does not resync the index manager, and does not edit conf.xml.
        /// </summary>
        public void RemoveServerVm(object vm)
        {
            //first remove handlers
            if (vm is SqlServerVM)
            {
                var sqlServerVm = (SqlServerVM)vm;
                sqlServerVm.DataRefreshed -= HandleMonitoredSqlServerVmRefresh;
                sqlServerVm.RefreshStopped -= HandleMonitoredSqlServerVmRefreshStopped;
                sqlServerVm.RefreshStarted -= HandleMonitoredSqlServerVmRefreshStarted;

                ServerVmsList.Remove(sqlServerVm);
            }
            if (vm is MySqlServerVm)
            {
                var mySqlServerVm = (MySqlServerVm)vm;
                mySqlServerVm.DataRefreshed -= HandleMonitoredMySqlServerVmRefresh;
                mySqlServerVm.RefreshStopped -= HandleMonitoredMySqlServerVmRefreshStopped;
                mySqlServerVm.RefreshStarted -= HandleMonitoredMySqlServerVmRefreshStarted;

                ServerVmsList.Remove(mySqlServerVm);
            }
            if (vm is PgServerVm)
            {
                var pgServerVm = (PgServerVm)vm;
                pgServerVm.DataRefreshed -= HandleMonitoredPgServerVmRefresh;
                pgServerVm.RefreshStopped -= HandleMonitoredPgServerVmRefreshStopped;
                pgServerVm.RefreshStarted -= HandleMonitoredPgServerVmRefreshStarted;

                ServerVmsList.Remove(pgServerVm);
            }
            if (vm is AzureServerVM)
            {
                var azureServerVm = (AzureServerVM)vm;
                azureServerVm.DataRefreshed -= HandleMonitoredAzureServerVmRefresh;
                azureServerVm.RefreshStopped -= HandleMonitoredAzureServerVmRefreshStopped;
                azureServerVm.RefreshStarted -= HandleMonitoredAzureServerVmRefreshStarted;



                // Each Azure database's handlers are removed too, since
                // HandleMonitoredAzureServerVmRefresh attached them separately.
                foreach (TreeViewItemVM treeItem in azureServerVm.Children)
                {
                    if (treeItem is AzureDbVM)
                    {
                        var azureDbVm = (AzureDbVM)treeItem;

                        azureDbVm.DataRefreshed -= HandleMonitoredAzureDbVmRefresh;
                        azureDbVm.RefreshStopped -= HandleMonitoredAzureDbVmRefreshStopped;
                        azureDbVm.RefreshStarted -= HandleMonitoredAzureDbVmRefreshStarted;

                    }
                }

                ServerVmsList.Remove(azureServerVm);
            }

            // Clears only the local parameter; the caller's reference is unaffected.
            vm = null;

            // A forced generation 2 collection blocks all managed threads while it runs, which is
            // what causes the pause mentioned here.
            GC.Collect(2, GCCollectionMode.Forced); //will clean up files - but makes the ugi laggy :(
        }






        /// <summary>
        /// Packs year, month, day, hour, minute and second into a fourteen-digit number, so later
        /// times compare larger; a time of 09:05:07 supplies the final digits 090507.
        /// </summary>
        public long GetIntTimeStamp(DateTime dt)
        {
            return long.Parse(dt.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>
        /// Walks the whole list and keeps the last exact, case-sensitive name match; returns null
        /// when none is found.
        /// </summary>
        private SqlServerVM GetSqlServerVm(string serverName)
        {
            SqlServerVM sqlServerVm = null;

            foreach (var serverVm in ServerVmsList)
            {
                // Matched by exact runtime type name, as in the other SQL Server scans.
                if (serverVm.GetType().Name == "SqlServerVM")
                {
                    var sqlServerVM = (SqlServerVM)serverVm;

                    if (sqlServerVM.Name == serverName)
                        sqlServerVm = sqlServerVM;
                }
            }
            return sqlServerVm;
        }


        /// <summary>
        /// Only the shutdown step runs here; the event log, the two stores and the worker are not
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            ShutdownAllServers();
        }
    }
}
