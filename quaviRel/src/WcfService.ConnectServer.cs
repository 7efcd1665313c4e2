/*
 * Adds Azure SQL, PostgreSQL and MySQL servers to monitoring, switches per-server data collection
 * flags, and applies an edited servers XML document to the view models already running. Each
 * connect operation follows one order: check the name, check the connection count against
 * _maxConnections, verify the credentials, build a server view model with its own LogManager,
 * register it with _winService and the index manager, write it to the servers file with a
 * protected password, attach refresh handlers, then call Connect. The flag operations find the
 * live view model by server name and instance type and pass the flag on, and most of them log and
 * swallow exceptions. SaveServers stores and saves the new XML first and then copies its attribute
 * values onto matching live view models.
 */
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        #region Connect Server

        [OperationBehavior]
        public string RequestConnectAzureDb(string serverName, string dbName, string userName, string passWord)
        {
            return "todo";
        }

        /// <summary>
        /// Returns an empty string on success and readable error text otherwise, so callers must
        /// test for the empty string and not for an exception. Every exception is caught and turned
        /// into text.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestConnectAzureServer(string serverName, string userName, string passWord)
        {
            
            Console.WriteLine("Attempting to connect to requested azure server ");
            logger.Info("Starting RequestConnectAzureServer()");
            try
            {
                UseageWcf.AddFeatureUse("RequestConnectAzureServer");
                // The result object is only used to hold the licence-limit message returned below.
                ConnectionAttemptResult result = new ConnectionAttemptResult();
                if (string.IsNullOrEmpty(serverName))
                {
                    return "Server name required";
                }
                // The test uses >=, so with _maxConnections at 5 and five current connections the
                // request is refused and a sixth server is never added.
                if (_winService.CurrentConnections >= _maxConnections)
                {
                    result.Message = "Server License Connection Limit Reached ("+ _maxConnections + ")";
                    return result.Message;
                }

                // A null return means the credentials worked; any other value is treated as
                // failure text and appended to the message in the else branch.
                var err = await SqlDataAccess.VerifyAzureConnection(serverName, userName, passWord);

                if (err == null)
                {
                    // Connect OK  
                    try
                    {
                        // A fresh GUID is made for every connect request and written to the
                        // servers file as this server's identifier string.
                        Guid serverGuid = Guid.NewGuid();
                        string stringGuid = serverGuid.ToString();

                        // Each new server gets its own LogManager rather than sharing one with
                        // other servers.
                        LogManager logManager = new LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry);
                        // The view model is built with the plain password; the variable is only
                        // replaced by its protected form further down, after this object already
                        // holds the plain value it needs to connect.
                        AzureServerVM serverVm = new AzureServerVM(serverName, userName, passWord, DefaultRefreshInterval, _appDataFolder, logManager, null, true);
                        // Newly added servers always start with a one-minute background sampling
                        // interval.
                        serverVm.BackgroundSamplingIntervalMinutes = 1;

                        // The server joins the monitored list and the index manager before the
                        // file is written and before Connect runs, so both already see it while it
                        // connects.
                        _winService.InsertNewServerIntoList(serverVm);
                        SyncSqlServersToIndexManager();

                        // protect password
                        if (!string.IsNullOrEmpty(passWord))
                        {
                            // Only the copy written to the servers file is protected; an empty or
                            // null password is written unchanged.
                            passWord = Helper.ProtectPw(passWord, k1, k2);
                        }

                        // AddServerToFile returns the XML element it created, and keeping it on
                        // ServerElement ties this view model to its entry in the file.
                        serverVm.ServerElement = _winService.AddServerToFile(serverName, stringGuid, userName, passWord, InstanceType.AzureSqlServer, DefaultRefreshInterval);

                        // Attach event handlers
                        serverVm.DataRefreshed += _winService.HandleMonitoredAzureServerVmRefresh;
                        // The handlers are attached before Connect so that the first refresh
                        // events raised during connection reach _winService.
                        serverVm.RefreshStopped += _winService.HandleMonitoredAzureServerVmRefreshStopped;
                        serverVm.RefreshStarted += _winService.HandleMonitoredAzureServerVmRefreshStarted;

                        // Start refreshing data
                        await serverVm.Connect();

                        // Children are only read after Connect has finished. Each AzureDbVM child
                        // gets the extended-event handler, and children of any other type are
                        // skipped.
                        Parallel.ForEach(serverVm.Children, db =>
                        {
                            if (db is AzureDbVM)
                            {
                                ((AzureDbVM)db).ExEventRaised += ExEvents_ExEventRaised;
                            }
                        });

                        Console.WriteLine("Complete new azure server connection OK");
                        logger.Info("Complete new azure server connection OK");
                        return "";
                    }
                    catch (Exception e)
                    {
                        // Reached when a step after verification throws; the list entry and file
                        // entry added earlier stay in place, and the error also goes through
                        // ProcessException.
                        string error = "Error adding new azure server after it was connected to OK\n" + e.ToString();
                        logger.Error(error);
                        ProcessException(e, error);
                        return error;
                    }
                }
                else
                {
                    // A failed verification is logged at Info level, not Error, and the server is
                    // neither listed nor written to file.
                    string error = "*COULD NOT CONNECT* to new azure server\n" + err;
                    Console.WriteLine(error);
                    logger.Info(error);
                    return error;
                }
            }
            catch (Exception ex)
            {
                // Covers failures before verification finishes, such as in AddFeatureUse or in the
                // verify call itself; unlike the inner catch it does not call ProcessException.
                string error = "Error adding new azure server\n" + ex.ToString();
                logger.Error(error);
                Console.WriteLine(error);
                return error;
            }
        }



        /// <summary>
        /// Follows the same order and return rules as RequestConnectAzureServer, using the
        /// PostgreSQL verifier, PgServerVm, InstanceType.PostgreSql and the Pg refresh handlers.
        /// There is no per-database event wiring after Connect.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestConnectPgServer(string serverName, string userName, string passWord)
        {
            Console.WriteLine("Attempting to connect to requested Pg server");
            logger.Info("Starting RequestConnectPgServer()");
            try
            {
                UseageWcf.AddFeatureUse("RequestConnectPgServer");
                ConnectionAttemptResult result = new ConnectionAttemptResult();
                if (string.IsNullOrEmpty(serverName))
                {
                    return "Server name required";
                }
                if (_winService.CurrentConnections >= _maxConnections)
                {
                    result.Message = "Server License Connection Limit Reached (" + _maxConnections + ")";
                    return result.Message;
                }

                var err = await priteZaCommon.Helpers.PgDataAccess.VerifyConnectionAsync(serverName, userName, passWord);

                if (err == null)
                {
                    // Connect OK  
                    try
                    {
                        Guid serverGuid = Guid.NewGuid();
                        string stringGuid = serverGuid.ToString();

                        LogManager logManager = new LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry);

                        // The two empty strings and the trailing booleans are passed in the same
                        // positions as in the MySQL path below.
                        var serverVm = new PgServerVm(serverName, userName, passWord, "", "", 
                            DefaultRefreshInterval, _appDataFolder, logManager, null, true, true);

                        serverVm.BackgroundSamplingIntervalMinutes = 1;

                        _winService.InsertNewServerIntoList(serverVm);
                        SyncSqlServersToIndexManager();

                        // protect password
                        if (!string.IsNullOrEmpty(passWord))
                        {
                            passWord = Helper.ProtectPw(passWord, k1, k2);
                        }

                        // The server is recorded in the file as InstanceType.PostgreSql with the
                        // default refresh interval.
                        serverVm.ServerElement = _winService.AddServerToFile(serverName, stringGuid, userName, passWord, InstanceType.PostgreSql, DefaultRefreshInterval);

                        // Attach event handlers
                        serverVm.DataRefreshed += _winService.HandleMonitoredPgServerVmRefresh;
                        serverVm.RefreshStopped += _winService.HandleMonitoredPgServerVmRefreshStopped;
                        serverVm.RefreshStarted += _winService.HandleMonitoredPgServerVmRefreshStarted;

                        // Start refreshing data
                        await serverVm.Connect();

                        Console.WriteLine("Complete new pg server connection OK");
                        logger.Info("Complete new pg server connection OK");
                        return "";
                    }
                    catch (Exception e)
                    {
                        string error = "Error adding new pg server after it was connected to OK\n" + e.ToString();
                        logger.Error(error);
                        ProcessException(e, error);
                        return error;
                    }
                }
                else
                {
                    string error = "*COULD NOT CONNECT* to new pg server\n" + err;
                    Console.WriteLine(error);
                    logger.Info(error);
                    return error;
                }
            }
            catch (Exception ex)
            {
                string error = "Error adding new pg server\n" + ex.ToString();
                logger.Error(error);
                Console.WriteLine(error);
                return error;
            }
        }

        /// <summary>
        /// Follows the same order and return rules as the PostgreSQL path, using the MySQL
        /// verifier, MySqlServerVm, InstanceType.MySql and the MySql refresh handlers.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestConnectMySqlServer(string serverName, string userName, string passWord)
        {
            Console.WriteLine("Attempting to connect to requested MySql server");
            logger.Info("Starting RequestConnectMySqlServer()");
            try
            {
                UseageWcf.AddFeatureUse("RequestConnectMySqlServer");
                ConnectionAttemptResult result = new ConnectionAttemptResult();
                if (string.IsNullOrEmpty(serverName))
                {
                    return "Server name required";
                }
                if (_winService.CurrentConnections >= _maxConnections)
                {
                    result.Message = "Server License Connection Limit Reached (" + _maxConnections + ")";
                    return result.Message;
                }

                // As in the other paths, a null return means the connection test passed.
                var err = await priteZaCommon.Helpers.MySqlDataAccess.VerifyConnectionAsync(serverName, userName, passWord);
                if (err == null)
                {
                    // Connect OK  
                    try
                    {
                        Guid serverGuid = Guid.NewGuid();
                        string stringGuid = serverGuid.ToString();

                        LogManager logManager = new LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry);

                        var serverVm = new MySqlServerVm(serverName, userName, passWord, "", "", 
                            DefaultRefreshInterval, _appDataFolder, logManager, null, true, true);

                        serverVm.BackgroundSamplingIntervalMinutes = 1;

                        _winService.InsertNewServerIntoList(serverVm);
                        SyncSqlServersToIndexManager();

                        // protect password
                        if (!string.IsNullOrEmpty(passWord))
                        {
                            passWord = Helper.ProtectPw(passWord, k1, k2);
                        }

                        serverVm.ServerElement = _winService.AddServerToFile(serverName, stringGuid, userName, passWord, InstanceType.MySql, DefaultRefreshInterval);

                        // Attach event handlers
                        serverVm.DataRefreshed += _winService.HandleMonitoredMySqlServerVmRefresh;
                        serverVm.RefreshStopped += _winService.HandleMonitoredMySqlServerVmRefreshStopped;
                        serverVm.RefreshStarted += _winService.HandleMonitoredMySqlServerVmRefreshStarted;

                        // Start refreshing data
                        await serverVm.Connect();

                        Console.WriteLine("Complete new MySql server connection OK");
                        logger.Info("Complete new MySql server connection OK");
                        return "";
                    }
                    catch (Exception e)
                    {
                        string error = "Error adding new MySql server after it was connected to OK\n" + e.ToString();
                        logger.Error(error);
                        ProcessException(e, error);
                        return error;
                    }
                }
                else
                {
                    string error = "*COULD NOT CONNECT* to new MySql server\n" + err;
                    Console.WriteLine(error);
                    logger.Info(error);
                    return error;
                }
            }
            catch (Exception ex)
            {
                string error = "Error adding new MySql server\n" + ex.ToString();
                logger.Error(error);
                Console.WriteLine(error);
                return error;
            }
        }



        #endregion

        #region Full trace, cpu purpose, wait purpose flags

        /// <summary>
        /// Sets user interest on the view model for this name and type; the null-conditional call
        /// makes an unknown server a silent no-op.
        /// </summary>
        [OperationBehavior]
        public void SetFlagUserInterest(string serverName, InstanceType instanceType = InstanceType.SqlServer)
        {
            try
            {
                GetControllableServerObjectVm(serverName, instanceType)?.SetUserInterest();
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// DateTime.Now marks that waits were asked for just now, and DateTime.MinValue clears the
        /// request. Only AzureSqlDb and SqlServer are handled; any other type, or a name with no
        /// matching view model, does nothing. There is no try block, so an exception reaches the
        /// caller.
        /// </summary>
        public void SetServerWaitRequest(string server, bool enable, InstanceType instanceType)
        {
            UseageWcf.AddFeatureUse("SetServerWaitRequest");
            if (instanceType == InstanceType.AzureSqlDb)
            {
                // For Azure databases the single instance string holds both the server and the
                // database name, and TVIHelper splits it into the two parts.
                var azureDbVm = GetAzureDbVm(TVIHelper.GetAzServerNameFromInstance(server), TVIHelper.GetAzDbNameFromInstance(server));
                if (azureDbVm != null)
                    azureDbVm.LastTimeWaitsRequested = (enable ? DateTime.Now : DateTime.MinValue);
            }
            else if (instanceType == InstanceType.SqlServer)
            {
                var svm = GetSqlServerVm(server);  // retrieve serverVm
                if (svm != null)
                    svm.LastTimeWaitsRequested = (enable ? DateTime.Now : DateTime.MinValue);
            }
        }

        /// <summary>
        /// Only SqlServer instances return data. Any other type returns null, and so does an
        /// unknown server, because ss is null and the exception raised on reading ServerModel is
        /// caught and logged.
        /// </summary>
        public List<WaitTotal> GetTotalWaits(string serverName, InstanceType instanceType = InstanceType.SqlServer)
        {
            try
            {
                if (instanceType == InstanceType.SqlServer)
                {
                    SqlServerVM ss = GetSqlServerVm(serverName);
                    return ss.ServerModel.ListTotalWaits;
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Passed straight to _winService with no exception handling in this method.
        /// </summary>
        public void SetServerFullTextRequest(string serverName, bool enable)
        {
            _winService.SetServerFullTextRequest(serverName, enable);
        }

        [OperationBehavior]
        public void SetFlagIncludeQueryFullQueryText(string serverName, bool isEnabling, InstanceType instanceType = InstanceType.SqlServer)
        {
            Console.WriteLine("SetFlagIncludeQueryFullQueryText() for " + serverName);

            try
            {
                if (instanceType == InstanceType.SqlServer)
                {
                    SqlServerVM ss = GetSqlServerVm(serverName);
                    // The null-conditional applies only to this call. The next call checks ss
                    // itself.
                    ss?.SetIncludeQueryFullQueryText(isEnabling);

                    // Turning full query text on also keeps session details refreshing, while
                    // turning it off leaves session-detail interest as it was.
                    if (isEnabling)
                    {
                        if (ss != null)
                            ss.SetUserSessionDetailInterest();  // keep refreshing session details
                    }

                }
                else if (instanceType == InstanceType.AzureSqlDb)
                {
                    // The Azure instance name is split into server and database before lookup; if
                    // either part does not match, azDbVm is null and nothing changes.
                    string azServerName = TVIHelper.GetAzServerNameFromInstance(serverName);
                    string dbName = TVIHelper.GetAzDbNameFromInstance(serverName);
                    var azDbVm = GetAzureDbVm(azServerName, dbName);
                    azDbVm?.SetIncludeQueryFullQueryText(isEnabling);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Server Name: " + serverName);
            }

            Console.WriteLine("Complete SetFlagIncludeQueryFullQueryText() for " + serverName);
        }

        /// <summary>
        /// There is no null check, so an unknown server name causes a NullReferenceException, which
        /// is logged and passed to ProcessException.
        /// </summary>
        [OperationBehavior]
        public void SetFlagIncludeDriveCounters(string serverName, bool flag)
        {
            Console.WriteLine("SetFlagIncludeDriveCounters() for " + serverName);

            try
            {
                SqlServerVM ss = GetSqlServerVm(serverName);
                ss.SetIncludeDriveCounters(flag);
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Leaves drive counters switched on for the server, forces a perfmon refresh when counters
        /// exist, and returns a dictionary with the keys "logical" and "physical". If a step
        /// throws, whatever was added so far is returned: for example, a failure in
        /// GetPhysicalDriveCounters gives a dictionary holding only "logical".
        /// </summary>
        [OperationBehavior]
        public Dictionary<string, List<DriveCounters>> RequestDriveCounters(string serverName)
        {
            UseageWcf.AddFeatureUse("RequestDriveCounters");
            Console.WriteLine("RequestDriveCounters() for " + serverName);

            var driveCounts = new Dictionary<string, List<DriveCounters>>();
            try
            {
                SqlServerVM serverVm = GetSqlServerVm(serverName);

                // The flag is set before the refresh so that the forced fetch includes drive
                // counters.
                serverVm.SetIncludeDriveCounters(true);
                // Force immediate fetch
                if (serverVm.ServerModel.PerfmonCounters != null)
                {
                    serverVm.ServerModel.PerfmonCounters.Refresh();
                }
                driveCounts.Add("logical", GetLogicalDriveCounters(serverVm.ServerModel));
                driveCounts.Add("physical", GetPhysicalDriveCounters(serverVm.ServerModel));
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }

            return driveCounts;
        }

        [OperationBehavior]
        public void SetFlagIncludeCpuData(string serverName, bool flag)
        {
            Console.WriteLine("SetFlagIncludeCpuData() for " + serverName);
            try
            {
                SqlServerVM serverVm = GetSqlServerVm(serverName);
                // The CPU child is found by its type name string. When no such child exists the
                // cast gives null and the null-conditional skips the call.
                SqlServerCpuVM cpuVm = (SqlServerCpuVM)TVIHelper.GetTVIChildVm(serverVm, "SqlServerCpuVM");
                cpuVm?.Processes.SetIncludeCpuData(flag);
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Tries a SQL Server database first and falls back to Azure only when none is found. The
        /// Azure branch does not use flag; it only marks that database for refreshing.
        /// </summary>
        [OperationBehavior]
        public void SetFlagIncludeDatabaseMetrics(string serverName, string databaseName, bool flag)
        {
            Console.WriteLine("SetFlagIncludeDatabaseMetrics() for " + serverName + ", " + databaseName);

            try
            {
                SqlDbVM db = GetSqlDbVm(serverName, databaseName);
                if (db != null)
                {
                    db.SetIncludeDatabaseMetrics(flag);
                }
                else
                {
                    var azureDbVm = GetAzureDbVm(serverName, databaseName);
                    azureDbVm?.AzureDb.MarkAsNeedsRefreshing();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }
        #endregion

        #region Deal with SQL Servers meta data XML file

        /// <summary>
        /// The new XML replaces the service copy and is saved to disk before any values are
        /// applied, so the file is stored even when applying them fails part way.
        /// </summary>
        [OperationBehavior]
        public void SaveServers(ServersMeta servers)
        {
            UseageWcf.AddFeatureUse("SaveServers");
            Console.WriteLine("SaveServers() ServersXmlFile");
            logger.Info("SaveServers() ServersXmlFile");
            _winService.ServersXmlFile = servers.ServersXMLFile;
            _winService.SaveServersXmlFile();

            // Update rest of settings
            try
            {
                // Matches SQL Server entries under either the short type "sql" or the enum name,
                // in name order. A Server element without a Type attribute throws here, which ends
                // the whole update in the outer catch.
                var serversList = from server in _winService.ServersXmlFile.Descendants("Server")
                                  where (server.Attribute("Type").Value == "sql" 
                                    || server.Attribute("Type").Value == InstanceType.SqlServer.ToString())
                                  orderby server.Attribute("Name").Value
                                  select server;
                foreach (var serverInList in serversList)
                {
                    // Only servers that already have a live view model are updated; the rest are
                    // reported on the console further down.
                    SqlServerVM serverVm= GetSqlServerVm(serverInList.Attribute("Name").Value);
                    if (serverVm != null)
                    {
                        // Intervals below 2 are raised to 2, so "0" or "1" becomes 2 and "30"
                        // stays 30. The value is set on both the model and the view model so that
                        // they match.
                        int refreshSeconds = int.Parse(serverInList.Attribute("RefreshInterval").Value);
                        if (refreshSeconds < 2)
                        {
                            refreshSeconds = 2;
                        }
                        serverVm.ServerModel.RefreshIntervalSecs = refreshSeconds;
                        serverVm.RefreshIntervalSecs = refreshSeconds;
                        // Required attributes are read with .Value and int.Parse or bool.Parse, so
                        // a missing or non-numeric value throws and skips every server after this
                        // one.
                        serverVm.ServerModel.QueryTimeoutSeconds = (int.Parse(serverInList.Attribute("QueryTimeoutSeconds").Value));
                        serverVm.ServerModel.RetryConnectionMinutes = (int.Parse(serverInList.Attribute("RetryConnectionMinutes").Value));
                        // Optional attributes go through TryReadServerAttribute with a default.
                        // The ToUpper comparison accepts "true", "True" or "TRUE", and any other
                        // text gives false.
                        serverVm.ServerModel.PerfmonInstanceOveride = Helper.TryReadServerAttribute(serverInList, "PerfmonInstanceOveride", "");
                        serverVm.ServerModel.DetectDeadlockDetails = Helper.TryReadServerAttribute(serverInList, "DetectDeadlockDetails", "true").ToUpper() == "TRUE";
                        serverVm.AllowClientHeavyServiceQueries = Helper.TryReadServerAttribute(serverInList, "AllowClientHeavyQueries", "true").ToUpper() == "TRUE";
                        serverVm.WriteToLog = bool.Parse(serverInList.Attribute("WriteToLog").Value);


                        serverVm.ServerModel.BackgroundSamplingIntervalMinutes = (int.Parse(serverInList.Attribute("BackgroundSamplingIntervalMinutes").Value));
                        serverVm.IsStoppedByUser = (bool.Parse(serverInList.Attribute("StoppedByUser").Value));

                        serverVm.MaintWindowDailyStartTime = serverInList.Attribute("MaintWindowDailyStartTime").Value;
                        serverVm.MaintWindowDailyDurationHours = int.Parse(serverInList.Attribute("MaintWindowDailyDurationHours").Value);

                        serverVm.MaintWindowWeeklyDay = serverInList.Attribute("MaintWindowWeeklyDay").Value;
                        serverVm.MaintWindowWeeklyStartTime = serverInList.Attribute("MaintWindowWeeklyStartTime").Value;
                        serverVm.MaintWindowWeeklyDurationHours = int.Parse(serverInList.Attribute("MaintWindowWeeklyDurationHours").Value);
                        serverVm.MasterEnableAlerts = (bool.Parse(serverInList.Attribute("EnableAlerts").Value));

                        // The snooze end is first set to now, so a missing attribute, or one that
                        // fails to parse, leaves snooze ending at the current time. The attribute
                        // must match yyyyMMddHHmmss exactly under the invariant culture.
                        try
                        {
                            if (serverVm.AlerterVm != null)
                            {
                                // default to today if nothing in xml
                                serverVm.AlerterVm.SnoozeEndDt = DateTime.Now;

                                if (serverInList.Attribute("AlertsSnoozeTime") != null)
                                {
                                    serverVm.AlerterVm.SnoozeEndDt = DateTime.ParseExact(serverInList.Attribute("AlertsSnoozeTime").Value, "yyyyMMddHHmmss",
                                        System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        catch (Exception error)
                        {
                           // A bad snooze value is only logged, and the loop continues with the
                           // next server.
                           logger.Error(error, "Snooze format error: " + serverInList.Attribute("AlertsSnoozeTime").Value);
                        }
                    }
                    else
                    {
                        // A server in the file with no running view model is reported on the
                        // console and otherwise skipped.
                        Console.WriteLine("Cant find SqlServerVm: " + serverInList.Attribute("Name").Value);
                    }
                }

                // Azure
                var AzureServersList = from server in _winService.ServersXmlFile.Descendants("Server")
                                       where server.Attribute("Type").Value == "azure" || server.Attribute("Type").Value == InstanceType.AzureDatabase.ToString()
                                       orderby server.Attribute("Name").Value
                                       select server;
                // Azure entries match the type "azure" or the AzureDatabase enum name, and
                // UpdatePropsFromXml reads each element's settings itself.
                foreach (var server in AzureServersList)
                {
                    AzureServerVM serverVm = GetAzureServerVm(server.Attribute("Name").Value);
                    if (serverVm != null)
                    {
                        serverVm.UpdatePropsFromXml(server);
                    }
                    else
                    {
                        Console.WriteLine("Cant find SqlServerVm: " + server.Attribute("Name").Value);
                    }
                }

                // MySql
                var mySqlList = from server in _winService.ServersXmlFile.Descendants("Server")
                                where server.Attribute("Type").Value == InstanceType.MySql.ToString()
                                orderby server.Attribute("Name").Value
                                select server;
                // MySQL entries match only the MySql enum name, and ConfHelper copies the
                // element's settings onto the view model.
                foreach (var serverInList in mySqlList)
                {
                    MySqlServerVm serverVm = GetMySqlServerVm(serverInList.Attribute("Name").Value);
                    if (serverVm != null)
                    {
                        ConfHelper.SetMySqlServerVmFromXElement(serverVm, serverInList);
                    }
                    else
                    {
                        Console.WriteLine("Cant find MySqlServerVm: " + serverInList.Attribute("Name").Value);
                    }
                }

            }
            catch (Exception error)
            {
                // One exception from any of the three loops stops all remaining updates; the XML
                // saved at the start of this method is kept.
                string desc = "SaveServers() ServersXmlFile";
                logger.Error(error);
                ProcessException(error, desc);
            }

            // Logged whether or not the updates succeeded, because the catch above does not
            // return.
            logger.Info("Done SaveServers() ServersXmlFile");
        }
        #endregion
    }

}
