/*
 * Serves the service's options and history requests to clients. Service-wide settings are read
 * from and written to the `appSettings` of `_config`. Per-server SQL settings are read from and
 * written to the servers XML file, and changes are also pushed into the live server view-models.
 * Log text is returned only for files that resolve inside the application data folder, which
 * `IsPathInsideFolder` checks. History requests go to a log manager, either a fresh one built from
 * the config or the shared `_LogManager`. Every operation records feature use and catches its own
 * exceptions, so a client gets an empty, partial or null result rather than a fault.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using System.Configuration;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Vm.Sql;
using Microsoft.Data.SqlClient;
using NLog;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        #region Service Options

        /// <summary>
        /// Builds a `ServiceOptions` snapshot by reading each setting from the current in-memory
        /// config, so values saved through `SaveServiceOptions` show up without a restart. Although
        /// declared async, it never awaits and runs synchronously.
        /// </summary>
        [OperationBehavior]
        public async Task<ServiceOptions> RequestServiceOptions()
        {
            UseageWcf.AddFeatureUse("RequestServiceOptions");
            Console.WriteLine("RequestServiceOptions()");

            // Created before the try block so that it is returned even when reading fails; any
            // fields not yet assigned keep their default values.
            var x = new ServiceOptions();

            // Most keys are read without a null check. A missing key throws
            // `NullReferenceException` on `.Value`, and a non-numeric or non-boolean value throws
            // from `Parse`. Either way the remaining assignments are skipped and the object goes
            // back partly filled.
            try
            {

                //get updated values from config file
                x.DefaultQueryTimeout = Int32.Parse(_config.AppSettings.Settings["DefaultQueryTimeout"].Value);
                x.DefaultRetryConnectionMinutes = Int32.Parse(_config.AppSettings.Settings["DefaultRetryConnectionMinutes"].Value);
                x.DefaultSampleInterval = Int32.Parse(_config.AppSettings.Settings["DefaultSampleInterval"].Value);
                x.LogExePlanThresholdSeconds = Int32.Parse(_config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value);
                x.EnableSsl = bool.Parse(_config.AppSettings.Settings["EnableSsl"].Value);
                x.LogFolder = _config.AppSettings.Settings["LogFolder"].Value;
                x.TotalLogsMaxSizeMb = Int32.Parse(_config.AppSettings.Settings["TotalLogsMaxSizeMb"].Value);
                x.IndividualLogMaxSizeMb = Int32.Parse(_config.AppSettings.Settings["IndividualLogMaxSizeMb"].Value);
                x.ReportErrors = bool.Parse(_config.AppSettings.Settings["ReportErrors"].Value);
                x.SmtpCc = _config.AppSettings.Settings["SmtpCc"].Value;
                x.SmtpPassword = _config.AppSettings.Settings["SmtpPassword"].Value;
                x.SmtpPort = _config.AppSettings.Settings["SmtpPort"].Value;
                x.SmtpServer = _config.AppSettings.Settings["SmtpServer"].Value;
                x.SmtpTo = _config.AppSettings.Settings["SmtpTo"].Value;
                x.SmtpUser = _config.AppSettings.Settings["SmtpUser"].Value;
                x.EmailFrom = _config.AppSettings.Settings["EmailFrom"].Value;
                x.GroupAlertsEmail = bool.Parse(_config.AppSettings.Settings["GroupAlertsEmail"].Value);
                x.SendGridKey = _config.AppSettings.Settings["SendGridApiKey"].Value;
                x.SlackChannel = _config.AppSettings.Settings["SlackChannel"].Value;
                x.SlackUrl = _config.AppSettings.Settings["SlackUrl"].Value;
                x.SlackUserName = _config.AppSettings.Settings["SlackUserName"].Value;
                x.SlackIncludeMinor = bool.Parse(_config.AppSettings.Settings["SlackIncludeMinor"].Value);
                x.SlackSendSummary = bool.Parse(_config.AppSettings.Settings["SlackSendSummary"].Value);
                x.PagerDutyIntegrationKey = _config.AppSettings.Settings["PagerDutyIntegrationKey"].Value;
                x.WebProxyUrl = _config.AppSettings.Settings["WebProxyUrl"].Value;
                x.WebProxyUserName = _config.AppSettings.Settings["WebProxyUserName"].Value;
                x.WebProxyPassword = _config.AppSettings.Settings["WebProxyPassword"].Value;
                x.AdminPw = _config.AppSettings.Settings["AdminPw"].Value;
                x.ReaderPw = _config.AppSettings.Settings["ReaderPw"].Value;
                x.JiraServerUrl = _config.AppSettings.Settings["JiraServerUrl"].Value;
                x.JiraUser = _config.AppSettings.Settings["JiraUser"].Value;
                x.JiraKey = _config.AppSettings.Settings["JiraKey"].Value;
                x.JiraProject = _config.AppSettings.Settings["JiraProject"].Value;
                x.JiraIssueType = _config.AppSettings.Settings["JiraIssueType"].Value;
                x.JiraAutoComplete = bool.Parse(_config.AppSettings.Settings["JiraAutoComplete"].Value);
                x.TeamsMajorAlertWebHookUrl = _config.AppSettings.Settings["TeamsMajorAlertWebHookUrl"].Value;
                x.TeamsMinorAlertWebHookUrl = _config.AppSettings.Settings["TeamsMinorAlertWebHookUrl"].Value;
                // Unlike the other keys, this one tolerates absence: the `?.` gives null,
                // `TryParse` fails, and the value falls back to 1000. For example, a missing key
                // or a value of "abc" yields 1000, while "250" yields 250.
                x.DefaultExEventSlowThresholdMs = int.TryParse(_config.AppSettings.Settings["DefaultExEventSlowThresholdMs"]?.Value, out var thresholdMs) ? thresholdMs : 1000;
                x.RequireExplicitGroupMembership = bool.Parse(_config.AppSettings.Settings["RequireExplicitGroupMembership"].Value);
                // The cloud provider keys may be absent from the config file. Each is read only
                // when present, so an older config file leaves these fields at their defaults
                // instead of aborting the whole read.
                if (_config.AppSettings.Settings["AWSKey"] != null)
                {
                    x.AWSKey = _config.AppSettings.Settings["AWSKey"].Value;
                }
                if (_config.AppSettings.Settings["AWSSecretHash"] != null)
                {
                    x.AWSSecretHash = _config.AppSettings.Settings["AWSSecretHash"].Value;
                }
                if (_config.AppSettings.Settings["AWSRegion"] != null)
                {
                    x.AWSRegion = _config.AppSettings.Settings["AWSRegion"].Value;
                } 
                if (_config.AppSettings.Settings["AzureTenantId"] != null)
                {
                    x.AzureTenantId = _config.AppSettings.Settings["AzureTenantId"].Value;
                }
                if (_config.AppSettings.Settings["AzureClientId"] != null)
                {
                    x.AzureClientId = _config.AppSettings.Settings["AzureClientId"].Value;
                }
                if (_config.AppSettings.Settings["AzureClientSecretHash"] != null)
                {
                    x.AzureClientSecretHash = _config.AppSettings.Settings["AzureClientSecretHash"].Value;
                }
                if (_config.AppSettings.Settings["AzureRegion"] != null)
                {
                    x.AzureRegion = _config.AppSettings.Settings["AzureRegion"].Value;
                }
            }

            catch (Exception ex)
            {
                // Both handlers run, and no exception reaches the caller; the partly built options
                // object is still returned below.
                ProcessException(ex);
                logger.Error(ex);
            }

            Console.WriteLine("Returning RequestServiceOptions();" + x.DefaultQueryTimeout.ToString());
            return x;

        }

        /// <summary>
        /// Copies every field of the supplied options into the in-memory config, then persists it
        /// with a single `Save` at the end. If any step throws first, nothing is written to disk,
        /// but changes already applied in memory, such as the log folder propagation, stay in
        /// effect.
        /// </summary>
        [OperationBehavior]
        public void SaveServiceOptions(ServiceOptions so)
        {
            UseageWcf.AddFeatureUse("SaveServiceOptions");
            Console.WriteLine("SaveServiceOptions()");
            try
            {
                // Numeric and boolean fields are stored with `ToString()`, producing text such as
                // "30" or "True". `RequestServiceOptions` parses these back with `Int32.Parse` and
                // `bool.Parse`.
                _config.AppSettings.Settings["DefaultQueryTimeout"].Value = so.DefaultQueryTimeout.ToString();
                _config.AppSettings.Settings["DefaultRetryConnectionMinutes"].Value = so.DefaultRetryConnectionMinutes.ToString();
                _config.AppSettings.Settings["DefaultSampleInterval"].Value = so.DefaultSampleInterval.ToString();
                _config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value = so.LogExePlanThresholdSeconds.ToString();
                _config.AppSettings.Settings["LogFolder"].Value = so.LogFolder;
                // A new log folder takes effect immediately: it is pushed to usage tracking, to
                // the shared `_LogManager`, and below to each monitored instance, as well as being
                // saved to config.
                UseageWcf.LogFolder = so.LogFolder;
                _LogManager.LogFolder = so.LogFolder;
                // The instance update has its own try block, so a failure there is only logged and
                // the remaining settings are still written and saved.
                try
                {
                    if (_winService != null && _winService.ServerVmsList != null)
                    {

                        //update existing instances                        
                        foreach (var instance in _winService.ServerVmsList)
                        {
                            // `SqlServerVM` is tested first; other instances are updated only if
                            // they derive from `AbstractServerVm`, and anything else in the list
                            // is left unchanged.
                            if (instance is SqlServerVM)
                            {
                                ((SqlServerVM)instance).LogManager.LogFolder = so.LogFolder;
                            }
                            else if (instance is priteZaCommon.Vm.AbstractServerVm)
                            {
                                ((priteZaCommon.Vm.AbstractServerVm)instance).LogManager.LogFolder = so.LogFolder;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);   
                }
                // Each of these keys must already exist in the config file, otherwise the indexer
                // returns null and assigning `.Value` throws, aborting the save.
                _config.AppSettings.Settings["EnableSsl"].Value = so.EnableSsl.ToString();
                _config.AppSettings.Settings["TotalLogsMaxSizeMb"].Value = so.TotalLogsMaxSizeMb.ToString();
                _config.AppSettings.Settings["IndividualLogMaxSizeMb"].Value = so.IndividualLogMaxSizeMb.ToString();
                _config.AppSettings.Settings["ReportErrors"].Value = so.ReportErrors.ToString();
                _config.AppSettings.Settings["SmtpCc"].Value = so.SmtpCc;
                _config.AppSettings.Settings["SmtpPassword"].Value = so.SmtpPassword;
                _config.AppSettings.Settings["SmtpPort"].Value = so.SmtpPort;
                _config.AppSettings.Settings["SmtpServer"].Value = so.SmtpServer;
                _config.AppSettings.Settings["SmtpTo"].Value = so.SmtpTo;
                _config.AppSettings.Settings["SmtpUser"].Value = so.SmtpUser;
                _config.AppSettings.Settings["EmailFrom"].Value = so.EmailFrom;
                _config.AppSettings.Settings["GroupAlertsEmail"].Value = so.GroupAlertsEmail.ToString();
                _config.AppSettings.Settings["SendGridApiKey"].Value = so.SendGridKey;
                _config.AppSettings.Settings["SlackChannel"].Value = so.SlackChannel;
                _config.AppSettings.Settings["SlackUrl"].Value = so.SlackUrl;
                _config.AppSettings.Settings["SlackUserName"].Value = so.SlackUserName;
                _config.AppSettings.Settings["SlackIncludeMinor"].Value = so.SlackIncludeMinor.ToString();
                _config.AppSettings.Settings["SlackSendSummary"].Value = so.SlackSendSummary.ToString();
                _config.AppSettings.Settings["PagerDutyIntegrationKey"].Value = so.PagerDutyIntegrationKey;
                _config.AppSettings.Settings["JiraKey"].Value = so.JiraKey;
                _config.AppSettings.Settings["JiraProject"].Value = so.JiraProject;
                _config.AppSettings.Settings["JiraServerUrl"].Value = so.JiraServerUrl;
                _config.AppSettings.Settings["JiraUser"].Value = so.JiraUser;
                _config.AppSettings.Settings["JiraIssueType"].Value = so.JiraIssueType;
                _config.AppSettings.Settings["JiraAutoComplete"].Value = so.JiraAutoComplete.ToString();
                _config.AppSettings.Settings["WebProxyUrl"].Value = so.WebProxyUrl;
                _config.AppSettings.Settings["WebProxyUserName"].Value = so.WebProxyUserName;
                _config.AppSettings.Settings["WebProxyPassword"].Value = so.WebProxyPassword;
                _config.AppSettings.Settings["AdminPw"].Value = so.AdminPw;
                _config.AppSettings.Settings["ReaderPw"].Value = so.ReaderPw;
                _config.AppSettings.Settings["TeamsMajorAlertWebHookUrl"].Value = so.TeamsMajorAlertWebHookUrl;
                _config.AppSettings.Settings["TeamsMinorAlertWebHookUrl"].Value = so.TeamsMinorAlertWebHookUrl;
                _config.AppSettings.Settings["DefaultExEventSlowThresholdMs"].Value = so.DefaultExEventSlowThresholdMs.ToString();
                _config.AppSettings.Settings["RequireExplicitGroupMembership"].Value = so.RequireExplicitGroupMembership.ToString();
                // The cloud keys are optional in the file (the read path allows them absent).
                foreach (var key in new[] { "AWSKey", "AWSSecretHash", "AWSRegion", "AzureTenantId", "AzureClientId", "AzureClientSecretHash", "AzureRegion" })
                    if (_config.AppSettings.Settings[key] == null) _config.AppSettings.Settings.Add(key, "");
                _config.AppSettings.Settings["AWSKey"].Value = so.AWSKey;
                _config.AppSettings.Settings["AWSSecretHash"].Value = so.AWSSecretHash;
                _config.AppSettings.Settings["AWSRegion"].Value = so.AWSRegion;
                _config.AppSettings.Settings["AzureTenantId"].Value = so.AzureTenantId;
                _config.AppSettings.Settings["AzureClientId"].Value = so.AzureClientId;
                _config.AppSettings.Settings["AzureClientSecretHash"].Value = so.AzureClientSecretHash;
                _config.AppSettings.Settings["AzureRegion"].Value = so.AzureRegion;
                // `ConfigurationSaveMode.Modified` writes only the settings that changed. This is
                // the only point where the edits made above reach the file.
                _config.Save(ConfigurationSaveMode.Modified);

            }

            catch (Exception ex)
            {
                ProcessException(ex);
            }
            Console.WriteLine("Saved Service Options");
        }

        #endregion

        #region Sub Protocols 

        /// <summary>
        /// Returns the text of a service log file selected by `logType`. For example, "Info" maps
        /// to `ServerInfoLog.txt` in the application data folder. A path that resolves outside that
        /// folder, an unreadable file or an empty file all produce "Log Empty.".
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestServiceLog(string logType)
        {        
            string logText = "";
            UseageWcf.AddFeatureUse("RequestServiceInfoLog");
            Console.WriteLine("RequestServiceInfoLog()");

            // `logType` is concatenated into the file name unchecked. A value such as "..\\..\\x"
            // would resolve outside the folder, which is why the containment test below guards the
            // read.
            var logPath = _appDataFolder + "\\Server" + logType + "Log.txt";

            try
            {
                if (IsPathInsideFolder(logPath, _appDataFolder + "\\"))
                {
                    logText = priteZaCommon.Helper.ReadAllFileTextReadOnly(logPath);
                    logText = Helper.RemoveInvalidXMLChars(logText);
                }
            }
            catch (Exception ex)
            {
                string statement = "RequestServiceLog(" + logPath + ")," + ex.Message;
                logger.Error(ex);
                ProcessException(ex, statement);
            }

           

            // A null or empty result from the read, a rejected path and a caught exception all end
            // up here and return the same placeholder.
            if (string.IsNullOrEmpty(logText))
            {
                logText = "Log Empty.";
            }
            return logText;
        }

        /// <summary>
        /// Returns the connectivity log for one server, looked up as
        /// `ConnectivityLogs\&lt;formattedServerName&gt;.log` under the application data folder.
        /// The text is returned whenever the file exists and lies inside that folder.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestConnectivityLog(string formattedServerName)
        {

            string logText = "";
            UseageWcf.AddFeatureUse("RequestConnectivityLog");
            Console.WriteLine("RequestConnectivityLog()");

            var logPath = _appDataFolder + "\\ConnectivityLogs\\" + formattedServerName + ".log";

            try
            {
                // The containment test comes before `File.Exists`, so a name that escapes the
                // folder is never touched on disk. A missing file just leaves `logText` empty.
                if (IsPathInsideFolder(logPath, _appDataFolder + "\\ConnectivityLogs\\") && System.IO.File.Exists(logPath))
                {
                    var fileText = System.IO.File.ReadAllText(logPath);
                    // A non-null result from `TestSerialization` is treated as a failure and
                    // logged, but the file text is still returned unchanged.
                    var x = Helper.TestSerialization(fileText);
                    if (x != null)
                    {
                        logger.Error(x, "RequestConnectivityLog() - TestSerialization failed");
                    }
                    logText = fileText;                    
                    }               
            }
            catch (Exception ex)
            {
                string statement = "RequestConnectivityLog(" + logPath + ")," + ex.Message;
                logger.Error(ex);
                ProcessException(ex, statement);
            }

            if (string.IsNullOrEmpty(logText))
            {
                logText = "Log Empty.";
            }
            return logText;
        }

        /// <summary>
        /// Decides containment by comparing fully resolved paths, so "..", relative segments and
        /// mixed separators are resolved before the prefix test.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            var folderFull = Path.GetFullPath(folder);
            // Forcing a trailing separator makes the prefix match whole directory names only.
            // Without it, "C:\\Data" would also match "C:\\DataOld\\x.log".
            if (!folderFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folderFull += Path.DirectorySeparatorChar;
            }
            // The comparison ignores case, matching how Windows file paths are compared.
            return Path.GetFullPath(path).StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Applies per-server SQL settings from the client, one field at a time. A field is saved
        /// only if its string parses as the expected type; it is then written verbatim to the
        /// servers file and applied to the live `SqlServerVM`. Fields that fail to parse are
        /// skipped silently and keep their previous file and in-memory values. For example,
        /// `RefreshInterval` "60" updates both, while "abc" changes nothing for that field.
        /// </summary>
        [OperationBehavior]
        public void SaveSqlSettings(SqlServerOptions ss)
        {
            UseageWcf.AddFeatureUse("SaveSqlSettings");
            Console.WriteLine("SaveSqlSettings()");

            try
            {
                // If no view-model is found for `ss.Name`, the first valid field throws on the
                // property assignment after its file attribute has already been written. The
                // exception is caught below, and later fields are not processed.
                var sqlServerVM = GetSqlServerVm(ss.Name);
                Int32 i;
                if(Int32.TryParse(ss.RefreshInterval, out i))
                {
                    //if its valid to save, then write attribute to file.
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "RefreshInterval", ss.RefreshInterval);
                    // The refresh interval is set on both the view-model and its `ServerModel`,
                    // because both expose `RefreshIntervalSecs`. The other settings are set only
                    // on the view-model.
                    sqlServerVM.RefreshIntervalSecs = Int32.Parse(ss.RefreshInterval);
                    sqlServerVM.ServerModel.RefreshIntervalSecs = Int32.Parse(ss.RefreshInterval);
                }
                if (Int32.TryParse(ss.QueryTimeoutSeconds, out i))
                {
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "QueryTimeoutSeconds", ss.QueryTimeoutSeconds);
                    sqlServerVM.QueryTimeoutSeconds = Int32.Parse(ss.QueryTimeoutSeconds);
                }
                if (Int32.TryParse(ss.RetryConnectionMinutes, out i))
                {
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "RetryConnectionMinutes", ss.RetryConnectionMinutes);
                    sqlServerVM.RetryConnectionMinutes = Int32.Parse(ss.RetryConnectionMinutes);
                }
                if (Int32.TryParse(ss.BackgroundSamplingIntervalMinutes, out i))
                {
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "BackgroundSamplingIntervalMinutes", ss.BackgroundSamplingIntervalMinutes);
                    sqlServerVM.BackgroundSamplingIntervalMinutes = Int32.Parse(ss.BackgroundSamplingIntervalMinutes);
                }
                bool y;
                if (bool.TryParse(ss.WriteToLog, out y))
                {
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "WriteToLog", ss.WriteToLog);
                    sqlServerVM.WriteToLog = bool.Parse(ss.WriteToLog);
                }
                if (bool.TryParse(ss.DetectDeadlockDetails, out y))
                {
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "DetectDeadlockDetails", ss.DetectDeadlockDetails);
                    sqlServerVM.DetectDeadlockDetails = bool.Parse(ss.DetectDeadlockDetails);
                }
                if (bool.TryParse(ss.AllowClientHeavyQueries, out y))
                {
                    WriteServersFileAttribute(ss.Name, InstanceType.Sql.ToString(), "AllowClientHeavyQueries", ss.AllowClientHeavyQueries);
                    // The options field `AllowClientHeavyQueries` maps onto the view-model
                    // property `AllowClientHeavyServiceQueries`; the file attribute keeps the
                    // shorter name.
                    sqlServerVM.AllowClientHeavyServiceQueries = bool.Parse(ss.AllowClientHeavyQueries);
                }

                // Called after all per-field updates, even when none of the fields parsed, and
                // skipped only if an earlier step threw.
                SqlServerOptionsUpdated(ss);
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            Console.WriteLine("Saved SqlSettings OK");
        }

        /// <summary>
        /// Reads one server's SQL settings straight from the servers XML in `_winService` rather
        /// than from the live view-model. If no matching element exists, an empty options object
        /// with a null `Name` is returned.
        /// </summary>
        [OperationBehavior]
        public SqlServerOptions RequestSqlSettings(string serverName)
        {
            UseageWcf.AddFeatureUse("RequestSqlSettings");
            Console.WriteLine("RequestSqlSettings()");
            var x = new SqlServerOptions();

            try
            {

                // Selects the first `Server` element with this `Name` whose `Type` is either "sql"
                // or the enum name of `InstanceType.Sql`, so both spellings in the file are
                // accepted. Any `Server` element without a `Name` or `Type` attribute makes
                // `.Value` throw during the scan.
                var server = _winService.ServersXmlFile.Descendants("Server").Where(serverElement =>serverElement.Attribute("Name").Value == serverName).FirstOrDefault(serverElement => serverElement.Attribute("Type").Value == "sql" || serverElement.Attribute("Type").Value== InstanceType.Sql.ToString());

                if (server != null)
                {

                    x.Name = serverName;
                    // Every attribute is required. A missing one throws `NullReferenceException`,
                    // and the fields read before it stay filled in the returned object.
                    x.AllowClientHeavyQueries = server.Attribute("AllowClientHeavyQueries").Value;
                    x.BackgroundSamplingIntervalMinutes = server.Attribute("BackgroundSamplingIntervalMinutes").Value;
                    x.DetectDeadlockDetails = server.Attribute("DetectDeadlockDetails").Value;
                    x.QueryTimeoutSeconds = server.Attribute("QueryTimeoutSeconds").Value;
                    x.RefreshInterval = server.Attribute("RefreshInterval").Value;
                    x.RetryConnectionMinutes = server.Attribute("RetryConnectionMinutes").Value;
                    x.WriteToLog = server.Attribute("WriteToLog").Value;

                    x.MaintWindowDailyStartTime = server.Attribute("MaintWindowDailyStartTime").Value;
                    // The duration hours are parsed with `int.Parse` and `EnableAlerts` with
                    // `bool.Parse`, so a non-numeric or non-boolean attribute ends the read at
                    // that point, with the same partial result.
                    x.MaintWindowDailyDurationHours = int.Parse(server.Attribute("MaintWindowDailyDurationHours").Value);

                    x.MaintWindowWeeklyDay = server.Attribute("MaintWindowWeeklyDay").Value;
                    x.MaintWindowWeeklyStartTime = server.Attribute("MaintWindowWeeklyStartTime").Value;
                    x.MaintWindowWeeklyDurationHours = int.Parse(server.Attribute("MaintWindowWeeklyDurationHours").Value);
                    // The `EnableAlerts` attribute is returned as `MasterEnableAlerts`.
                    x.MasterEnableAlerts = bool.Parse(server.Attribute("EnableAlerts").Value);

                    
                }                

            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }

            Console.WriteLine("Returning RequestSqlSettings()");
            return x;

        }

        
        #endregion

        #region History        

        /// <summary>
        /// Lists which dates have history logs for each instance. It builds a separate `LogManager`
        /// from the current config instead of using `_LogManager`, so it reflects the saved log
        /// folder and size limits.
        /// </summary>
        [OperationBehavior]
        public Dictionary<string, List<HistoryInstanceDate>> RequestHistoryAvailable()
        {
            
            UseageWcf.AddFeatureUse("RequestHistoryAvailable");
            Console.WriteLine("RequestHistoryAvailable()");
            var returnList = new Dictionary<string, List<HistoryInstanceDate>>();

            try
            {

                // When no `LogFolder` key exists, nothing is scanned and an empty dictionary is
                // returned.
                if (_config.AppSettings.Settings["LogFolder"] != null)
                {
                    var logManager = new priteZaCommon.LogManager(_config.AppSettings.Settings["LogFolder"].Value
                        , priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db")
                        , Int32.Parse(_config.AppSettings.Settings["TotalLogsMaxSizeMb"].Value)
                        , Int32.Parse(_config.AppSettings.Settings["IndividualLogMaxSizeMb"].Value)
                        , Int32.Parse(_config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value)
                        , UseageWcf.AITelemetry);

                    // Must run before `InstanceNames` and `GetInstanceDates` are used, since it
                    // fills the list those members read.
                    logManager.PopulateAvailableLogs();




                    //per instance

                    foreach (var instance in logManager.InstanceNames)
                    {

                        // `Add` throws on a duplicate instance name. The exception is caught
                        // below, and the dictionary is returned with only the instances added
                        // before it.
                        returnList.Add(instance, logManager.GetInstanceDates(instance));
                    }

                }



            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            Console.WriteLine("Returning RequestHistoryAvailable " + returnList.Count.ToString());
            return returnList;


        }



        /// <summary>
        /// Loads history for one instance through a `SqlServerHistoryVM` wrapping the shared
        /// `_LogManager`, and times the load. Feature use is recorded only on success, with the
        /// date count and elapsed seconds as metrics; any exception returns null.
        /// </summary>
        [OperationBehavior]
        public async Task<HistoryDataBase> RequestHistoryData(string instanceName, InstanceType instanceType, List<Int32> requiredDates, DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null)
        {
            Console.WriteLine("RequestHistoryData()");
            try
            {
                SqlServerHistoryVM historyVm = new SqlServerHistoryVM(_LogManager);
                Stopwatch sw = Stopwatch.StartNew();
                var data = await historyVm.GetHistory(instanceName, instanceType, requiredDates, startTime, endTime, alertTime);
                sw.Stop();
                // If `GetHistory` returns null, the `ListAllConnections` access throws and the
                // method returns null, without recording usage.
                var msg = $"RequestHistoryData got {data.ListAllConnections.Count} data points in " + sw.Elapsed.TotalSeconds + " secs.";
                logger.Info(msg);
                // Keeps a running maximum: the load time and its date count are replaced only when
                // this load took longer. For example, a 12 s load over 7 dates replaces a previous
                // 9 s record.
                if (sw.Elapsed >UseageWcf.LongestHistoryLoadTime )
                {
                    UseageWcf.LongestHistoryLoadTime = sw.Elapsed;
                    // A null `requiredDates` counts as 0 dates here and in the metrics below.
                    UseageWcf.LongestHistoryLoadDays = requiredDates?.Count ?? 0;
                }
                Dictionary<string, double> m = Useage.GetDefaultAIMetrics();                
                m.Add("Dates.Count", requiredDates?.Count ?? 0);
                m.Add("Elapsed Seconds", sw.Elapsed.TotalSeconds);
                UseageWcf.AddFeatureUse("RequestHistoryData", null, m);
                Console.WriteLine("returning RequestHistoryData");
                return data;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }

        }

        /// <summary>
        /// Returns the execution plans logged for an instance at one sample time, read through the
        /// shared log manager. Any exception is logged and returns null.
        /// </summary>
        [OperationBehavior]
        public async Task<List<SessionExePlan>> RequestExePlansByTimeAsync(string instanceName, DateTime sampleTime)
        {
            try
            {
                UseageWcf.AddFeatureUse("RequestExePlansByTime");
                Console.WriteLine("RequestExePlansByTime()");
                SqlServerHistoryVM historyVm = new SqlServerHistoryVM(_LogManager);
                var data = await historyVm.LogManager.GetExePlansForSampleTime(instanceName, sampleTime);
                Console.WriteLine("returning RequestExePlansByTime");
                return data;

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the file IO snapshot for one drive of an instance at a sample time. A null
        /// result from the log manager makes the `Count` in the message throw, so the method
        /// returns null in that case as well.
        /// </summary>
        [OperationBehavior]
        public async Task<List<priteZaCommon.DTO.Sql.File>> RequestDrivesFileIoSnapshot(string instanceName, DateTime sampleTime, string drive)
        {
            try
            {
                UseageWcf.AddFeatureUse("RequestDrivesFileIoSnapthot");
                Console.WriteLine("RequestDrivesFileIoSnapthot()");
                SqlServerHistoryVM historyVm = new SqlServerHistoryVM(_LogManager);
                var data = await historyVm.LogManager.GetDrivesFileIoSnapshot(instanceName, sampleTime, drive);
                Console.WriteLine("returning RequestDrivesFileIoSnapshot. Count:  " + data.Count.ToString());
                return data;               

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Reaches the instance's CPU child view-model by its type name and runs its process WMI
        /// test. A missing server, a missing child or a failed cast is caught, logged and reported
        /// as false.
        /// </summary>
        public bool TestWmiConnection(string serverName)
        {
            UseageWcf.AddFeatureUse("TestWmiConnection");
            try
            {
                SqlServerVM sqlServerVm = GetSqlServerVm(serverName);
                SqlServerCpuVM cpuVm = (SqlServerCpuVM)priteZaCommon.Helpers.TVIHelper.GetTVIChildVm(sqlServerVm, "SqlServerCpuVM");
                return cpuVm.Processes.TestWmiConnection();
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                return false;
            }
        }
    }
}
