/*
 * Runs the elbeRia server process. The constructor prepares a shared data folder with its config
 * file, checks write access there and registers an event log source. Start reads proxy settings,
 * then Threading loads and validates the CryptoLicensing license from server.lic and returns the
 * number of SQL connections allowed, retrying once after a failed service ping. Start passes that
 * count into a quaviRel.WcfService, hosts it in a WCF ServiceHost, and at the end hands the
 * service an ElbeRiaStatus and a list of startup messages. Evaluation licenses also get a timer
 * that puts the service into zero-connection mode once demo time runs out.
 */
using LogicNP.CryptoLicensing;
using priteZaCommon;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading;

namespace zalreTix
{
	/// <summary>
	/// One instance carries the license result, the WCF service and host, and the status DTO
	/// between the constructor, Start, the demo timer callback and Stop; Program creates it once
	/// and Topshelf calls Start and Stop on it.
	/// </summary>
	internal class Host
	{
		/// <summary>
		/// Startup messages appended by Threading and Start; the WCF service is given this list at
		/// the end of Start, and HandleGlobalFailure keeps appending to it after that.
		/// </summary>
		List<string> _serverExecutionInfoList = new List<string>();
        /// <summary>
        /// Web proxy address for license service requests, read from the WebProxyUrl setting in
        /// Start; an empty value means Threading attaches no proxy handler.
        /// </summary>
        private string _validationServiceProxy = "";
        private string _validationServiceProxyUserName = "";
        private string _validationServiceProxyPassword = "";
		/// <summary>
		/// _licenseMessage is set only when an evaluation license has expired and is passed to the
		/// WCF service; _invalidLicenseErrorMessage holds the joined status exception text of a
		/// non-valid, non-evaluation license and replaces the OK status message in Start.
		/// </summary>
		private string _licenseMessage, _invalidLicenseErrorMessage;
		private quaviRel.WcfService _wcfService;
		private ServiceHost _service;
        /// <summary>
        /// Assigned by Threading; Start reads it after Threading returns, so it is null there if
        /// Threading failed before creating the license.
        /// </summary>
        public CryptoLicense License;
        private string _appDataFolder = "";
        /// <summary>
        /// Set when a ping of the license service fails after ActivationFailed; cleared at the
        /// start of each Threading call, so Start's single retry check sees only the latest
        /// attempt.
        /// </summary>
        private bool _licensePingProblem = false;
        public bool ValidLicense = false;

        /// <summary>
        /// Mapped config from the data folder; stays null if the constructor failed to open it, and
        /// Start then throws at its first setting read and records a StartupError.
        /// </summary>
        private Configuration configuration;
        /// <summary>
        /// Kept in a field so the timer stays referenced while it waits; a System.Threading.Timer
        /// with no live reference can be collected and stop firing.
        /// </summary>
        private System.Threading.Timer _demoTimer;
        /// <summary>
        /// Null when the event source could not be created or opened; HandleGlobalFailure then
        /// skips the event log write.
        /// </summary>
        private System.Diagnostics.EventLog eventLog;
        private string _licensee;
        /// <summary>
        /// Status snapshot filled by Start and updated by HandleGlobalFailure; the WCF service
        /// receives it at the end of Start.
        /// </summary>
        private priteZaCommon.DTO.ElbeRiaStatus _elbeRiaStatus = new priteZaCommon.DTO.ElbeRiaStatus();

        private LicenseStatus _licenseStatus;
        /// <summary>
        /// License code as loaded from server.lic, captured before Status is read so Threading can
        /// restore it if the code changes during validation.
        /// </summary>
        private string _originalLicenseCode;
        /// <summary>
        /// Both are set true only by Threading for evaluation licenses, the second only once the
        /// evaluation has expired; Start copies them into the service usage data and the status.
        /// </summary>
        private bool _demo = false;
        private bool _demoExpired = false;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Prepares what Start depends on: logs version and OS, makes sure elbeRia.exe.config
        /// exists in the shared data folder, opens it as the configuration, checks write access and
        /// registers the event source. Each step catches its own failures and only logs them, so
        /// construction goes on and problems surface later, for example as a null configuration in
        /// Start.
        /// </summary>
        internal Host()
        {
            try
            {
                Version version = Assembly.GetEntryAssembly().GetName().Version;
                // An all-zero version means the assembly version attributes are absent; this is
                // only logged and startup continues.
                if (version.ToString() == "0.0.0.0")
                {
                    logger.Error("Version is missing from assembly, please check AssemblyInfo content has not been removed by a stopped build process!");
                }
                logger.Info("Host version: " + version?.ToString());

                // Turns off Application Insights internal debug trace output; Program.Main does
                // the same.
                TelemetryDebugWriter.IsTracingDisabled = true;
                var os = "32";
                if (Environment.Is64BitOperatingSystem) {
                    os = "64";
                }
                logger.Info($"OS: {Environment.OSVersion}, {os}bit");
                logger.Info("NLog config: " + NLog.LogManager.Configuration?.ToString());
                string configFileName = "elbeRia.exe.config";
                // With CommonApplicationData at C:\ProgramData, the folder is
                // C:\ProgramData\priteZa Server and the config path C:\ProgramData\priteZa
                // Server\elbeRia.exe.config; Threading keeps server.lic in the same folder.
                _appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\priteZa Server";
                string configPath = _appDataFolder + "\\" + configFileName;
                try
                {
                    // A template copy is made only when no config exists, so an edited config is
                    // left as is; if the template is missing or the copy throws (for example
                    // because the folder does not exist), this is only logged and the mapped
                    // config below is opened anyway.
                    if (!File.Exists(configPath))
                    {
                        logger.Info("Copying " + configFileName + " from template");
                        string templateConfigPath = priteZaCommon.Helper.GetTemplateFilePath(configFileName);
                        if (File.Exists(templateConfigPath))
                        {
                            logger.Info(templateConfigPath + " exists so copying");
                            File.Copy(templateConfigPath, configPath);
                        }
                        else
                        {
                            logger.Info(templateConfigPath + " doesnt exist :-(");
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Couldn't copy " + configFileName);
                }
                // Settings come from this mapped file rather than from the config beside the
                // executable; Start reads WebProxyUrl, WebProxyUserName and WebProxyPassword from
                // it.
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = _appDataFolder + "\\" + configFileName
                };
                configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                OutputInfo("Config file at setting time: " + configuration.FilePath);
            }
            catch (Exception e)
            {
                logger.Error(e, "Couldn't copy config file");
            }

            //try writing to file so we get an error sooner rather than in threading
            string permissionsTestFile = _appDataFolder + "\\permissions.txt";
            try
            {
                File.WriteAllText(permissionsTestFile, "File created by logon: " + Environment.UserName);
                File.Delete(permissionsTestFile);
                OutputInfo("File permission OK for logon " + Environment.UserName + " in folder: " + _appDataFolder);
            }
            catch (UnauthorizedAccessException)
            {
                string err = "Unauthorized Access exception writing to "+ permissionsTestFile +" by logon "+ Environment.UserName;
                logger.Error(err);
                OutputInfo(err);
            }
            catch(SecurityException)
            {
                string err = "Security exception writing to "+ permissionsTestFile + " by logon "+ Environment.UserName;
                logger.Error(err);
                OutputInfo(err);
            }
            catch (Exception)
            {
                string err = "Permissions error writing to " + permissionsTestFile + " by logon " + Environment.UserName;
                logger.Error(err);
                OutputInfo(err);
            }
            try
            {
                // Creating an event source needs administrative rights; when it fails, eventLog
                // stays null and only the demo expiry message loses its event log entry.
                if (!EventLog.SourceExists("priteZa"))
                {
                    EventLog.CreateEventSource("priteZa", "Application");
                }
                eventLog = new EventLog("Application", ".", "priteZa");
            }
            catch (Exception e)
            {
                logger.Error(e, "Couldn't create event log source");
            }
        }
        /// <summary>
        /// Timer callback set up by Start for evaluation licenses. It first runs once the remaining
        /// demo minutes have passed and then every hour, each time recording the expiry message in
        /// the log, console, startup list and status, writing event 500 to the Application log and
        /// switching the WCF service to zero connections.
        /// </summary>
        private void HandleGlobalFailure(Object stateInfo)
        {
            string msg = "Demo runtime exceeded, 0 sql server connections available, please contact sales for a license or demo extention";

            Console.WriteLine(msg);
            logger.Info(msg);
            _serverExecutionInfoList.Add(msg);
            _elbeRiaStatus.LicenseStatusMessage = msg;
            // Event can be viewed in the Application section in Event viewer
            try
            {
                if (eventLog != null)
                {
                    eventLog.WriteEntry(msg, EventLogEntryType.Information, 500);
                }
                // With _wcfService already cleared by Stop, this call throws and the catch below
                // only logs it.
                _wcfService.PutInZeroConnectionMode();
            }
            catch(Exception e)
            {
                logger.Error(e, "HandleGlobalFailure");
            }
        }
        /// <summary>
        /// Validates the license, builds and hosts the WCF service and fills the status DTO. Order
        /// matters: proxy settings are read first because Threading logs them and its web request
        /// handler applies them, the count from Threading sizes the new WcfService, and the status
        /// and message list go to the service only at the end. Exceptions in the main body are
        /// caught, logged and stored as StartupError.
        /// </summary>
        public void Start(ServiceHost existingHost = null)
		{
			try
			{
                string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
                _serverExecutionInfoList.Add("Server Version: " + version);
                _elbeRiaStatus.ServerVersion = version;
                // Each of these three keys must exist in the config file; a missing one makes the
                // indexer return null, and the .Value access throws into the catch below.
                _validationServiceProxy = configuration.AppSettings.Settings["WebProxyUrl"].Value;
                _validationServiceProxyUserName = configuration.AppSettings.Settings["WebProxyUserName"].Value;
                _validationServiceProxyPassword = configuration.AppSettings.Settings["WebProxyPassword"].Value;
                // Returns the allowed SQL connection count, 0 when the license is unusable.
                int maxConnections = Threading();
                // Only ActivationFailed followed by a failed service ping sets
                // _licensePingProblem; the single retry waits 5 seconds and its count replaces the
                // first one.
                if (_licensePingProblem)
                {
                    //add 5 second wait and retry ping once
                    int seconds = 5;
                    Thread.Sleep(seconds*1000);
                    OutputInfo(string.Format("License ping problem, retrying once after {0} seconds",seconds));
                    maxConnections = Threading();
                    if (_licensePingProblem)
                    {
                        OutputInfo("License ping problem even after retry, please check your internet connection and proxy settings");
                        _serverExecutionInfoList.Add("License ping problem, please check your internet connection and proxy settings");
                        _elbeRiaStatus.LicenseStatusMessage = "License ping problem, please check your internet connection and proxy settings";
                    }
                }
                // If Threading failed before creating the license, License is null here and the
                // resulting exception ends Start in the catch below.
                if (License.IsEvaluationLicense())
                {
                    var demoTimerCallback = new TimerCallback(HandleGlobalFailure);
                    // Evaluation runtime is capped at 60 * 24 * 14 = 20160 minutes (14 days); with
                    // 1440 cumulative minutes used, 18720 remain. The value turns negative once
                    // more than 20160 minutes have been used.
                    int runtimeMinutes = 60 * 24 * 14 - License.CurrentCumulativeRuntime;
                    // For an expired evaluation the status shows the current time as the expiry
                    // rather than a past one.
                    if (!_demoExpired)
                    {
                        OutputInfo($"Demo will expire in {runtimeMinutes} minutes, and no sql connections will be available. Please enter a license to continue.");
                        _serverExecutionInfoList.Add(runtimeMinutes.ToString() + " demo minutes remaining...");
                        _elbeRiaStatus.DemoExpiryDt = DateTime.Now.AddMinutes(runtimeMinutes);
                    }
                    else
                    {
                        _elbeRiaStatus.DemoExpiryDt = DateTime.Now;
                    }

                    // Negative minutes are clamped to 0, so an expired or overrun demo fires
                    // HandleGlobalFailure at once; after the first call it repeats every hour.
                    // With 18720 minutes the first call comes 13 days later.
                    TimeSpan ts = new TimeSpan(0, Math.Max(runtimeMinutes, 0), 0);
                    _demoTimer = new System.Threading.Timer(demoTimerCallback, null, ts, TimeSpan.FromHours(1));

                }
                // A new service instance is built on each Start with the license connection limit;
                // the lines below pass license and proxy data into its usage tracking.
                _wcfService = new quaviRel.WcfService(maxConnections);
                _wcfService.LicenseMessage = _licenseMessage;
                _wcfService.UseageWcf.Demo = _demo;
                _wcfService.UseageWcf.DemoExpired = _demoExpired;
                _wcfService.UseageWcf.LicenseMaxConnections = maxConnections;
                _wcfService.UseageWcf.LicGenDate = License.DateGenerated;
                // The licensee goes onto the static Useage type, not onto the service instance.
                quaviRel.Useage.Licensee = _licensee;
                _elbeRiaStatus.IsDemoLicense = _demo;
                _elbeRiaStatus.ServerConnections = maxConnections;
                _elbeRiaStatus.Licensee = _licensee;
                _elbeRiaStatus.LicenseCreatedDt = License.DateGenerated;
                _elbeRiaStatus.LicenseCode = License.LicenseCode;
                _elbeRiaStatus.ServerStartTime = DateTime.Now;
                _elbeRiaStatus.LicenseStatus = _licenseStatus.ToString();
                // Default status message; replaced next by the joined status exception text when
                // Threading recorded one.
                _elbeRiaStatus.LicenseStatusMessage = "OK";
                _elbeRiaStatus.LicenseExpiryDt = License.DateExpires;
                if (!string.IsNullOrEmpty(_invalidLicenseErrorMessage))
                {
                    _elbeRiaStatus.LicenseStatusMessage = _invalidLicenseErrorMessage;
                }
                _elbeRiaStatus.InstallationId = quaviRel.Useage.InstallationId;
                _elbeRiaStatus.ServerMemoryMb = priteZaCommon.Helper.GetCurrentMb();
                _elbeRiaStatus.ServerLogon = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                _wcfService.UseageWcf.ValidationServiceProxy = _validationServiceProxy;
                _wcfService.UseageWcf.ValidationServiceProxyUserName = _validationServiceProxyUserName;
                _wcfService.UseageWcf.ValidationServiceProxyPassword = _validationServiceProxyPassword;
                // When a host is passed in, no ServiceHost is created or opened here, and that
                // host becomes the _service field.
                if (existingHost == null)
                {
                    // Without a passed host, a host is created and opened when there is none yet
                    // or when the existing one is not in the Opened state; an already open host is
                    // kept.
                    if (_service == null)
                    {
                        // ServiceHost is given the service object itself, so WCF serves this one
                        // instance for all calls instead of creating instances per call.
                        _service = new ServiceHost(_wcfService);
                        logger.Info("Opening Service Host");
                        _service.Open();
                    }
                    else
                    {
                        if(_service.State != CommunicationState.Opened)
                        {
                            logger.Info("Existing Service Host state: " + _service.State.ToString());
                            _service = new ServiceHost(_wcfService);
                            logger.Info("Opening Service Host");
                            _service.Open();
                        }
                    }
                }
                else
                {
                    _service = existingHost;
                }
                Console.WriteLine("Started wcf service in service host!");
                logger.Info($"Started wcf service in service host (licensee: {_licensee}, key:{License.LicenseCode}, conns: {maxConnections})");
                // Every listener URI is logged and added to the list; ListeningUrl ends up holding
                // the last one.
                foreach (ChannelDispatcherBase cd in _service.ChannelDispatchers)
                {
                    string cs = cd.Listener.Uri.ToString();
                    // Drops the first 4 characters and the last 23, since Substring(4, length -
                    // 27) ends at index length - 24. A 60-character URI keeps characters 4 to 36,
                    // 33 in all. A URI shorter than 27 characters makes the length negative and
                    // throws into the catch below.
                    cs = cs.Substring(4, cs.Length - 27);
                    Console.WriteLine("Listening on " + cs);
                    logger.Info("Listening on " + cs);
                    _serverExecutionInfoList.Add("Listening on " + cs);
                    _elbeRiaStatus.ListeningUrl = cs;
                }
            }
			catch (Exception e)
			{
				string err = "Error inStart \n" + e;
				// An exception message containing FORBIDDEN in any case is reported as a port
				// already in use, with the advice to set another port in the configuration file.
				if (e.Message.ToUpper().Contains("FORBIDDEN"))
				{
					err = "Port already taken, please choose another port and set it in the configuration file\n\n" + e;
				}
                logger.Error(e);
				Console.WriteLine(err);
				_serverExecutionInfoList.Add(err);
                _elbeRiaStatus.StartupError = err;
            }
            // Runs after success and after a caught failure alike, so a service built before the
            // failure still receives the messages and the StartupError.
            if(_wcfService != null)
            {
                _wcfService.StartupExecutionInfoList = _serverExecutionInfoList;
                _wcfService.ElbeRiaStatus = _elbeRiaStatus;
            }
		}
		/// <summary>
		/// Disposes the WCF service and closes an open host, which serves that instance, restart
		/// or not. The _service reference is cleared at the end in every case, so the next Start
		/// builds a new host.
		/// </summary>
		public void Stop(bool restart=false)
		{
            logger.Info("Stopping wcf service in service host...");
            Console.WriteLine("Stopping wcf service in service host...");
            try
			{
				// When no WCF service exists, the host is not closed in this block and is only
				// dropped at the end.
				if (_wcfService != null)
				{
					_wcfService.RemoveAllSubscribers();
					_wcfService.Dispose();
                    _wcfService = null;
                    if (_service != null)
                    {
                        // Only an Opened host is closed; a host in any other state is just
                        // dropped.
                        if (_service.State == CommunicationState.Opened)
                        {
                            logger.Info("closing service...");
                            _service.Close();
                            logger.Info("service closed.");
                        }
                        _service = null;
                    }
				}
                logger.Info("Stopped wcf service in service host");
                Console.WriteLine("Stopped wcf service in service host");
            }
			catch (Exception e)
			{
				Console.WriteLine("Could not stop: " + e.Message);
				logger.Error(e);
			}
            _service = null;
        }
        /// <summary>
        /// Builds the license from server.lic, validates it and returns the allowed SQL
        /// connections. The count comes from MonitoredInstances in the license user data and is
        /// returned for a valid license, an unexpired evaluation, and for the CryptoLicensing trial
        /// case or GenericFailure when no past expiry date is set. Every other failed status, an
        /// expired evaluation and any exception return 0. It also sets License, _licenseStatus,
        /// _licensee, _demo, _demoExpired, both message fields and _licensePingProblem.
        /// </summary>
        private int Threading()
        {
            int maxConnections = 0;
            _licensePingProblem = false;
            try
            {
                OutputInfo("Config file: " + configuration.FilePath);
                OutputInfo("Optional Web Proxy: " + _validationServiceProxy + ", username: " + _validationServiceProxyUserName);
                // Create sets a default FileStoragePath, which is replaced here by the data folder
                // the constructor uses.
                License = (CryptoLicense)Create();
                License.FileStoragePath = _appDataFolder + "\\server.lic";
                string serverInfoText = "";
                // Constant code used when no license can be loaded; a loaded license carrying this
                // same code is logged as demo.
                string hardDemoLicenseCode = "DEMO_LICENSE_CODE_PLACEHOLDER";

                // The demo code goes in when Load fails or yields an empty code; if Load fails but
                // leaves a non-empty code in place, that code is kept.
                if (!License.Load() || string.IsNullOrEmpty(License.LicenseCode))
                {
                    serverInfoText = "No license found so using demo. Looked in " + License.FileStoragePath;
                    OutputInfo(serverInfoText);
                    _serverExecutionInfoList.Add(serverInfoText);
                    if (string.IsNullOrEmpty(License.LicenseCode))
                    {
                        License.LicenseCode = hardDemoLicenseCode;
                    }
                }
                else
                {
                    logger.Info("Existing license found in " + License.FileStoragePath + ", license code: " + License.LicenseCode);
                    if(License.LicenseCode == hardDemoLicenseCode)
                    {
                        logger.Info("License is demo");
                    }
                    else
                    {
                        logger.Info("License is NOT demo");
                    }
                }

                try
                {
                    // Writes the current code, possibly the demo one, back to server.lic so the
                    // file exists on the next start; a failure is only logged and validation goes
                    // on.
                    License.Save();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Can't save license file to " + License.FileStoragePath + "!");
                    Console.WriteLine("Can't save license file!", e);
                }
                try
                {
                    bool isValid = License.ValidateSignature();
                    short maxAct = License.MaxActivations;
                    // The handler is attached only when a proxy URL is configured and applies to
                    // each web request the license makes afterwards; credentials are added only
                    // when a user name is set, and the true argument bypasses the proxy for local
                    // addresses.
                    if (!string.IsNullOrEmpty(_validationServiceProxy))
                    {
                        License.OnInitWebRequest += delegate (object o, InitWebRequestEventArgs e)
                        {
                            WebProxy proxy;
                            if (!string.IsNullOrEmpty(_validationServiceProxyUserName))
                            {
                                ICredentials credentials = new NetworkCredential(_validationServiceProxyUserName, _validationServiceProxyPassword);
                                proxy = new WebProxy(_validationServiceProxy, true, null, credentials);
                            }
                            else
                            {
                                proxy = new WebProxy(_validationServiceProxy, true);
                            }
                            e.Request.Proxy = proxy;
                        };
                    }
                    // Captured before Status is read; the comparison further down relies on that
                    // order.
                    _originalLicenseCode = License.LicenseCode;
                    
                    // This status chooses the branch below that sets the count; Start also reports
                    // it in the status DTO.
                    _licenseStatus = License.Status;
                    string localMachineLicenseCode = License.LicenseCode;
                    // User data is a #-separated list of name=value pairs:
                    // "licensee=A#email=b#support=c#MonitoredInstances=5" gives four entries and a
                    // limit of 5. Empty segments are skipped; a segment without '=' or a repeated
                    // name throws and the inner catch returns 0.
                    var cmpDict = License.UserData.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Split('='))
                    .ToDictionary(split => split[0], split => split[1]);
                    // Without user data maxConnections stays 0, so such a license yields no
                    // connections even when valid.
                    if(cmpDict.Count == 0)
                    {
                        OutputInfo("Is Demo: " + License.IsEvaluationLicense().ToString());
                    }
                    else
                    {
                        // All four names must be present and MonitoredInstances must parse as an
                        // int; otherwise the exception reaches the inner catch, which returns 0.
                        _licensee = cmpDict["licensee"];
                        OutputInfo("Licensed to: " + cmpDict["licensee"]);
                        OutputInfo("Email: " + cmpDict["email"]);
                        OutputInfo("Support: " + cmpDict["support"]);
                        maxConnections = int.Parse(cmpDict["MonitoredInstances"]);
                    }
                    OutputInfo("License File: " + License.FileStoragePath);
                    logger.Info("Stored license key: " + _originalLicenseCode);
                    // If reading Status changed LicenseCode, the code from the file is put back
                    // and saved, so server.lic keeps the original key rather than the
                    // machine-locked one.
                    if(_originalLicenseCode != localMachineLicenseCode)
                    {
                        logger.Info("Licensing service has returned different machine locked license key: " + localMachineLicenseCode);
                        logger.Info("Retaining original key: " + _originalLicenseCode);
                        License.LicenseCode = _originalLicenseCode;
                        License.Save();
                    }
                    else
                    {
                        logger.Info("Licensing service has returned same license key");
                    }
                    OutputInfo("Is Demo: " + License.IsEvaluationLicense().ToString());
                    if (License.HasMaxUniqueUsageDays)
                    {
                        OutputInfo("Max Unique Usage Days: " + License.MaxUniqueUsageDays.ToString());
                    }
                    if (License.HasMaxUsageDays)
                    {
                        OutputInfo("Max Usage Days: " + License.MaxUsageDays.ToString());
                    }
                    if (License.HasMaxRuntime)
                    {
                        OutputInfo("Max Runtime: " + License.MaxRuntime.ToString());
                    }
                    OutputInfo("License contains " + maxConnections.ToString() + " server connections");
                    if(License.HasDateExpires)
                    {
                        OutputInfo("License expires: " + License.DateExpires.ToString());
                    }
                    else
                    {
                        OutputInfo("License has no expiry date");
                    }
                    _serverExecutionInfoList.Add("License contains " + maxConnections.ToString() + " server connections");
                    serverInfoText = "\n\nLicense status: " + _licenseStatus.ToString() + "\n";
                    OutputInfo(serverInfoText);
                    _serverExecutionInfoList.Add(serverInfoText);
                    // An expired evaluation returns 0 at once; an unexpired one falls through to
                    // the final return with the user-data count.
                    if (License.IsEvaluationLicense())
                    {
                        _demo = true;
                        OutputInfo("Demo - " + License.RemainingUsageDays.ToString() + " days remaining");
                        _serverExecutionInfoList.Add("Demo - " + License.RemainingUsageDays.ToString() + " days remaining");
                        if (License.IsEvaluationExpired())
                        {
                            _demoExpired = true;
                            OutputInfo("Demo Expired: " + License.IsEvaluationExpired().ToString());
                            _licenseMessage = "Evaluation Expired - 0 connections available";
                            return 0;
                        }
                    }
                    else
                    {
                        OutputInfo("Non evaluation license status: " + _licenseStatus.ToString());
                        // A Valid non-evaluation license also falls through to the final return of
                        // maxConnections.
                        if (_licenseStatus == LicenseStatus.Valid)
                        {
                            OutputInfo(maxConnections.ToString() + " connections available");
                        }
                        else
                        {
                            // The joined text is an empty string rather than null when there are
                            // no exceptions, so the Contains check below does not throw.
                            _invalidLicenseErrorMessage = GetAllStatusExceptionsAsString(License);
                            if (!string.IsNullOrEmpty(_invalidLicenseErrorMessage))
                            {
                                OutputInfo("License status exceptions: " + _invalidLicenseErrorMessage);
                            }
                            // When the text names the CryptoLicensing trial version, the license
                            // keeps its full count unless it has an expiry date already passed:
                            // with DateExpires yesterday it returns 0, with no expiry or a future
                            // date it returns maxConnections.
                            if (_invalidLicenseErrorMessage.Contains("trial version of CryptoLicensing"))
                            {
                                if (License.HasDateExpires && License.DateExpires < DateTime.Now)
                                {
                                    OutputInfo("Failed license has expired");
                                    return 0;
                                }
                                OutputInfo("Issue with licensing server has caused licensing server to act in trial mode.");
                                OutputInfo("Allowing normal license functionality.");
                                return maxConnections;
                            }
                            // GenericFailure is handled the same way: full count unless the
                            // license carries a past expiry date.
                            if (_licenseStatus == LicenseStatus.GenericFailure)
                            {
                                if (License.HasDateExpires && License.DateExpires < DateTime.Now)
                                {
                                    OutputInfo("Failed license has expired");
                                    return 0;
                                }
                                OutputInfo("Generic failure of non trial license with real number of sql connections and valid end date is OK.");
                                OutputInfo("Allowing normal license functionality.");
                                return maxConnections;
                            }
                            // ActivationFailed pings the license service; a ping exception sets
                            // _licensePingProblem so Start retries Threading once, while a
                            // successful ping changes nothing and the call still returns 0.
                            if (_licenseStatus == LicenseStatus.ActivationFailed)
                            {
                                OutputInfo("ActivationFailed so pinging url: "+License.LicenseServiceURL+" ...");
                                Exception ex = License.PingLicenseService();
                                if(ex != null)
                                {
                                    OutputInfo("Ping Error: " + ex);
                                    _licensePingProblem = true;
                                }
                                else
                                {
                                    OutputInfo("Pinged OK! - restart service to retry activation");
                                }
                            }
                            // ActivationFailed and every other failed status not handled above end
                            // here with no connections.
                            OutputInfo("No connections are available as license is NOT valid");
                            OutputInfo("Local Machine Code: " + License.GetLocalMachineCodeAsString());
                            return 0;
                        }
                    }                    
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error reading valid license: " + e.Message);
                    logger.Error(e, "Error reading valid license");
                    return 0;
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return maxConnections;
        }

        /// <summary>
        /// Asks the license for the exception of each LicenseStatus value and joins those present
        /// as "Status: message" lines: one ActivationFailed exception gives "ActivationFailed:
        /// &lt;message&gt;", two give two lines separated by \n, none gives an empty string.
        /// </summary>
        private string GetAllStatusExceptionsAsString(CryptoLicense license)
        {
            LicenseStatus[] statusEnums = (LicenseStatus[])Enum.GetValues(typeof(LicenseStatus));
            var info = new StringBuilder();
            foreach (LicenseStatus statusEnum in statusEnums)
            {
                Exception ex = license.GetStatusException(statusEnum);
                if (ex != null)
                {
                    if (info.Length > 0)
                        info.Append("\n");
                    info.Append(statusEnum.ToString());
                    info.Append(": ");
                    info.Append(ex.Message);
                }
            }
            return info.ToString();
        }
        /// <summary>
        /// Writes identity.txt in the data folder with two lines, both passed through
        /// quaviRel.Helper.FormString: the local machine code and a UTC file time three months
        /// ahead. CheckIdentity reads the same layout; write failures are logged and printed only.
        /// </summary>
        private void SetIdentity()
        {
            string machineCode = quaviRel.Helper.FormString(License.GetLocalMachineCodeAsString());
            string expDatestr;
            DateTime expDate = DateTime.UtcNow;
            expDate = expDate.AddMonths(3);
            expDatestr = quaviRel.Helper.FormString(expDate.ToFileTime().ToString());
            string idPath = _appDataFolder + "\\identity.txt";
            try
            {
                String[] lines = { machineCode, expDatestr };
                System.IO.File.WriteAllLines(idPath, lines);
                logger.Info("Identity set locally");
            }
            catch (UnauthorizedAccessException)
            {
                string err = "Unauthorized Access exception writing to " + idPath + " by logon " + Environment.UserName;
                logger.Error(err);
                OutputInfo(err);
            }
            catch (SecurityException)
            {
                string err = "Security exception writing to " + idPath + " by logon " + Environment.UserName;
                logger.Error(err);
                OutputInfo(err);
            }
            catch (Exception)
            {
                string err = "Security exception writing to " + idPath + " by logon " + Environment.UserName;
                logger.Error(err);
                OutputInfo(err);
            }
        }
        /// <summary>
        /// Returns true only when identity.txt exists, its first line unformed equals the local
        /// machine code and its second line unformed is a file time later than now in UTC. A
        /// missing or one-line file, a parse error or any other exception gives false; a file
        /// written by SetIdentity on this machine passes for three months.
        /// </summary>
        private bool CheckIdentity()
        {
            try
            {
                string idPath = _appDataFolder + "\\identity.txt";
                if (!File.Exists(idPath))
                {
                    return false;
                }
                string[] ids = System.IO.File.ReadAllLines(idPath);
                if (quaviRel.Helper.UnFormString(ids[0]) == License.GetLocalMachineCodeAsString()) //local id is unformed
                {
                    var fileTimeString = quaviRel.Helper.UnFormString(ids[1].ToString());
                    long fileTime = Convert.ToInt64(fileTimeString);
                    DateTime dt = DateTime.FromFileTimeUtc(fileTime);
                    if (dt > DateTime.UtcNow)
                    {
                        return true;
                    }
                }
                else
                {
                    logger.Info("Identity file is unmatched");
                }
            }
            catch (Exception e)
            {
                logger.Error("Identity exception: " + e.Message + ", " + e.StackTrace, e);
                Console.WriteLine("Identity exception: " + e.Message, e);
            }
            return false;
        }
        /// <summary>
        /// Builds an unloaded CryptoLicense stored as a file, with its validation key and license
        /// service URL set; Threading replaces its default FileStoragePath.
        /// </summary>
        static object Create()
        {
            CryptoLicense license = new CryptoLicense();
            license.ValidationKey = "LICENSE_VALIDATION_KEY_PLACEHOLDER";
            license.LicenseServiceURL = "https://licensing.example/license_service_server/service.asmx";

            license.StorageMode = LicenseStorageMode.ToFile;
			license.FileStoragePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\priteza server\\server.lic";
            return license;
        }
        /// <summary>
        /// Each message goes both to the NLog log at Info level and to the console.
        /// </summary>
        private void OutputInfo(string msg)
        {
            logger.Info(msg);
            Console.WriteLine(msg);
        }

	}
}
