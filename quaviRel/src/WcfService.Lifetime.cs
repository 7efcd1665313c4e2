/*
 * Sets up and tears down the one shared service object. The constructor builds the data-folder
 * configuration by copying a template when none exists and filling in default keys. It then uses
 * those values to create the usage tracker and the managers, wires their events to this class's
 * handlers, and starts three timers. Configuration must be complete before the tracker and
 * managers are built, because their settings are read from it at construction. A 20-second timer
 * copies RDS CPU averages into MySQL server models, and index-manager events are pushed to
 * subscriber callbacks. Dispose reports usage, drops subscribers and stops the windows service, in
 * that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using priteZaCommon.QStore;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Sql;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Model.Agent;
using priteZaCommon.Model.AWS;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Pg;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Vm.MySql;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.MySql;
using System.Configuration;
using System.IO;

namespace quaviRel
{
    [ServiceKnownType(typeof(Microsoft.Data.SqlClient.SqlException))]
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple
        )]
    [CallbackBehavior(
        UseSynchronizationContext = false,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public partial class WcfService : IWcfService, IDisposable
    {
        #region Declarations

        int AssemblyMajorVersion = 4;

        /// <summary>
        /// Evaluated once, when the instance is created, so it reports the identity the hosting
        /// process runs under.
        /// </summary>
        public string ServiceLogonAccount = WindowsIdentity.GetCurrent().Name;

        public Useage UseageWcf;
        public bool HasClients;
        public string LicenseMessage;
        public ElbeRiaStatus ElbeRiaStatus;
        public List<string> StartupExecutionInfoList = new List<string>();
        public string AppTitleShort = "PriteZa";
        public string ConfigFileName = "ElbeRia";
        public AWSMetricMonitor AWSMetricMonitor = new AWSMetricMonitor();

      
        /// <summary>
        /// Set while a cloud-metrics tick is running, so a tick that fires during a slow refresh
        /// returns at once instead of overlapping it.
        /// </summary>
        private bool _isRefreshingCloudMetrics = false;
        private static object _SqlRefreshNotifyLock = new object();
        private long _totalRefreshCounter;
        private long _lastGcAtTotalServersRefresh;
        private DateTime _lastGcTime = DateTime.MinValue;
        private int _serverRefreshesBetweenGCs = 10;

        WindowsService _winService;
        
        /// <summary>
        /// Opens the executable's own configuration as a fallback. The constructor replaces it with
        /// the data-folder file, so this value is only kept if construction fails before that
        /// point.
        /// </summary>
        Configuration _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        AppSettingsSection _appSettings;
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private string _appDataFolder;
        private int DefaultRefreshInterval = 5; //seconds
        /// <summary>
        /// Zero means no connection limit here. PutInZeroConnectionMode sets it back to zero before
        /// disconnecting every server.
        /// </summary>
        private int _maxConnections = 0; // unlimited

        private string k1 = "12345678";
        private string k2 = "12345678";

        /// <summary>
        /// Guards the status-response dictionaries below, which are keyed by string and shared by
        /// concurrent service calls.
        /// </summary>
        private static object _currentStatusResponsesLock = new object();
        private Dictionary<string, SqlServerStatusResponse> _currentSqlStatusResponses = new Dictionary<string, SqlServerStatusResponse>();
        private Dictionary<string, AzureServerStatusResponse> _currentAzureServerStatusResponses = new Dictionary<string, AzureServerStatusResponse>();
        private Dictionary<string, AzureDbStatusResponse> _currentAzureDbStatusResponses = new Dictionary<string, AzureDbStatusResponse>();
        private Dictionary<string, PgServerStatusResponse> _currentPgStatusResponses = new Dictionary<string, PgServerStatusResponse>();
        private Dictionary<string, MySqlServerStatusResponse> _currentMySqlStatusResponses = new Dictionary<string, MySqlServerStatusResponse>();

        private IndexManager _indexManager;
        private TriggerManager _TriggerManager;
        private priteZaCommon.LogManager _LogManager;
        private ExEventManager _exEventManager;
        private QueryStoreManager _qsManager;

        private static List<ExEvent> _exEventsQueue = new List<ExEvent>();
        private static DateTime _lastExEventProcessErrorReportDt;

        /// <summary>
        /// Initial count of 1, so at most one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _exEventsThrottleSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Static and shared by every instance. Code that walks it for callbacks takes a lock on
        /// the list itself.
        /// </summary>
        private static readonly List<SecureSubscriber> _subscribers = new List<SecureSubscriber>();

        #endregion

        #region Methods

        /// <summary>
        /// Each step depends on the one before it: the folder is set, then the config file is
        /// prepared and filled with defaults, then the usage tracker is built from it, then the
        /// managers that take the tracker's telemetry, and only then the event wiring and timers.
        /// Any exception stops the remaining steps and is logged and passed to ProcessException,
        /// leaving later fields unset.
        /// </summary>
        public WcfService(int maxConns)
        {
            _maxConnections = maxConns;

            logger.Info("WCF service AppTitle: " + AppTitleShort);

            try
            {
                // CommonApplicationData plus "PriteZa Server", for example "C:\ProgramData\PriteZa
                // Server". It is set on SqlDataAccess before any manager below is created.
                _appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppTitleShort + " Server";

                // Set before any manager below is created.
                priteZaCommon.SqlDataAccess.LocalAppDataFolder = _appDataFolder;
      
                string configPath = _appDataFolder + "\\" + ConfigFileName + ".exe.config";
                //make config file if it doesn't exist
                try
                {
                    // The template is copied only when the file is absent, so edits in an existing
                    // file are kept. A failed copy is only logged. The defaults and the
                    // missing-key repair below then fill in the absent keys.
                    if (!File.Exists(configPath))
                    {
                        logger.Info("Copying " + ConfigFileName + ".exe.config from template");
                        File.Copy(Helper.GetTemplateFilePath(ConfigFileName + ".exe.config"), configPath);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Couldn't copy " + ConfigFileName + ".exe.config");
                }
                
                // Re-opens the data-folder file as a mapped configuration. From here on every
                // setting read, default and save goes to that file rather than to the one beside
                // the executable.
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap {ExeConfigFilename = (_appDataFolder + "\\" + ConfigFileName + ".exe.config")};
                _config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

                try
                {
                    // A missing LogFolder key is added blank first. An
                    // empty value becomes the logs subfolder of the app data folder.
                    if (_config.AppSettings.Settings["LogFolder"] == null)
                    {
                        _config.AppSettings.Settings.Add("LogFolder", "");
                    }
                    if (string.IsNullOrEmpty(_config.AppSettings.Settings["LogFolder"].Value))
                    {
                        // For example, a data folder of C:\ProgramData\PriteZa Server gives
                        // C:\ProgramData\PriteZa Server\logs.
                        _config.AppSettings.Settings["LogFolder"].Value = _appDataFolder + "\\logs";
                    }

                    //AI key
                    if (_config.AppSettings.Settings["InstallationId"] != null)
                    {
                        // A key that is present but blank, or one that is absent, gets a new GUID.
                        // Once saved, the same id is reused on every later start.
                        if (string.IsNullOrEmpty(_config.AppSettings.Settings["InstallationId"].Value))
                        {
                            _config.AppSettings.Settings["InstallationId"].Value = Guid.NewGuid().ToString();
                        }
                    }
                    else
                    {
                        _config.AppSettings.Settings.Add("InstallationId", Guid.NewGuid().ToString());
                    }

                    // The defaults in this chain are added only when a key is absent, so values
                    // already in the file are never overwritten. An exception anywhere in the
                    // chain skips the remaining defaults and the save, and is only logged.
                    if (_config.AppSettings.Settings["AiTelemetryKey"] == null)
                    {
                        _config.AppSettings.Settings.Add("AiTelemetryKey", "<app-insights-instrumentation-key>");
                    }

                    if (_config.AppSettings.Settings["AiTelemetryEnabled"] == null)
                    {
                        _config.AppSettings.Settings.Add("AiTelemetryEnabled", "True");
                    }

                    if (_config.AppSettings.Settings["JiraServerUrl"] == null)
                    {
                        _config.AppSettings.Settings.Add("JiraServerUrl", "");
                    }
                    if (_config.AppSettings.Settings["JiraProject"] == null)
                    {
                        _config.AppSettings.Settings.Add("JiraProject", "");
                    }
                    if (_config.AppSettings.Settings["JiraUser"] == null)
                    {
                        _config.AppSettings.Settings.Add("JiraUser", "");
                    }
                    if (_config.AppSettings.Settings["JiraKey"] == null)
                    {
                        _config.AppSettings.Settings.Add("JiraKey", "");
                    }
                    if (_config.AppSettings.Settings["JiraIssueType"] == null)
                    {
                        _config.AppSettings.Settings.Add("JiraIssueType", "[System] Problem");
                        
                    }

                    if (_config.AppSettings.Settings["JiraAutoComplete"] == null)
                    {
                        _config.AppSettings.Settings.Add("JiraAutoComplete", "True");
                    }

                    if (_config.AppSettings.Settings["TeamsMajorAlertWebHookUrl"] == null)
                    {
                        _config.AppSettings.Settings.Add("TeamsMajorAlertWebHookUrl", "");
                    }

                    if (_config.AppSettings.Settings["TeamsMinorAlertWebHookUrl"] == null)
                    {
                        _config.AppSettings.Settings.Add("TeamsMinorAlertWebHookUrl", "");
                    }

                    if (_config.AppSettings.Settings["DefaultExEventSlowThresholdMs"] == null)
                    {
                        _config.AppSettings.Settings.Add("DefaultExEventSlowThresholdMs", "5000");
                    }

                    if (_config.AppSettings.Settings["RequireExplicitGroupMembership"] == null)
                    {
                        _config.AppSettings.Settings.Add("RequireExplicitGroupMembership", "False");
                    }

                    if (_config.AppSettings.Settings["GroupAlertsEmail"] == null)
                    {
                        _config.AppSettings.Settings.Add("GroupAlertsEmail", "True");
                    }

                    if (_config.AppSettings.Settings["AwsKey"] == null)
                    {
                        _config.AppSettings.Settings.Add("AwsKey", "");
                    }

                    if (_config.AppSettings.Settings["AwsSecretHash"] == null)
                    {
                        _config.AppSettings.Settings.Add("AwsSecretHash", "");
                    }

                    if (_config.AppSettings.Settings["AwsRegion"] == null)
                    {
                        _config.AppSettings.Settings.Add("AwsRegion", "");
                    }

                    //fix missing keys
                    try
                    {
                        // The file beside the executable supplies the list of expected keys. Any
                        // of them absent from the data-folder file is added with an empty value.
                        // For example, an older data-folder file without UsageReportUrl gains it
                        // blank, which keeps the indexer reads below from returning null.
                        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        var appSettingKeys = config.AppSettings.Settings.AllKeys;
                        foreach (var key in appSettingKeys)
                        {
                            if (_config.AppSettings.Settings[key] == null)
                            {
                                logger.Error("Adding missing config setting: " + key);
                                _config.AppSettings.Settings.Add(key, "");
                            }
                        }

                        // Saving happens only if every default above was applied without an
                        // exception. An IOException here is logged, and the in-memory values are
                        // still used for this run. Full, because Mono writes an empty file
                        // when saving Modified with nothing modified.
                        _config.Save(ConfigurationSaveMode.Full);

                    }
                    catch (IOException ex)
                    {
                        logger.Error(ex);
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }

                logger.Info("Log Folder: " + _config.AppSettings.Settings["LogFolder"].Value);
                logger.Info("InstallationId: " + _config.AppSettings.Settings["InstallationId"].Value);
                // These reads assume the keys exist. If a key is in neither file, Settings[...]
                // returns null and the .Value access throws, which the outer catch handles.
                priteZaCommon.Helpers.CloudAccessHelper.AzureAuthorityHost = _config.AppSettings.Settings["AzureAuthorityHost"].Value;
                priteZaCommon.Helpers.CloudAccessHelper.AzureManagementScope = _config.AppSettings.Settings["AzureManagementScope"].Value;

                logger.Info("Service Logon Account: " + ServiceLogonAccount);
                Console.WriteLine("Service Logon Account: " + ServiceLogonAccount);
                Console.WriteLine("Log folder: " + _config.AppSettings.Settings["LogFolder"].Value);

                // bool.Parse accepts only True or False, ignoring case. An int.Parse on an empty
                // size or threshold value throws FormatException, which ends construction in the
                // outer catch.
                UseageWcf = new Useage(_config.AppSettings.Settings["AiTelemetryKey"].Value, bool.Parse(_config.AppSettings.Settings["AiTelemetryEnabled"].Value))
                {
                    AppDataFolder = _appDataFolder,
                    LogFolder = _config.AppSettings.Settings["LogFolder"].Value,
                    TemplateFilePath = Helper.GetTemplateFilePath("logtemplate.db"),
                    IndividualLogMaxSizeMb = int.Parse(_config.AppSettings.Settings["IndividualLogMaxSizeMb"].Value),
                    TotalLogsMaxSizeMb = int.Parse(_config.AppSettings.Settings["TotalLogsMaxSizeMb"].Value),
                    LogExePlanThresholdSeconds = int.Parse(_config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value),
                    UsageReportUrl = _config.AppSettings.Settings["UsageReportUrl"].Value,
                };

                Useage.InstallationId = _config.AppSettings.Settings["InstallationId"].Value;
   
                // Set before IndexManager and WindowsService are created, because both work with
                // the same telemetry object.
                SqlDataAccess.AITelemetry = UseageWcf.AITelemetry;

                _indexManager = new IndexManager(_appDataFolder + "\\Index Jobs\\",UseageWcf.AITelemetry);

                // k1 and k2 are passed through unchanged to the windows service.
                _winService = new WindowsService(UseageWcf, k1, k2, maxConns, _indexManager);

                priteZaCommon.TriggerManager.Instantiate(_appDataFolder);
                _TriggerManager = TriggerManager.Instance;
                // Subscribed right after TriggerManager.Instance is created, so group changes
                // raised later in construction are not missed.
                _TriggerManager.ServerGroupsChanged += TriggerManager_ServerGroupsChanged;

                _LogManager = new priteZaCommon.LogManager(UseageWcf.LogFolder, UseageWcf.TemplateFilePath, UseageWcf.TotalLogsMaxSizeMb, UseageWcf.IndividualLogMaxSizeMb, UseageWcf.LogExePlanThresholdSeconds,UseageWcf.AITelemetry);

                _exEventManager = new ExEventManager();
                _qsManager = new QueryStoreManager();

                //give useage its new service

                UseageWcf.Service = _winService;
                // AlertSender.Sent is static. Dispose removes this handler; without that the
                // static event would keep this instance alive and keep counting.
                AlertSender.Sent += CountAlertSent;

                // The refreshed, started and stopped events of each server kind all go to this
                // class's handlers, so status updates reach subscribers.
                _winService.SqlServerVmRefreshed += SqlServerRefreshed;
                _winService.SqlServerVmRefreshStopped += SqlServerStopped;
                _winService.SqlServerVmRefreshStarted += SqlServerStarted;
                _winService.AzureServerVmRefreshed += AzureServerRefreshed;
                _winService.AzureServerVmRefreshStopped += AzureServerStopped;
                _winService.AzureServerVmRefreshStarted += AzureServerStarted;
                _winService.AzureDbVmRefreshed += AzureDbRefreshed;
                _winService.AzureDbVmRefreshStopped += AzureDbStopped;
                _winService.AzureDbVmRefreshStarted += AzureDbStarted;
                _winService.PgServerVmRefreshed += PgServerRefreshed;
                _winService.PgServerVmRefreshStopped += PgServerStopped;
                _winService.PgServerVmRefreshStarted += PgServerStarted;
                _winService.MySqlServerVmRefreshed += MySqlServerRefreshed;
                _winService.MySqlServerVmRefreshStopped += MySqlServerStopped;
                _winService.MySqlServerVmRefreshStarted += MySqlServerStarted;
                _winService.ExEventRaised += ExEvents_ExEventRaised;

                _indexManager.OnGotDbSchema += IndexManager_OnGotDbSchema;
                _indexManager.OnJobStatusChange += _indexManager_OnJobStatusChange;

                // The timers are started last, so their handlers see every manager and event
                // already in place. Extended events are processed every second, subscriber
                // responses go out every 5 seconds, and cloud metrics are refreshed every 20
                // seconds.
                System.Timers.Timer exEventTimer = new System.Timers.Timer();
                exEventTimer.Elapsed += new ElapsedEventHandler(this.ExEventProcessTimedEvent);
                exEventTimer.Interval = 1000; //milliseconds
                exEventTimer.Enabled = true;

                //respond to subscribers event
                System.Timers.Timer SendTimer = new System.Timers.Timer();
                SendTimer.Elapsed += new ElapsedEventHandler(this.SendResponsesToSubscribers);
                SendTimer.Interval = 5000; //milliseconds
                SendTimer.Enabled = true;

                // create a timer that will refresh the cloud metrics
                System.Timers.Timer refreshCloudMetricsTimer = new System.Timers.Timer(20 * 1000);
                refreshCloudMetricsTimer.Elapsed += CloudMetricsTimerElapsed;
                refreshCloudMetricsTimer.Start();
            }
            catch (Exception ex)
            {
                string m = "Error in WcfService init \n" +
                                              ex;
                logger.Error(ex);
                Console.WriteLine(m);
                this.ProcessException(ex, null);

            }
        }

        /// <summary>
        /// The check and set of the flag are separate steps, so two timer threads can still both
        /// pass them. The finally block always clears the flag, even after an exception, so the
        /// next tick can run.
        /// </summary>
        private void CloudMetricsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_isRefreshingCloudMetrics)
            {
                return;
            }
            _isRefreshingCloudMetrics = true;

            // Credentials are read from the in-memory configuration on each tick. The service URL
            // key may be absent, which gives null through the ?. operator.
            try
            {
                // refresh the credentials
                AWSMetricMonitor.LoadCredentials(
                    _config.AppSettings.Settings["AWSKey"].Value,
                    _config.AppSettings.Settings["AWSSecretHash"].Value,
                    _config.AppSettings.Settings["AWSRegion"].Value
                    );
                AWSMetricMonitor.ServiceUrl = _config.AppSettings.Settings["AWSServiceUrl"]?.Value;

                // find any RDS instances and add them to the metric monitor
                foreach (TreeViewItemVM serverVM in _winService.ServerVmsList)
                {
                    // Only MySQL servers marked as RDS are registered with the monitor.
                    // AddDbInstance is called for them on every tick.
                    if (serverVM is MySqlServerVm)
                    {
                        // check if this data center is in the AWS cloud
                        MySqlServerVm asMySqlServer = (MySqlServerVm)serverVM;

                        if (asMySqlServer.ServerModel.Properties.IsRds)
                        {
                            // get the instance name
                            string instanceName = asMySqlServer.ServerModel.Name.Substring(0, asMySqlServer.ServerModel.Name.IndexOf('.'));
                            AWSMetricMonitor.AddDbInstance(instanceName);
                        }
                    }
                }

                // only do a refresh if the monitor says its needed
                if (AWSMetricMonitor.NeedsRefreshing())
                {
                    // The refresh is waited for, so the loop below copies the averages it read.
                    Task.Run(() =>
                    {
                        // Wait blocks this timer thread until the refresh ends. An exception from
                        // the refresh arrives wrapped in an AggregateException and is logged by
                        // the catch below.
                        return AWSMetricMonitor.Refresh();
                    }).Wait();

                    // AWS metrics have 5 minute granularity and we check every 20 seconds
                    // after getting average, update the stats in the main loop
                    foreach (TreeViewItemVM serverVM in _winService.ServerVmsList)
                    {
                        if (serverVM is MySqlServerVm)
                        {
                            // check if this data center is in the AWS cloud
                            MySqlServerVm asMySqlServer = (MySqlServerVm)serverVM;

                            if (asMySqlServer.ServerModel.Properties.IsRds)
                            {
                                // get the instance name
                                string instanceName = asMySqlServer.ServerModel.Name.Substring(0, asMySqlServer.ServerModel.Name.IndexOf('.'));

                                // initialize our metrics
                                AWSRDSMetric CPUUtilizationMetrics = AWSMetricMonitor.DbInstanceList[instanceName].Metrics.FirstOrDefault(x => x.Label == "CPUUtilization");
                                if (CPUUtilizationMetrics != null)
                                {
                                    asMySqlServer.ServerModel.HostOsMetrics.CpuPc = CPUUtilizationMetrics.Average;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error in CloudMetricsTimerElapsed");
            }
            finally
            {
                _isRefreshingCloudMetrics = false;
            }
        }


        /// <summary>
        /// The loop runs inside the lock so the list cannot change mid-walk. Because the try
        /// surrounds the whole loop, one subscriber's failed callback also skips the subscribers
        /// after it.
        /// </summary>
        private void IndexManager_OnGotDbSchema(object sender, GotDbSchemaArgs e)
        {
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                    {
                        sub.ServerRefreshCallBack.OnGotDbSchema(e.Indexes);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "IndexManager_OnGotDbSchema");
            }
        }

        private void _indexManager_OnJobStatusChange(object sender, IndexJobArgs e)
        {
            IndexJobStatusChanged(e);
        }

        /// <summary>
        /// Runs on a new thread so the index manager's event returns at once. Each subscriber is
        /// called in parallel, and only if its channel is open. A failing callback goes to
        /// ProcessException without stopping the others.
        /// </summary>
        private void IndexJobStatusChanged(IndexJobArgs e)
        {
            try
            {
                Thread thread = new Thread(delegate ()
                {
                    //need thread for db
                    Parallel.ForEach(_subscribers, subscriber =>
                    {
                        try
                        {
                            if ((subscriber.ServerRefreshCallBack as ICommunicationObject).State == CommunicationState.Opened)
                            {
                                subscriber.ServerRefreshCallBack.OnIndexJobStatusChange(e.Job);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProcessException(ex);
                        }
                    });
                });
                thread.Start();  //no await for speed
            }
            catch (Exception exception)
            {
                logger.Error(exception);
            }
        }

        /// <summary>
        /// Builds fresh lists of licensed servers and replaces the index manager's lists with them,
        /// so unlicensed or removed servers drop out. SQL servers are matched by exact runtime type
        /// name, so a subclass of SqlServerVM is not included. Azure servers are matched with is,
        /// which includes subclasses. Without the windows service, both lists are set empty.
        /// </summary>
        private void SyncSqlServersToIndexManager()
        {
            //all instances that are licensed will be sync'd
            List<SqlServer> sqlServers = new List<SqlServer>();
            List<AzureServer> azureServers = new List<AzureServer>();

            if (_winService != null && _winService.ServerVmsList != null)
            {
                //copy sql servers the index manager's own list for direct db contact
                foreach (TreeViewItemVM tvivm in _winService.ServerVmsList)
                {
                    if (tvivm.GetType().Name == "SqlServerVM")
                    {
                        SqlServerVM sqlServer = (SqlServerVM)tvivm;
                        if (!sqlServer.IsLicensed)
                        {
                            continue;
                        }
                        sqlServers.Add(sqlServer.ServerModel);
                    }
                    if (tvivm is AzureServerVM)
                    {
                        AzureServerVM azureServer = (AzureServerVM)tvivm;
                        if (azureServer.IsLicensed)
                        {
                            azureServers.Add(azureServer.AzureServer);
                        }
                    }
                }
            }
            _indexManager.SetSqlServerList(sqlServers);
            _indexManager.SetAzureServerList(azureServers);
        }


        /// <summary>
        /// Disconnects every controllable server by name and instance type. An exception part-way
        /// through leaves the remaining servers connected, and it is logged and passed to
        /// ProcessException.
        /// </summary>
        public void PutInZeroConnectionMode()
        {
            logger.Info("PutInZeroConnectionMode");
            _maxConnections = 0;

            try
            {
                List<IControllableServerObjectVm> localSqlVms = new List<IControllableServerObjectVm>();
                if (_winService != null && _winService.ServerVmsList != null)
                {
                    //copy sql vms to local dic to avoid almost-daily exception thrown by following foreach
                    foreach (TreeViewItemVM tvivm in _winService.ServerVmsList)
                    {
                        if (tvivm is IControllableServerObjectVm)
                        {
                            IControllableServerObjectVm tvicontrol = (IControllableServerObjectVm)tvivm;
                            localSqlVms.Add(tvicontrol);
                        }
                    }
                }
                foreach (IControllableServerObjectVm tvicontrol in localSqlVms)
                {

                    RequestDisconnectServer(tvicontrol.Name, tvicontrol.InstanceType);
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }


        }


        [OperationBehavior()]
        public void TestWcfConnection()
        {
            // used for ping
        }

        /// <summary>
        /// Telemetry and the usage upload happen first, while the service still exists. The windows
        /// service is stopped before it is disposed, then nulled.
        /// </summary>
        public void Dispose()
        {
            UseageWcf.AITelemetry.TrackEvent("Disposing WCF Service", null, null);

            UseageWcf.UploadUsage();

            RemoveAllSubscribers();
            AlertSender.Sent -= CountAlertSent;

            _indexManager.Dispose();
            _winService.Stop();
            _winService.Dispose();
            _winService = null;
        }
       

        /// <summary>
        /// Counts each alert e-mail, Slack message and PagerDuty event sent, for the usage report.
        /// </summary>
        private void CountAlertSent(string method)
        {
            if (method == "Slack")
                Interlocked.Increment(ref UseageWcf.SlacksSent);
            else if (method == "PagerDuty")
                Interlocked.Increment(ref UseageWcf.PagerDutiesSent);
            else
                Interlocked.Increment(ref UseageWcf.AlertsEmailsSent);
        }

        /// <summary>
        /// Forwards to the windows service. A failure is logged and passed to ProcessException with
        /// a message, and is not thrown back to the caller.
        /// </summary>
        public void RefreshAllServers()
        {
            try
            {
                _winService.RefreshAllServers();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                this.ProcessException(ex, "error refreshing all servers");
            }
        }
        #endregion
    }
}
