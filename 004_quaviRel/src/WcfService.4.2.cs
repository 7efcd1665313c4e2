using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.Channel.Implementation;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using Newtonsoft.Json;
using priteZaCommon.Vm.TableParts;
using priteZaCommon.Vm.Getters;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;
using priteZaCommon.AlertObjects;
using Microsoft.Data.SqlClient;
using priteZaCommon.Services;
using System.Security.Cryptography;
using priteZaCommon.DTO.Pbi;
using priteZaCommon.Vm.TableParts.WhoIsActive;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        [OperationBehavior]
        public async Task<ServiceOptions> RequestServiceOptions()
        {
            UseageWcf.AddFeatureUse("RequestServiceOptions");
            Console.WriteLine("RequestServiceOptions()");
            
            var so = new ServiceOptions();
            try
            {
                so.DefaultQueryTimeout = int.Parse(_config.AppSettings.Settings["DefaultQueryTimeout"].Value);
                so.DefaultRetryConnectionMinutes = int.Parse(_config.AppSettings.Settings["DefaultRetryConnectionMinutes"].Value);
                so.DefaultSampleInterval = int.Parse(_config.AppSettings.Settings["DefaultSampleInterval"].Value);
                so.LogExePlanThresholdSeconds = int.Parse(_config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value);
                so.EnableSsl = bool.Parse(_config.AppSettings.Settings["EnableSsl"].Value);
                so.LogFolder = _config.AppSettings.Settings["LogFolder"].Value;
                so.TotalLogsMaxSizeMb = int.Parse(_config.AppSettings.Settings["TotalLogsMaxSizeMb"].Value);
                so.IndividualLogMaxSizeMb = int.Parse(_config.AppSettings.Settings["IndividualLogMaxSizeMb"].Value);
                so.ReportErrors = bool.Parse(_config.AppSettings.Settings["ReportErrors"].Value);
                so.SmtpCc = _config.AppSettings.Settings["SmtpCc"].Value;
                so.SmtpPassword = _config.AppSettings.Settings["SmtpPassword"].Value;
                so.SmtpPort = _config.AppSettings.Settings["SmtpPort"].Value;
                so.SmtpServer = _config.AppSettings.Settings["SmtpServer"].Value;
                so.SmtpTo = _config.AppSettings.Settings["SmtpTo"].Value;
                so.SmtpUser = _config.AppSettings.Settings["SmtpUser"].Value;
                so.EmailFrom = _config.AppSettings.Settings["EmailFrom"].Value;
                so.GroupAlertsEmail = bool.Parse(_config.AppSettings.Settings["GroupAlertsEmail"].Value);
                so.SendGridKey = _config.AppSettings.Settings["SendGridApiKey"].Value; 
                so.SlackChannel = _config.AppSettings.Settings["SlackChannel"].Value;
                so.SlackUrl = _config.AppSettings.Settings["SlackUrl"].Value;
                so.SlackUserName = _config.AppSettings.Settings["SlackUserName"].Value;
                so.SlackIncludeMinor = bool.Parse(_config.AppSettings.Settings["SlackIncludeMinor"].Value);
                so.SlackSendSummary = bool.Parse(_config.AppSettings.Settings["SlackSendSummary"].Value);
                so.PagerDutyIntegrationKey = _config.AppSettings.Settings["PagerDutyIntegrationKey"].Value;
                so.WebProxyUrl = _config.AppSettings.Settings["WebProxyUrl"].Value;
                so.WebProxyUserName = _config.AppSettings.Settings["WebProxyUserName"].Value;
                so.WebProxyPassword = _config.AppSettings.Settings["WebProxyPassword"].Value;
                so.AdminPw = _config.AppSettings.Settings["AdminPw"].Value;
                so.ReaderPw = _config.AppSettings.Settings["ReaderPw"].Value;
                so.JiraServerUrl = _config.AppSettings.Settings["JiraServerUrl"].Value;
                so.JiraUser = _config.AppSettings.Settings["JiraUser"].Value;
                so.JiraKey = _config.AppSettings.Settings["JiraKey"].Value;
                so.JiraProject = _config.AppSettings.Settings["JiraProject"].Value;
                so.JiraIssueType = _config.AppSettings.Settings["JiraIssueType"].Value;
                so.JiraAutoComplete = bool.Parse(_config.AppSettings.Settings["JiraAutoComplete"].Value);
                so.TeamsMajorAlertWebHookUrl = _config.AppSettings.Settings["TeamsMajorAlertWebHookUrl"].Value;
                so.TeamsMinorAlertWebHookUrl = _config.AppSettings.Settings["TeamsMinorAlertWebHookUrl"].Value;
                so.DefaultExEventSlowThresholdMs = int.TryParse(_config.AppSettings.Settings["DefaultExEventSlowThresholdMs"]?.Value, out var wcfThr) ? wcfThr : 1000;
                so.RequireExplicitGroupMembership = bool.Parse(_config.AppSettings.Settings["RequireExplicitGroupMembership"].Value);
                if (_config.AppSettings.Settings["AWSKey"] != null)
                {
                    so.AWSKey = _config.AppSettings.Settings["AWSKey"].Value;
                }
                if (_config.AppSettings.Settings["AWSSecretHash"] != null)
                {
                    so.AWSSecretHash = _config.AppSettings.Settings["AWSSecretHash"].Value;
                }
                if (_config.AppSettings.Settings["AWSRegion"] != null)
                {
                    so.AWSRegion = _config.AppSettings.Settings["AWSRegion"].Value;
                }
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            Console.WriteLine("Returning RequestServiceOptions();" + so.DefaultQueryTimeout.ToString());
            return so;
        }

        [OperationBehavior]
        public void SaveServiceOptions(ServiceOptions so)
        {
            UseageWcf.AddFeatureUse("SaveServiceOptions");
            Console.WriteLine("SaveServiceOptions()");
            try
            {
                _config.AppSettings.Settings["DefaultQueryTimeout"].Value = so.DefaultQueryTimeout.ToString();
                _config.AppSettings.Settings["DefaultRetryConnectionMinutes"].Value = so.DefaultRetryConnectionMinutes.ToString();
                _config.AppSettings.Settings["DefaultSampleInterval"].Value = so.DefaultSampleInterval.ToString();
                _config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value = so.LogExePlanThresholdSeconds.ToString();
                _config.AppSettings.Settings["LogFolder"].Value = so.LogFolder;
                UseageWcf.LogFolder = so.LogFolder;

                try
                {
                    if (_winService != null && _winService.ServerVmsList != null)
                    {
                        foreach (var treeViewItemVm in _winService.ServerVmsList)
                        {
                            if (treeViewItemVm is SqlServerVM ssVm)
                            {
                                ssVm.LogManager.LogFolder = so.LogFolder;
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
                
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
                _config.AppSettings.Settings["AWSKey"].Value = so.AWSKey;
                _config.AppSettings.Settings["AWSSecretHash"].Value = so.AWSSecretHash;
                _config.AppSettings.Settings["AWSRegion"].Value = so.AWSRegion;
                _config.Save(ConfigurationSaveMode.Modified);


            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            Console.WriteLine("Saved Service Options");
        }

     
        [OperationBehavior]
        public async Task<string> RequestServiceLog(string logType)
        {
            var s = "";
            UseageWcf.AddFeatureUse("RequestServiceInfoLog");
            Console.WriteLine("RequestServiceInfoLog()");
            string uri = _appDataFolder + @"\Server" + logType + "Log.txt";
            try
            {
                if (IsPathWithinFolder(uri, _appDataFolder + @"\"))
                {
                    s = priteZaCommon.Helper.ReadAllFileTextReadOnly(uri);
                    s = Helper.RemoveInvalidXMLChars(s);
                }
            }
            catch (Exception e)
            {
                var m = "RequestServiceLog(" + uri + ")," + e.Message;
                logger.Error(e);
                ProcessException(e, m);
            }

            if (string.IsNullOrEmpty(s))
            {
                s = "Log Empty.";
            }

            return s;
        }

        [OperationBehavior]
        public async Task<string> RequestConnectivityLog(string formattedServerName)
        {
            var s = "";
            UseageWcf.AddFeatureUse("RequestConnectivityLog");
            Console.WriteLine("RequestConnectivityLog()");
            string connectivityFolder = _appDataFolder + @"\ConnectivityLogs\";
            string uri = connectivityFolder + formattedServerName + ".log";
            try
            {
                if (IsPathWithinFolder(uri, connectivityFolder) && System.IO.File.Exists(uri))
                {
                    var raw = System.IO.File.ReadAllText(uri);
                    var testResult = Helper.TestSerialization<string>(raw, false);
                    if (testResult is Exception ex)
                    {
                        logger.Error(ex, "RequestConnectivityLog() - TestSerialization failed");
                    }

                    s = raw;
                }

            }
            catch (Exception e)
            {
                var m = "RequestConnectivityLog(" + uri + ")," + e.Message;
                logger.Error(e);
                ProcessException(e, m);
            }

            if (string.IsNullOrEmpty(s))
            {
                s = "Log Empty.";
            }

            return s;
        }


        [OperationBehavior]
        public void SaveSqlSettings(SqlServerOptions ss)
        {
            UseageWcf.AddFeatureUse("SaveSqlSettings");
            Console.WriteLine("SaveSqlSettings()");
            try
            {
                SqlServerVM ssVm = GetSqlServerVm(ss.Name);
                if (int.TryParse(ss.RefreshInterval, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "RefreshInterval", ss.RefreshInterval );
                    ssVm.RefreshIntervalSecs = int.Parse(ss.RefreshInterval);
                    ssVm.ServerModel.RefreshIntervalSecs = int.Parse(ss.RefreshInterval);
                }
                if (int.TryParse(ss.QueryTimeoutSeconds, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "QueryTimeoutSeconds", ss.QueryTimeoutSeconds );
                    ssVm.QueryTimeoutSeconds = int.Parse(ss.QueryTimeoutSeconds);
                }
                if (int.TryParse(ss.RetryConnectionMinutes, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "RetryConnectionMinutes", ss.RetryConnectionMinutes );
                    ssVm.RetryConnectionMinutes = int.Parse(ss.RetryConnectionMinutes);
                }
                if (int.TryParse(ss.BackgroundSamplingIntervalMinutes, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "BackgroundSamplingIntervalMinutes", ss.BackgroundSamplingIntervalMinutes );
                    ssVm.BackgroundSamplingIntervalMinutes = int.Parse(ss.BackgroundSamplingIntervalMinutes);
                }
                if (bool.TryParse(ss.WriteToLog, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "WriteToLog", ss.WriteToLog );
                    ssVm.WriteToLog = bool.Parse(ss.WriteToLog);
                }

                if (bool.TryParse(ss.DetectDeadlockDetails, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "DetectDeadlockDetails", ss.DetectDeadlockDetails );
                    ssVm.DetectDeadlockDetails = bool.Parse(ss.DetectDeadlockDetails);
                }

                if (bool.TryParse(ss.AllowClientHeavyQueries, out _))
                {
                    WriteServersFileAttribute( ss.Name, InstanceType.Sql.ToString(), "AllowClientHeavyQueries", ss.AllowClientHeavyQueries );
                    ssVm.AllowClientHeavyServiceQueries = bool.Parse(ss.AllowClientHeavyQueries);
                }

                this.SqlServerOptionsUpdated(ss);

            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            Console.WriteLine("Saved SqlSettings OK");
        }

        [OperationBehavior]
        public SqlServerOptions RequestSqlSettings(string serverName)
        {
            UseageWcf.AddFeatureUse("RequestSqlSettings");
            Console.WriteLine("RequestSqlSettings()");
            UseageWcf.AddFeatureUse("RequestSqlSettings");
            var ssVm = new SqlServerOptions();
            try
            {
                XElement xml = _winService.ServersXmlFile.Descendants("Server")
                             .Where(xml2 => xml2.Attribute("Name").Value == serverName)
                             .Where(xml2 => xml2.Attribute("Type").Value == "sql" ||
                                            xml2.Attribute("Type").Value == InstanceType.Sql.ToString())
                             .FirstOrDefault();
                if (xml != null)
                {
                    ssVm.Name = serverName;
                    ssVm.AllowClientHeavyQueries = xml.Attribute("AllowClientHeavyQueries").Value;
                    ssVm.BackgroundSamplingIntervalMinutes = xml.Attribute("BackgroundSamplingIntervalMinutes").Value;
                    ssVm.DetectDeadlockDetails = xml.Attribute("DetectDeadlockDetails").Value;
                    ssVm.QueryTimeoutSeconds = xml.Attribute("QueryTimeoutSeconds").Value;
                    ssVm.RefreshInterval = xml.Attribute("RefreshInterval").Value;
                    ssVm.RetryConnectionMinutes = xml.Attribute("RetryConnectionMinutes").Value;
                    ssVm.WriteToLog = xml.Attribute("WriteToLog").Value;
                    ssVm.MaintWindowDailyStartTime = xml.Attribute("MaintWindowDailyStartTime").Value;
                    ssVm.MaintWindowDailyDurationHours = int.Parse(xml.Attribute("MaintWindowDailyDurationHours").Value);
                    ssVm.MaintWindowWeeklyDay = xml.Attribute("MaintWindowWeeklyDay").Value;
                    ssVm.MaintWindowWeeklyStartTime = xml.Attribute("MaintWindowWeeklyStartTime").Value;
                    ssVm.MaintWindowWeeklyDurationHours = int.Parse(xml.Attribute("MaintWindowWeeklyDurationHours").Value);
                    ssVm.MasterEnableAlerts = bool.Parse(xml.Attribute("EnableAlerts").Value);

                }
            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            Console.WriteLine("Returning RequestSqlSettings()");
            return ssVm;
        }

        [OperationBehavior]
        public Dictionary<string, List<HistoryInstanceDate>> RequestHistoryAvailable()
        {
            UseageWcf.AddFeatureUse("RequestHistoryAvailable");
            Console.WriteLine("RequestHistoryAvailable()");
            var res = new Dictionary<string, List<HistoryInstanceDate>>();
            try
            {

                if (_config.AppSettings.Settings["LogFolder"] != null)
                {
                    var lm = new priteZaCommon.LogManager(
                        _config.AppSettings.Settings["LogFolder"].Value.ToString(),
                        priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"),
                        int.Parse(_config.AppSettings.Settings["TotalLogsMaxSizeMb"].Value),
                        int.Parse(_config.AppSettings.Settings["IndividualLogMaxSizeMb"].Value),
                        int.Parse(_config.AppSettings.Settings["LogExePlanThresholdSeconds"].Value),
                        UseageWcf.AITelemetry);
                    lm.PopulateAvailableLogs();
                    var logDbs = lm.LogDbs;
                    foreach (var l in lm.InstanceNames)
                    {
                        var dates = lm.GetInstanceDates(l);
                        res.Add(l, dates);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            Console.WriteLine("Returning RequestHistoryAvailable " + res.Count.ToString());
            return res;
        }

        [OperationBehavior]
        public async Task<HistoryDataBase> RequestHistoryData(string instanceName, InstanceType instanceType, List<int> requiredDates, DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null)
        {
            Console.WriteLine("RequestHistoryData()");
            try
            {

                var sqlHistory = new SqlServerHistoryVM(_LogManager);
                var sw = Stopwatch.StartNew();
                
                var historyDataBase = await sqlHistory.GetHistory(instanceName, instanceType, requiredDates, startTime, endTime, alertTime);
                sw.Stop();
                logger.Info(string.Format("RequestHistoryData got {0} data points in ", historyDataBase.ListAllConnections.Count) + sw.Elapsed.TotalSeconds.ToString() + " secs.");
                if (sw.Elapsed > UseageWcf.LongestHistoryLoadTime)
                {
                    UseageWcf.LongestHistoryLoadTime = sw.Elapsed;
                    UseageWcf.LongestHistoryLoadDays = requiredDates.Count;
                }
                
                var d = Useage.GetDefaultAIMetrics();
                d.Add("Dates.Count", requiredDates?.Count ?? 0);
                d.Add("Elapsed Seconds", sw.Elapsed.TotalSeconds);

                UseageWcf.AddFeatureUse("RequestHistoryData", null, d);
                
                Console.WriteLine("returning RequestHistoryData");
                return historyDataBase;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return null;
            }
        }


        [OperationBehavior]
        public async Task<List<SessionExePlan>> RequestExePlansByTimeAsync(string instanceName, DateTime sampleTime)
        {
            try
            {
                UseageWcf.AddFeatureUse("RequestExePlansByTime");
                Console.WriteLine("RequestExePlansByTime()");

                    var sqlExePlans = new List<SessionExePlan>();
                    var sqlHistory = new SqlServerHistoryVM(_LogManager);
                    var sw = new Stopwatch();
                    sw.Start();
                    sqlExePlans = await sqlHistory.LogManager.GetExePlansForSampleTime(instanceName, sampleTime);
                    sw.Stop();
                    Console.WriteLine("returning RequestExePlansByTime");
                    return sqlExePlans;

            }
            catch (Exception e)
            {
                logger.Error(e);
                return null;
            }
        }
        [OperationBehavior]
        public async Task<List<priteZaCommon.DTO.Sql.File>> RequestDrivesFileIoSnapshot( string instanceName, DateTime sampleTime, string drive)
        {
            try
            {
                    UseageWcf.AddFeatureUse("RequestDrivesFileIoSnapthot");
                    Console.WriteLine("RequestDrivesFileIoSnapthot()");
                    var files = new List<priteZaCommon.DTO.Sql.File>();
                    var sqlHistory = new SqlServerHistoryVM(_LogManager);
                    var sw = new Stopwatch();
                    sw.Start();
                    files = await sqlHistory.LogManager.GetDrivesFileIoSnapthot(instanceName, sampleTime, drive);
                    sw.Stop();
                    
                    Console.WriteLine("returning RequestDrivesFileIoSnapshot. Count:  " + files.Count.ToString());
                    return files;

            }
            catch (Exception e)
            {
                logger.Error(e);
                return null;
            }
        }

        private static bool IsPathWithinFolder(string path, string folder)
        {
            var fullPath = Path.GetFullPath(path);
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        public bool TestWmiConnection(string serverName)
        {
            UseageWcf.AddFeatureUse("TestWmiConnection");
            try
            {
                var child = (SqlServerVM)GetSqlServerVm(serverName);
                var sgStatesVM = (SqlServerCpuVM)priteZaCommon.Helpers.TVIHelper.GetTVIChildVm(child, "SqlServerCpuVM");
                return sgStatesVM.Processes.TestWmiConnection();
            }
            catch (Exception e)
            {
                logger.Error(e);
                return false;
            }
        }
    }
}
