using Microsoft.ApplicationInsights;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.Azure;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.mySql;
using priteZaCommon.pg;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        #region Public Stuff

        public void AzureServerRefreshed(AzureServerRegeristeredEventArgs args)
        {
            string serverName = args.AzureServerVm.Name;
            if (args.AzureServerVm == null)
            {
                return;
            }

            try
            {
                // build new status response
                AzureServerStatusResponse newResponse = GenerateAzureServerStatusResponse(serverName);

                lock (_currentStatusResponsesLock)
                {

                    if (!_currentAzureServerStatusResponses.TryGetValue(serverName, out AzureServerStatusResponse prevResponse))
                    {
                        _currentAzureServerStatusResponses.Add(serverName, newResponse);
                    }
                    else
                    {
                        _currentAzureServerStatusResponses[serverName] = newResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public void AzureServerStopped(AzureServerRegeristeredEventArgs args)
        {
            string serverName = args.AzureServerVm.Name;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                     {
                         ICommunicationObject cc = sub.ServerRefreshCallBack as ICommunicationObject;
                         if (cc.State == CommunicationState.Opened)
                         {
                             logger.Info("Broadcasting server STOP: " + serverName);
                             sub.ServerRefreshCallBack.OnAzureServerStopped(serverName, DateTime.Now);
                         }
                         else
                         {
                             logger.Info($"Service callback state is not open ({cc.State}), so removing subscriber from server.");
                             toRemove = sub;
                         }
                     }
                    );
                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        public void AzureServerStarted(AzureServerRegeristeredEventArgs args)
        {
            string serverName = args.AzureServerVm.Name;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                    {
                        ICommunicationObject cc = sub.ServerRefreshCallBack as ICommunicationObject;
                        if (cc.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting server START: " + serverName);
                            sub.ServerRefreshCallBack.OnAzureServerStarted(serverName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info($"Service callback state is not open ({cc.State}), so removing subscriber from server.");
                            toRemove = sub;
                        }
                    }
                   );
                    
                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        public void AzureDbRefreshed(AzureDbRegeristeredEventArgs args)
        {
            if (_winService == null)
                return;

            if (args.AzureDbVm == null)
            {
                return;
            }

            try
            {
                string azureServerName = args.AzureDbVm.ParentAzureServerVM.Name;
                string fullyQualifiedDbName = args.AzureDbVm.AzureDb.FullyQualifiedDbName;
                string dbName = args.AzureDbVm.DbName;
                long starting = GC.GetTotalMemory(false);

                // build new status response
                AzureDbStatusResponse newResponse = GenerateAzureDbStatusResponse(azureServerName, dbName);

                lock (_currentStatusResponsesLock)
                {
                    if (!_currentAzureDbStatusResponses.TryGetValue(fullyQualifiedDbName, out AzureDbStatusResponse prevResponse))
                    {
                        _currentAzureDbStatusResponses.Add(fullyQualifiedDbName, newResponse);
                    }
                    else
                    {
                        _currentAzureDbStatusResponses[fullyQualifiedDbName] = newResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public void AzureDbStopped(AzureDbRegeristeredEventArgs args)
        {
            string instanceName = args.AzureDbVm.AzureDb.InstanceName;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                    {
                        ICommunicationObject cc = sub.ServerRefreshCallBack as ICommunicationObject;
                        if (cc.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting Azure DB STOP: " + instanceName);
                            sub.ServerRefreshCallBack.OnAzureDbStopped(instanceName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info($"Service callback state is not open ({cc.State}), so removing subscriber from server.");
                            toRemove = sub;
                        }
                    }
                   );
                    
                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        public void AzureDbStarted(AzureDbRegeristeredEventArgs args)
        {
            string instanceName = args.AzureDbVm.AzureDb.InstanceName;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ToList().ForEach(delegate (SecureSubscriber sub)
                   {
                       ICommunicationObject cc = sub.ServerRefreshCallBack as ICommunicationObject;
                       if (cc.State == CommunicationState.Opened)
                       {
                           logger.Info("Broadcasting Azure DB START: " + instanceName);
                           sub.ServerRefreshCallBack.OnAzureDbStarted(instanceName, DateTime.Now);
                       }
                       else
                       {
                           _subscribers.Remove(sub);
                       }
                   }
                  );

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        public void PgServerRefreshed(PgServerRegeristeredEventArgs args)
        {
            if (_winService == null)
                return;

            if (args.PgServerVm == null)
            {
                return;
            }

            try
            {

                string pgServerName = args.PgServerVm.Name;

                // build new status response
                PgServerStatusResponse newResponse = GeneratePgServerStatusResponse(args.PgServerVm);

                lock (_currentStatusResponsesLock)
                {
                    if (!_currentPgStatusResponses.TryGetValue(pgServerName, out PgServerStatusResponse prevResponse))
                    {
                        _currentPgStatusResponses.Add(pgServerName, newResponse);
                    }
                    else
                    {
                        _currentPgStatusResponses[pgServerName] = newResponse;
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public void MySqlServerRefreshed(MySqlServerRegeristeredEventArgs args)
        {
            if (_winService == null)
                return;

            if (args.MySqlServerVm == null)
            {
                return;
            }

            try
            {

                string mysqlServerName = args.MySqlServerVm.Name;

                // build new status response
                MySqlServerStatusResponse newResponse = GenerateMySqlServerStatusResponse(args.MySqlServerVm);

                lock (_currentStatusResponsesLock)
                {
                    if (!_currentMySqlStatusResponses.TryGetValue(mysqlServerName, out MySqlServerStatusResponse prevResponse))
                    {
                        _currentMySqlStatusResponses.Add(mysqlServerName, newResponse);
                    }
                    else
                    {
                        _currentMySqlStatusResponses[mysqlServerName] = newResponse;
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public void SqlServerOptionsUpdated(SqlServerOptions ss)
        {
            UseageWcf.AddFeatureUse("SqlServerOptionsUpdated");

            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                    {
                        sub.ServerRefreshCallBack.OnSqlServerSettingsUpdate(ss, DateTime.Now);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        public void IndexJobStatusChange(IndexJob job)
        {
            UseageWcf.AddFeatureUse("IndexJobStatusChange");

            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                    {
                        sub.ServerRefreshCallBack.OnIndexJobStatusChange(job);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        #endregion Public Stuff

        #region Service Virtual Function Implementation

        // subscribe to updates
        public async Task<string> Subscribe(string username, string pw, bool pwIsPlain, string assemblyVersion, List<string> WinPrincipals = null)
        {
            System.Console.WriteLine("Client (version: " + assemblyVersion + ") attempting to Subscribe...");
            UseageWcf.AddFeatureUse("Subscribe");

            try
            {
                int majorVersion = int.Parse(assemblyVersion.Substring(0, 1));
                if (majorVersion > AssemblyMajorVersion)
                {
                    return $"Client version ({majorVersion}) does not match server version ({AssemblyMajorVersion})";
                }

                // decrypt pw
                if (!pwIsPlain)
                {
                    pw = priteZaCommon.Helper.StringDecode(pw);
                }

                bool authenticated = false;
                bool authorized = false;
                if (username == "Administrator")
                {
                    string adminPw = _config.AppSettings.Settings["AdminPw"].Value;
                    if (pw == adminPw)
                    {
                        authenticated = true;
                        authorized = true;
                    }
                }
                else if (username == "Reader")
                {
                    string readerPw = _config.AppSettings.Settings["ReaderPw"].Value;
                    if (pw == readerPw)
                    {
                        authenticated = true;
                    }
                }

                if (!authenticated)
                {
                    return "Login/Password Error";
                }

                if (UseageWcf.DemoExpired)
                {
                    return "Server demo has expired!";
                }

                // set subscriber's allowed principals
                List<ServerGroup> allGroups = _TriggerManager.GetServerGroups(WinPrincipals).Result;
                List<string> sgs = new List<string>();
                foreach (var item in allGroups)
                {
                    sgs.Add(item.name);
                }

                IServerRefreshCallBack callback = OperationContext.Current.GetCallbackChannel<IServerRefreshCallBack>();
                lock (_subscribers)
                {
                    if (!_subscribers.Select(x => x.ServerRefreshCallBack).Contains(callback))
                    {
                        SecureSubscriber subscriber = new SecureSubscriber(callback, authorized, sgs);
                        _subscribers.Add(subscriber);
                        (callback as ICommunicationObject).Faulted += IServerRefreshCallBack_Faulted;
                    }
                }

                // setup servers sampling/refresh
                if (_subscribers.Count > 0)
                {
                    HasClients = true;
                    _winService.SetServersToNormalSampling();
                }

                string address = (OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty).Address;
                string msg = "Complete Subscribing OK for " + address;
                System.Console.WriteLine(msg);
                logger.Info(msg);

                return "";
            }
            catch (Exception ex)
            {
                const string msg = "Error subscribing!";
                logger.Error(msg);
                ProcessException(ex);
                return ex.Message;
            }
        }

        private void IServerRefreshCallBack_Faulted(object sender, EventArgs e)
        {
            System.Console.WriteLine("  !***! IServerRefreshCallBack_Faulted @ " + System.DateTime.Now.ToString());
            logger.Error(new Exception(), "  !***! IServerRefreshCallBack_Faulted; type: " + sender.GetType().ToString());
            try
            {
                _subscribers.Remove(sender as SecureSubscriber);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Cant remove faulted subscriber");
            }
        }

        [OperationBehavior]
        public void Unsubscribe()
        {
            System.Console.WriteLine("UnSubscribe()");
            UseageWcf.AddFeatureUse("UnSubscribe");
            logger.Info("Unsubscribe() wcf subscriber");

            try
            {
                lock (_subscribers)
                {
                    IServerRefreshCallBack callback = OperationContext.Current.GetCallbackChannel<IServerRefreshCallBack>();
                    SecureSubscriber subscriberToRemove = _subscribers.FirstOrDefault(x => x.ServerRefreshCallBack == callback);
                    if (subscriberToRemove != null)
                    {
                        _subscribers.Remove(subscriberToRemove);
                    }

                    System.Console.WriteLine("Complete UnSubscribe OK");

                    if (_subscribers.Count == 0)
                    {
                        HasClients = false;
                        _winService.SetServersToBackgroundSampling();
                    }
                }

                string address = (OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty).Address;
                string msg = "Complete UNSubscribing OK for " + address;
                System.Console.WriteLine(msg);
                logger.Info(msg);
            }
            catch
            {
                const string msg = "Error UNSubscribing!";
                System.Console.WriteLine(msg);
                logger.Error(msg);
            }
        }

        // method called by the WinService when the GUI is trying to close so the clients will unsubscribe cleanly and not expect a timeout
        public void RemoveAllSubscribers()
        {
            UseageWcf.AddFeatureUse("RemoveAllSubscribers");
            try
            {
                lock (_subscribers)
                {
                    while (_subscribers.Count > 0)
                    {
                        try
                        {
                            ICommunicationObject cc = _subscribers[0].ServerRefreshCallBack as ICommunicationObject;
                            if (cc.State == CommunicationState.Opened)
                            {
                                cc.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            ProcessException(ex);
                        }
                        _subscribers.RemoveAt(0);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Error unsubscribing all subscribers! \n" + ex;
                logger.Error(msg);

                ProcessException(ex, msg);
            }
        }

        [OperationBehavior]
        public async Task<List<SessionRequest>> GetRefreshedSessions(string serverName)
        {
            UseageWcf.AddFeatureUse("GetRefreshedSessions");
            System.Console.WriteLine("GetRefreshedSessions() for " + serverName);
            try
            {
                SqlServerVM ssvm = GetSqlServerVm(serverName);
                await ssvm.ServerModel.RefreshSessions();

                List<SessionRequest> goodSessions = new List<SessionRequest>();
                lock (ssvm.ServerModel.SessionRequests)
                {
                    foreach (var item in ssvm.ServerModel.SessionRequests)
                    {
                        // clean any node crashing chars
                        item.Command = Helper.RemoveInvalidXMLChars(item.Command);
                        item.Query = Helper.RemoveInvalidXMLChars(item.Query);
                        item.EstimatedPlan = Helper.RemoveInvalidXMLChars(item.EstimatedPlan);
                        item.User = Helper.RemoveInvalidXMLChars(item.User);
                        item.PlanHandle = Helper.RemoveInvalidXMLChars(item.PlanHandle);

                        Exception ex = Helper.TestSerialization(item);
                        if (ex != null)
                        {
                            logger.Error(ex, $"SessionRequest Serialization still failed after RemoveInvalidXMLChars():");
                        }
                        else
                        {
                            goodSessions.Add(item);
                        }
                    }
                }

                lock (_currentStatusResponsesLock)
                {
                    if (_currentSqlStatusResponses.TryGetValue(serverName, out SqlServerStatusResponse ssr))
                    {
                        ssr.SessionRequests = ssvm.ServerModel.SessionRequests;
                    }
                }

                logger.Trace($"Returning GetRefreshedSessions");
                return goodSessions;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }

            return null;
        }

        [OperationBehavior]
        public async Task<List<SessionRequest>> GetRefreshedAzureDbSessionsAsync(string serverName, string dbName, bool includeText)
        {
            UseageWcf.AddFeatureUse("GetRefreshedAzureDbSessions");
            System.Console.WriteLine("GetRefreshedAzureDbSessions() for " + serverName);
            try
            {
                AzureDbVM azureDbVm = GetAzureDbVm(serverName, dbName);
                await azureDbVm.AzureDb.RefreshSessionsAsync(includeText).ConfigureAwait(false);

                return azureDbVm.AzureDb.SessionRequests;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }

            return null;
        }

        // attempts to connect to Sql Server from client GUI
        // also raises event so that actual connections in the service are attempted internally
        [OperationBehavior]
        public async Task<string> RequestConnectSqlServer(string serverName, string userName, string passWord)
        {
            System.Console.WriteLine("Attempting to connect to requested server ");
            logger.Info("Starting RequestConnectSqlServer()");

            try
            {
                UseageWcf.AddFeatureUse("RequestConnectSqlServer");
                ConnectionAttemptResult connectionFailureInfo = new ConnectionAttemptResult();
                if (string.IsNullOrEmpty(serverName))
                {
                    return "Server name required";
                }
                if (_winService.CurrentConnections >= _maxConnections)
                {
                    connectionFailureInfo.Message = "Server License Connection Limit Reached (" + _maxConnections + ")";
                    return connectionFailureInfo.Message;
                }

                string errMessage;
                string connectionString;

                if (string.IsNullOrEmpty(userName))
                {
                    errMessage = await SqlDataAccess.VerifySqlConnection(serverName);
                    connectionString = SqlDataAccess.CreateSqlConnectionString(serverName, "");
                }
                else
                {
                    errMessage = await SqlDataAccess.VerifySqlConnection(serverName, userName, passWord);
                    connectionString = SqlDataAccess.CreateSqlConnectionString(serverName, userName, passWord);
                }

                // try to connect
                if (errMessage == null)
                {
                    try
                    {
                        // we know the connection can be made
                        // check for additional necessary permissions for my purposes.
                        string additionalPermissionsErrMsg = SqlDataAccess.VerifyNecessarySqlPerms(connectionString);
                        if (!string.IsNullOrEmpty(additionalPermissionsErrMsg))
                        {
                            return additionalPermissionsErrMsg;
                        }

                        // all is well, so add this sql server
                        Guid newGuid = Guid.NewGuid();
                        string aid = newGuid.ToString();
                        string pw = "";
                        if (!string.IsNullOrEmpty(passWord))
                        {
                            pw = Helper.ProtectPw(passWord, k1, k2);
                        }

                        // adds a server to the server xml file and returns it
                        XElement result = _winService.AddServerToFile(serverName, aid, userName, pw, InstanceType.Sql_OnPrem, DefaultRefreshInterval);
                        SqlServerVM msqlServerVM = new SqlServerVM(serverName,
                            aid,
                            userName,
                            passWord,
                            DefaultRefreshInterval,
                            UseageWcf.AppDataFolder,
                            new priteZaCommon.LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry),
                            result,
                            true)
                        {
                            QueryTimeoutSeconds = 20,
                            RetryConnectionMinutes = 1,
                            WriteToLog = true,
                            BackgroundSamplingIntervalMinutes = 1
                        };

                        // adds an SqlServer to the list of SQL Servers
                        _winService.InsertNewServerIntoList(msqlServerVM);

                        // sync with index manager
                        SyncSqlServersToIndexManager();
                        // add event handlers
                        msqlServerVM.DataRefreshed += _winService.HandleMonitoredSqlServerVmRefresh;
                        msqlServerVM.RefreshStopped += _winService.HandleMonitoredSqlServerVmRefreshStopped;
                        msqlServerVM.RefreshStarted += _winService.HandleMonitoredSqlServerVmRefreshStarted;
                        msqlServerVM.ExEventRaised += ExEvents_ExEventRaised;

                        // go ahead and connect to it, and begin refreshing it
                        await msqlServerVM.Connect();

                        System.Console.WriteLine("Complete new sql server connection OK");
                        logger.Info("Complete new sql server connection OK");
                        return "";
                    }
                    catch (Exception ex)
                    {
                        const string msg = "Error adding new sql server after it was connected to OK\n";
                        string incrementalMessage = msg + ex;
                        logger.Error(incrementalMessage);
                        ProcessException(ex, incrementalMessage);
                        return errMessage;
                    }

                }

                string retMsg = "*COULD NOT CONNECT* to new sql server\n" + errMessage;
                System.Console.WriteLine(retMsg);
                logger.Info(retMsg);
                return retMsg;
            }
            catch (Exception ex)
            {
                string msg = "Error adding new sql server\n" + ex;
                logger.Error(msg);
                System.Console.WriteLine(msg);
                return msg;
            }
        }

        static void ExEvents_ExEventRaised(ExEvent exEvent)
        {
            try
            {
                lock (_exEventsQueue)
                {
                    // clean any node crashing chars
                    exEvent.BatchText = Helper.RemoveInvalidXMLChars(exEvent.BatchText);
                    _exEventsQueue.Add(exEvent);
                }
            }
            catch (Exception ex)
            {
                ReportExEventsException(ex);
            }
        }

        void ExEventProcessTimedEvent(Object sender, ElapsedEventArgs e)
        {
            // Distribute new events data to subscribers
            if (_exEventsQueue.Count == 0)
            {
                return;
            }

            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(delegate (SecureSubscriber sub)
                                        {
                                            lock (_exEventsQueue)
                                            {
                                                sub.ServerRefreshCallBack.OnExEventRaised(_exEventsQueue);
                                            }
                                        });
                }
            }
            catch (Exception ex)
            {
                ReportExEventsException(ex);
            }

            try
            {
                lock (_exEventsQueue)
                {
                    _exEventsQueue.Clear();
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine("Error clearing ex events queue");
            }
        }

        static void ReportExEventsException(Exception ex)
        {
            // just prevent endless nagging with this error
            if (DateTime.Now - _lastExEventProcessErrorReportDt > TimeSpan.FromMinutes(5))
            {
                logger.Error(ex, "Server ExEvents_ExEventRaised");
                _lastExEventProcessErrorReportDt = DateTime.Now;
            }
        }

        [OperationBehavior]
        public void RequestDisconnectServer(string serverName, InstanceType instanceType)
        {
            UseageWcf.AddFeatureUse("RequestDisconnectServer");
            System.Console.WriteLine("Removing server " + serverName);

            try
            {
                lock (_currentStatusResponsesLock) // removing from dictionary, as will as removing from xml file
                {
                    IControllableServerObjectVm serverVM = GetControllableServerObjectVm(serverName, instanceType);
                    if (serverVM != null)
                    {
                        // remove server instance from xml file.
                        _winService
                            .ServersXmlFile
                            .Descendants("Server")
                            .Where(x => x.Attribute("Name").Value.Equals(serverVM.Name) && x.Attribute("Type").Value.Equals(serverVM.InstanceType.ToString()))
                            .Remove();
                        _winService.SaveServersXmlFile();

                        serverVM.UserRequestStopRefreshing();
                        serverVM.Disconnect();
                        _winService.RemoveServerVm(serverVM);
                        serverVM.Dispose();
                        serverVM = null;
                        _currentSqlStatusResponses.Remove(serverName);
                    }
                    else
                    {
                        System.Console.WriteLine(serverName + " not found! - check server name!");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        [OperationBehavior]
        public async Task<string> TestOsLoginAsync(string serverName, InstanceType instanceType, string osUserName, string osPassword)
        {
            UseageWcf.AddFeatureUse("TestOsLogin");
            System.Console.WriteLine("TestOsLogin for " + serverName);

            string result = "";
            try
            {
                IControllableServerObjectVm serverVM = GetControllableServerObjectVm(serverName, instanceType);
                if (serverVM != null)
                {
                    switch (serverVM)
                    {

                        case MySqlServerVm sVm:
                            result = await sVm.ServerModel.HostOsMetrics.TestLogin(osUserName, osPassword);
                            break;

                        default:
                            break;
                    }

                }
                else
                {
                    System.Console.WriteLine(serverName + " not found! - check server name!");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return result;
        }

        [OperationBehavior]
        public void RequestStopServer(string serverName, InstanceType instanceType = InstanceType.Sql_OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestStopSqlServer");
            System.Console.WriteLine("RequestStopSqlServer() " + serverName);
            logger.Info("RequestStopSqlServer() " + serverName);
            try
            {
                IControllableServerObjectVm serverVM = GetControllableServerObjectVm(serverName, instanceType);
                serverVM?.UserRequestStopRefreshing();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }

        [OperationBehavior]
        public void RequestStartServer(string serverName, InstanceType instanceType = InstanceType.Sql_OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestStartSqlServer");
            System.Console.WriteLine("RequestStartSqlServer() " + serverName);
            logger.Info("RequestStartSqlServer() " + serverName);
            try
            {
                IControllableServerObjectVm serverVM = GetControllableServerObjectVm(serverName, instanceType);
                serverVM?.UserRequestStartRefreshing();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ProcessException(ex);
            }
        }
        #endregion Service Callable Stuff

    }
}
