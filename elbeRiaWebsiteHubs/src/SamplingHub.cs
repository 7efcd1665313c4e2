/*
 * Connects browser clients over SignalR to one remote WCF service, which every hub instance shares
 * through the static ElbeRiaProxy. OnConnected counts the connection. When the channel is not
 * open, it queues ConnectWcfWithStoredCredentials, which reads the address and password from
 * web.config and calls ConnectToWcf. ConnectToWcf builds the proxy, subscribes, attaches event
 * handlers and pushes the current SQL Server statuses to the caller. Proxy events are relayed to
 * all clients, SQL Server ones after RemoveUnusedResponseData drops sessions whose program
 * contains PRITEZA. A channel fault runs TryReconnectWcf, which disconnects and retries at most
 * twice, and the last client disconnect tears the proxy down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.ServiceModel;
using System.Web.Configuration;
using Microsoft.AspNet.SignalR;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using NLog;

namespace elbeRiaWebsite.Hubs
{
    /// <summary>
    /// SignalR creates a hub instance for each invocation, so the static members carry state across
    /// calls. Instance fields live only as long as their instance, or as long as a proxy event
    /// handler bound to it keeps it referenced.
    /// </summary>
    public class SamplingHub : Hub
    {
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Connection settings recorded by ConnectToWcf and reused by TryReconnectWcf to reconnect
        /// with the same credentials after a fault.
        /// </summary>
        private string _serviceUserRole;
        private string _serviceUserPassword;
        private string _serviceIp;
        private string _servicePort;
        /// <summary>
        /// Collects validation and subscribe errors during ConnectToWcf; an empty string means no
        /// error so far, and the subscribe step runs only in that case.
        /// </summary>
        private string WcfConnectionError;

        /// <summary>
        /// Plain static flag, set and cleared by TryReconnectWcf, so that a reconnect already in
        /// progress makes further fault events return at once.
        /// </summary>
        private static bool _isTryingReconnectWcf;

        /// <summary>
        /// One proxy shared by all hub instances and connections; null means not connected, and
        /// ConnectToWcf, DisconnectWcfProxy and OnDisconnected replace or clear it.
        /// </summary>
        public static WcfProxy<IWcfService> ElbeRiaProxy;

        private BackgroundWorker _BgWorkerWcfConnector = new BackgroundWorker();
        /// <summary>
        /// Number of live client connections, changed through Interlocked; OnDisconnected tears the
        /// proxy down when it drops below 1.
        /// </summary>
        private static int _connectionCount = 0;
        /// <summary>
        /// Reconnect attempts since the last successful connect; ConnectToWcf resets it to 0 on
        /// success and TryReconnectWcf resets it after giving up.
        /// </summary>
        private int _serviceFaultRetries;
        private string ServiceAccount;
        private string ServiceVersion;
        /// <summary>
        /// Client version string passed to the service in Subscribe.
        /// </summary>
        private string websiteVersion = "3.0";
        /// <summary>
        /// Set by ConnectToWcf when the role name contains READER in any letter case.
        /// </summary>
        private bool ServiceRoleIsReader;
        /// <summary>
        /// Set once RequestAlertsHistory has replied; both alert history methods skip their work
        /// while it is true on this instance.
        /// </summary>
        private bool _hasSentAlertsHistory = false;

        /// <summary>
        /// Payload for RequestAlertsHistoryComplete, pairing the alerts with the server they were
        /// requested for.
        /// </summary>
        private class RequestAlertsHistoryVM
        {
            public List<Alert> Alerts;
            public string ServerName;

            public RequestAlertsHistoryVM()
            {
                // Starts with an empty list so RequestAlertsHistory can add to it directly.
                Alerts = new List<Alert>();
            }
        }

        /// <summary>
        /// True only when a proxy exists and its channel is Opened; Created, Opening, Closing,
        /// Closed and Faulted all count as not connected.
        /// </summary>
        private static bool IsConnectedToPriteZaService
        {
            get
            {
                if (ElbeRiaProxy == null || ElbeRiaProxy.InternalProxy == null || ElbeRiaProxy.InternalProxy.State != CommunicationState.Opened)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Client-callable; counts the call as one more connection, then runs the base reconnect
        /// handling.
        /// </summary>
        public Task Reconnect(IEnumerable<string> groups)
        {
            _logger.Info($@"Hub: Reconnect");
            Interlocked.Increment(ref _connectionCount);
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            _logger.Info($@"Hub: OnDisconnected");
            Interlocked.Decrement(ref _connectionCount);
            try
            {
                // The counter is read after the decrement, so with 1 connection before this call
                // it becomes 0 and the shared proxy is torn down for everyone.
                if (_connectionCount < 1 && ElbeRiaProxy != null)
                {
                    DisconnectWcfProxy();
                }
            }
            catch (Exception)
            {
            }


            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Client-callable overload that only lowers the count and runs the base handling as a
        /// stopped disconnect; it leaves the proxy in place.
        /// </summary>
        public Task OnDisconnected()
        {
            _logger.Info($@"Hub: OnDisconnected");
            Interlocked.Decrement(ref _connectionCount);
            return base.OnDisconnected(true);
        }

        /// <summary>
        /// Counts the connection, then either starts a background connect or, when the shared
        /// channel is already open, sends the current server statuses to this caller.
        /// </summary>
        public override Task OnConnected()
        {
            _logger.Info($@"Hub: OnConnected");
            Interlocked.Increment(ref _connectionCount);
            
            if (!IsConnectedToPriteZaService)
            {
                // The connect runs on a pool thread. The hub thread then blocks for one second
                // before returning, and the connect may still be in progress afterwards.
                ThreadPool.QueueUserWorkItem(async x =>
                {
                    await ConnectWcfWithStoredCredentials();
                });
                Thread.Sleep(1000);
            }
            else
            {
                // The returned task is not awaited, so OnConnected can finish while statuses are
                // still being sent.
                SendLatestServerDataToCaller();
            }

            return base.OnConnected();
        }

        /// <summary>
        /// Handler for the channel's Faulted event; it has to be async void to match the event
        /// signature, and TryReconnectWcf catches its own errors.
        /// </summary>
        private async void HandleServiceFaulted(object o, EventArgs e)
        {
            _logger.Info($@"HandleServiceFaulted");
            await TryReconnectWcf();
        }

        /// <summary>
        /// Connects as the fixed Administrator user with ServerIp, ServerPort and ServerAdminPw
        /// from appSettings; a missing key gives a null setting, and reading its Value throws into
        /// the catch below.
        /// </summary>
        public async Task ConnectWcfWithStoredCredentials()
        {
            _logger.Info($@"Hub: ConnectWcfWithStoredCredentials");
            try
            {
                var rootWebConfig = WebConfigurationManager.OpenWebConfiguration("~");
                var url = rootWebConfig.AppSettings.Settings["ServerIp"].Value;
                var username = "Administrator";
                var password = rootWebConfig.AppSettings.Settings["ServerAdminPw"].Value;
                var port = rootWebConfig.AppSettings.Settings["ServerPort"].Value;

                await ConnectToWcf(url, username, password, port);
            }
            catch (Exception e)
            {
                Clients.Caller.showError("Error reading config file: " + e.Message);
            }
        }

        //Wcf connection and subscription
        public async Task ConnectToWcf(string ip, string username, string password, string port)
        {
            // Returns at once when the shared channel is already open, so a second caller reuses
            // the connection and receives neither a success nor an error callback.
            _logger.Info($@"Hub: ConnectToWcf");
            if (IsConnectedToPriteZaService)
            {
                return;
            }

            // Stored so that TryReconnectWcf can repeat this call after a fault.
            _serviceUserRole = username;
            _serviceUserPassword = password;
            _serviceIp = ip;
            _servicePort = port;

            // Example: ip "host" and port "8080" give "host:8080"; a null or empty port leaves the
            // address as given.
            var connectUrl = _serviceIp;
            if (!string.IsNullOrEmpty(port))
            {
                connectUrl += ":" + port;
            }

            // Only the username is checked; an empty one ends the attempt with wcfConnectionError
            // to the caller.
            WcfConnectionError = string.Empty;
            if (string.IsNullOrEmpty(_serviceUserRole))
            {
                WcfConnectionError += "No username specified\n";
            }

            if (!string.IsNullOrEmpty(WcfConnectionError))
            {
                Clients.Caller.wcfConnectionError(WcfConnectionError, ip, port, string.Empty);
                return;
            }

            // A proxy whose channel exists but is not open is disposed and cleared, so the block
            // below builds a fresh one.
            if (ElbeRiaProxy != null && ElbeRiaProxy.InternalProxy != null && ElbeRiaProxy.InternalProxy.State != CommunicationState.Opened)
            {
                ElbeRiaProxy.Dispose();
                ElbeRiaProxy = null;
            }

            // Builds a new proxy for the combined address; if the constructor throws, the caller
            // gets the message and the attempt ends.
            if (ElbeRiaProxy == null || (ElbeRiaProxy.InternalProxy != null && ElbeRiaProxy.InternalProxy.State == CommunicationState.Faulted))
            {
                try
                {
                    ElbeRiaProxy = new WcfProxy<IWcfService>(connectUrl);
                }
                catch (Exception e)
                {
                    var tryConnectMsg = "Could not connect to service at: " + connectUrl + "\n" + e.Message;
                    Console.WriteLine(tryConnectMsg);
                    Clients.Caller.wcfConnectionError(tryConnectMsg, ip, port, string.Empty);
                    return;
                }
            }
            
            // Every earlier error path has returned, so this holds whenever execution gets here.
            if (WcfConnectionError == string.Empty)
            {
                //ContextualOperationTimeout doesnt seem to work, so do it this way
                var proxy = (IClientChannel)ElbeRiaProxy.InternalProxy;
                // Limits each call to 10 seconds during the handshake; the finally block puts back
                // 1 minute on every exit path.
                proxy.OperationTimeout = TimeSpan.FromSeconds(10);
                try
                {
                    // Subscribe returns empty text on success. Any other text is treated as a
                    // login failure: the proxy is unsubscribed, disposed and cleared, the real
                    // text is logged, and the caller sees a generic message.
                    WcfConnectionError = await ElbeRiaProxy.Service.Subscribe(_serviceUserRole, _serviceUserPassword, true, websiteVersion, null);
                    if (WcfConnectionError != "")
                    {
                        ElbeRiaProxy.Service.Unsubscribe();
                        ElbeRiaProxy.Dispose();
                        ElbeRiaProxy = null;
                        _logger.Error("Server subscribe error: " + WcfConnectionError);
                        WcfConnectionError = "Login/Password Error";
                        Clients.Caller.wcfConnectionError(WcfConnectionError, ip, port, string.Empty);
                        return;
                    }
                    // Handlers are attached only after a successful subscribe; each is bound to
                    // this hub instance, which keeps that instance referenced by the shared proxy.
                    ElbeRiaProxy.InternalProxy.Faulted += HandleServiceFaulted;
                    ElbeRiaProxy.SqlServerStopped += HandleServiceSqlServerStopped;
                    ElbeRiaProxy.SqlServerStarted += HandleServiceSqlServerStarted;
                    ElbeRiaProxy.SqlServerRefreshed += HandleSqlServerRefreshed;
                    ElbeRiaProxy.SqlServerSettingsUpdate += HandleSqlServerOptionsUpdated;

                    ElbeRiaProxy.AzureDbRefreshed += PriteZaProxy_AzureDbRefreshed;
                    ElbeRiaProxy.AzureDbStarted += PriteZaProxy_AzureDbStarted;
                    ElbeRiaProxy.AzureDbStopped += PriteZaProxy_AzureDbStopped;

                    ElbeRiaProxy.AzureServerRefreshed += PriteZaProxy_AzureServerRefreshed;
                    ElbeRiaProxy.AzureServerStarted += PriteZaProxy_AzureServerStarted;
                    ElbeRiaProxy.AzureServerStopped += PriteZaProxy_AzureServerStopped;

                    ElbeRiaProxy.MySqlRefreshed += HandleMySqlServerRefreshed;
                    ElbeRiaProxy.MySqlServerStarted += HandleMySqlServerStarted;
                    ElbeRiaProxy.MySqlServerStopped += HandleMySqlServerStopped;
                    ElbeRiaProxy.MySqlServerSettingsUpdate += HandleMySqlServerOptionsUpdated;

                    ElbeRiaProxy.PostgresRefreshed += HandlePostgresServerRefreshed;
                    ElbeRiaProxy.PostgresServerStarted += HandlePostgresServerStarted;
                    ElbeRiaProxy.PostgresServerStopped += HandlePostgresServerStopped;
                    ElbeRiaProxy.PostgresServerSettingsUpdate += HandlePostgresServerOptionsUpdated;

                    // Example: a role of "SqlReader" uppercases to "SQLREADER", contains READER
                    // and is marked as a reader.
                    ServiceRoleIsReader = false;
                    if (_serviceUserRole.ToUpper().Contains("READER"))
                    {
                        ServiceRoleIsReader = true;
                    }

                    // Both lookups run under the 10 second timeout set above.
                    ServiceAccount = await ElbeRiaProxy.Service.RequestServiceAccount();
                    ServiceVersion = await ElbeRiaProxy.Service.RequestServerAssemblyVersion();
                    _logger.Info("Hub successfully connected to priteZa server! Server version: " + ServiceVersion);
                    Clients.Caller.ShowInfo("Connected to priteZa server!");
                    
                    Clients.Caller.ConnectedToWcf();
                    // Resets the fault count so a later fault gets fresh retries.
                    _serviceFaultRetries = 0;
                    // The status push is not awaited. The save that follows stores the address and
                    // port, and stores the password only for the Administrator role.
                    SendLatestServerDataToCaller();

                    //save successful login details into configuration, could
                    //obfuscate password with a default key but hardly helps
                    //security any
                    SaveConnectionDetails(_serviceIp, _servicePort, _serviceUserRole == "Administrator" ? _serviceUserPassword : null);
                }
                catch (ProtocolException) //happens on first connect, cleared by reconnect
                {
                    //ignore, means the Wcf instance we were using expired
                    return;
                }
                catch (CommunicationObjectAbortedException)
                {
                    // Aborts the channel but leaves the proxy set; IsConnectedToPriteZaService
                    // then reports false, and the next ConnectToWcf disposes and replaces it.
                    ElbeRiaProxy.InternalProxy.Abort();
                    ElbeRiaProxy.InternalProxy.Close();
                }
                catch (Exception f)
                {
                    // Any other failure is logged and its message sent to the caller.
                    WcfConnectionError = "Can't connect to service: \n" + f.Message;
                    
                    Clients.Caller.wcfConnectionError(f.Message, ip, port, string.Empty);
                    _logger.Error(WcfConnectionError);
                }
                finally
                {
                    // Runs on every path out of the try, including the early returns.
                    proxy.OperationTimeout = TimeSpan.FromMinutes(1);
                }
            }
        }

        /// <summary>
        /// Disconnects the shared proxy, then reconnects with the stored settings for the first two
        /// faults since the last success. Example: a count of 0 becomes 1 and retries, 1 becomes 2
        /// and retries, and 2 becomes 3, which gives up and resets to 0.
        /// </summary>
        public async Task TryReconnectWcf()
        {
            // Calls arriving while a reconnect is in progress return at once.
            if (_isTryingReconnectWcf)
            {
                return;
            }

            _isTryingReconnectWcf = true;
            try
            {
                await DisconnectWcfProxy();

                _logger.Info($@"HandleServiceFaulted, serviceFaultRetrys: " + _serviceFaultRetries);
                _serviceFaultRetries++;
                if (_serviceFaultRetries < 3)
                {
                    _logger.Info($@"Kicking off a service connection attempt after service fault");
                    await ConnectToWcf(_serviceIp, _serviceUserRole, _serviceUserPassword, _servicePort);
                }
                else
                {
                    _logger.Info($@"Giving up retrying to connect after 2 attempts");
                    _serviceFaultRetries = 0;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            // The flag stays set for one more second after the attempt, so fault events raised
            // during or just after it are ignored.
            await Task.Delay(1000);
            _isTryingReconnectWcf = false;
        }

        /// <summary>
        /// Tears down the shared proxy in stages, each with its own catch so a failure in one step
        /// still lets the next run; the finally block always disposes and clears the proxy.
        /// </summary>
        public async Task DisconnectWcfProxy()
        {
            _logger.Info($@"Disconnecting proxy");
            if (ElbeRiaProxy == null)
            {
                return;
            }
            try
            {
                try
                {
                    // remove the event handlers
                    ElbeRiaProxy.InternalProxy.Faulted -= HandleServiceFaulted;
                    ElbeRiaProxy.SqlServerStopped -= HandleServiceSqlServerStopped;
                    ElbeRiaProxy.SqlServerStarted -= HandleServiceSqlServerStarted;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }

                try
                {
                    // Unsubscribe
                    ElbeRiaProxy.Service.Unsubscribe();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }

                // close channel
                try
                {
                    // A faulted channel cannot be closed gracefully, so Close is skipped for it;
                    // if Close throws, Abort drops the channel immediately.
                    if (ElbeRiaProxy.InternalProxy.State != CommunicationState.Faulted)
                    {
                        ElbeRiaProxy.InternalProxy.Close();
                    }
                }
                catch (Exception)
                {
                    ElbeRiaProxy.InternalProxy.Abort();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // close factory
                ElbeRiaProxy.Dispose();
                // Clearing the static makes IsConnectedToPriteZaService false for every hub
                // instance, so the next OnConnected starts a new connect.
                ElbeRiaProxy = null;
            }
        }

        /// <summary>
        /// SQL Server start and stop notifications are only logged.
        /// </summary>
        private void HandleServiceSqlServerStopped(string serverName)
        {
            _logger.Info($@"HandleServiceSqlServerStopped");
        }

        private void HandleServiceSqlServerStarted(string serverName)
        {
            _logger.Info($@"HandleServiceSqlServerStarted");
        }

        //SQL Server
        public void HandleSqlServerRefreshed(SqlServerStatusResponse response)
        {
            // Broadcasts to every client after RemoveUnusedResponseData has dropped the service's
            // own sessions.
            Clients.All.NewSqlServerResponse(RemoveUnusedResponseData(response));
        }

        public void HandleSqlServerOptionsUpdated(priteZaCommon.DTO.Sql.SqlServerOptions ss)
        {
            _logger.Info($@"HandleSqlServerOptionsUpdated");
            // Options changes are broadcast to all clients unchanged.
            Clients.All.sqlServerOptionsUpdated(ss);
        }

        /// <summary>
        /// Azure server notifications, including refreshes, are only logged.
        /// </summary>
        private void PriteZaProxy_AzureServerStopped(string serverName)
        {
            _logger.Info($@"PriteZaProxy_AzureServerStopped");
        }

        private void PriteZaProxy_AzureServerStarted(string serverName)
        {
            _logger.Info($@"PriteZaProxy_AzureServerStarted");
        }

        private void PriteZaProxy_AzureServerRefreshed(AzureServerStatusResponse response)
        {
            _logger.Info($@"PriteZaProxy_AzureServerRefreshed");
        }

        private void PriteZaProxy_AzureDbStopped(string instanceName)
        {
            _logger.Info($@"PriteZaProxy_AzureDbStopped");
        }

        private void PriteZaProxy_AzureDbStarted(string instanceName)
        {
            _logger.Info($@"PriteZaProxy_AzureDbStarted");
        }

        private void PriteZaProxy_AzureDbRefreshed(AzureDbStatusResponse response)
        {
            // Uses the AzureDbStatusResponse overload, which returns the response unchanged.
            Clients.All.NewAzureDbResponse(RemoveUnusedResponseData(response));
        }

        private void HandleMySqlServerOptionsUpdated(priteZaCommon.DTO.Sql.SqlServerOptions ss)
        {
        }

        private void HandleMySqlServerStopped(string serverName)
        {
        }

        private void HandleMySqlServerStarted(string serverName)
        {
        }

        /// <summary>
        /// MySQL refreshes are broadcast as received, without session filtering.
        /// </summary>
        private void HandleMySqlServerRefreshed(MySqlServerStatusResponse response)
        {
            Clients.All.NewMySqlResponse(response);
        }

        private void HandlePostgresServerOptionsUpdated(priteZaCommon.DTO.Sql.SqlServerOptions ss)
        {
        }

        private void HandlePostgresServerStopped(string serverName)
        {
        }

        private void HandlePostgresServerStarted(string serverName)
        {
        }

        private void HandlePostgresServerRefreshed(PgServerStatusResponse response)
        {
            // Postgres refreshes are broadcast as received, without session filtering.
            Clients.All.NewPostgresResponse(response);
        }

        /// <summary>
        /// Asks the service to disconnect the named SQL Server only when a proxy exists, but tells
        /// all clients the server is disconnected either way.
        /// </summary>
        public void RequestDisconnectSqlServer(string serverName)
        {
            _logger.Info($@"RequestDisconnectSqlServer");
            ElbeRiaProxy?.Service.RequestDisconnectServer(serverName, InstanceType.SqlServer);
            Clients.All.ServerDisconnected(serverName);
        }

        /// <summary>
        /// Writes the address and port to appSettings and saves web.config, keeping the stored
        /// password when adminPw is null. In ASP.NET a change to web.config normally restarts the
        /// application. Errors are only logged.
        /// </summary>
        private void SaveConnectionDetails(string url, string port, string adminPw)
        {
            _logger.Info($@"SaveConnectionDetails");
            try
            {
                var rootWebConfig = WebConfigurationManager.OpenWebConfiguration("~");
                rootWebConfig.AppSettings.Settings["ServerIp"].Value = url;
                if (adminPw != null)
                    rootWebConfig.AppSettings.Settings["ServerAdminPw"].Value = adminPw;
                rootWebConfig.AppSettings.Settings["ServerPort"].Value = port;
                rootWebConfig.Save();
            }
            catch (Exception ex)
            {
                _logger.Error("SaveConnectionDetails error: " + ex.Message);
            }
        }

        /// <summary>
        /// These flag setters forward to the service only when a proxy exists and send nothing back
        /// to the caller.
        /// </summary>
        public void SetServerWaitRequest(string serverName)
        {
            ElbeRiaProxy?.Service.SetServerWaitRequest(serverName, true, InstanceType.SqlServer);
        }

        public void SetFlagUserInterest(string serverName, string instanceType)
        {
            // The type name is converted by Helper here, not by GetInstanceType.
            ElbeRiaProxy?.Service.SetFlagUserInterest(serverName, Helper.GetInstanceTypeFromInstanceTypeName(instanceType));
        }

        public void SetFlagIncludeQueryFullQueryText(string serverName, string instanceType)
        {
            // The full text flag is always sent with the SqlServer type, while the interest flag
            // uses the converted type.
            ElbeRiaProxy?.Service.SetFlagIncludeQueryFullQueryText(serverName, true, InstanceType.SqlServer);
            ElbeRiaProxy?.Service.SetFlagUserInterest(serverName, Helper.GetInstanceTypeFromInstanceTypeName(instanceType));
        }

        public void SetFlagIncludeDriveCounters(string serverName)
        {
            _logger.Info($@"SetFlagIncludeDriveCounters");
            ElbeRiaProxy?.Service.SetFlagIncludeDriveCounters(serverName, true);
        }

        public void SetServerFullTextRequest(string serverName, string instanceType)
        {
            _logger.Info($@"SetServerFullTextRequest");
            ElbeRiaProxy?.Service.SetServerFullTextRequest(serverName, true);
            ElbeRiaProxy?.Service.SetFlagUserInterest(serverName, Helper.GetInstanceTypeFromInstanceTypeName(instanceType));
        }

        /// <summary>
        /// Sends the service's failure text to the caller; an empty result, or no proxy at all,
        /// leads to RequestConnectSqlServerOk. If an exception is swallowed, the caller gets
        /// neither callback.
        /// </summary>
        public async Task RequestConnectSqlServer(string serverName, string userName, string passWord)
        {
            _logger.Info($@"RequestConnectSqlServer");
            try
            {                
                if (ElbeRiaProxy != null)
                {
                    var result = await ElbeRiaProxy.Service.RequestConnectSqlServer(serverName, userName, passWord);
                    if (!string.IsNullOrEmpty(result))
                    {
                        Clients.Caller.RequestConnectSqlServerFailed(result);
                        return;
                    }
                    //then it worked
                }
                Clients.Caller.RequestConnectSqlServerOk();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Blocks on Result to get the history and copies it into RequestAlertsHistoryVM. It then
        /// marks the history as sent, so later calls on this instance do nothing.
        /// </summary>
        public void RequestAlertsHistory(string serverName, string instanceType)
        {
            _logger.Info($@"RequestAlertsHistory");
            if (ElbeRiaProxy != null && !_hasSentAlertsHistory)
            {
                var history = ElbeRiaProxy.Service.RequestAlertsHistory(serverName, null, null,GetInstanceType(instanceType)).Result;
                var returnObj = new RequestAlertsHistoryVM();
                foreach (var h in history)
                {
                    returnObj.Alerts.Add(h);
                }
                returnObj.ServerName = serverName;
                _hasSentAlertsHistory = true;
                Clients.Caller.RequestAlertsHistoryComplete(returnObj);
            }
        }

        /// <summary>
        /// Skipped once RequestAlertsHistory has run on this instance; the service's return value
        /// goes to the caller as is.
        /// </summary>
        public void RequestEnterpriseAlertsHistory()
        {
            _logger.Info($@"RequestEnterpriseAlertsHistory");
            if (ElbeRiaProxy != null && !_hasSentAlertsHistory)
            {
                var history = ElbeRiaProxy.Service.RequestEnterpriseAlertsHistory();
                Clients.Caller.RequestEnterpriseAlertsHistoryComplete(history);
            }
        }

        /// <summary>
        /// Always replies with EmailTestResult: the service's text, an error message, or an empty
        /// string when there is no proxy.
        /// </summary>
        public void RequestTestEmail(ServiceOptions so)
        {
            _logger.Info($@"RequestTestEmail");
            string s = string.Empty;
            if (ElbeRiaProxy != null && ElbeRiaProxy.Service != null)
            {
                try
                {
                    s = ElbeRiaProxy.Service.RequestTestEmail(so);
                }
                catch (Exception e)
                {
                    s = "Couldnt perform Email Send test: " + e.Message;
                }
            }
            Clients.Caller.EmailTestResult(s);
        }

        /// <summary>
        /// Being async void, the hub invocation completes before the options arrive. They are
        /// pushed through serviceOptions, and nothing is sent when there is no proxy or the call
        /// fails.
        /// </summary>
        public async void RequestServiceOptions()
        {
            _logger.Info($@"RequestServiceOptions");
            try
            {
                var returnSettings = new ServiceOptions();
                if (ElbeRiaProxy != null && ElbeRiaProxy.Service != null)
                {
                    returnSettings = await ElbeRiaProxy.Service.RequestServiceOptions();
                    Clients.Caller.serviceOptions(returnSettings);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("RequestServiceOptions error:" + ex.Message);
            }
        }

        /// <summary>
        /// Saves the options and broadcasts them to every client; with no proxy the call throws and
        /// is reported as a save error.
        /// </summary>
        public void SaveServiceOptions(ServiceOptions settings)
        {
            _logger.Info($@"SaveServiceOptions");
            try
            {
                ElbeRiaProxy.Service.SaveServiceOptions(settings);
                Clients.All.serviceOptions(settings);
            }
            catch (Exception ex)
            {
                Clients.Caller.showError("Couldnt save service options: " + ex.Message);
            }
        }

        /// <summary>
        /// A null server name returns without any reply.
        /// </summary>
        public void RequestSqlOptions(string serverName)
        {
            if (serverName == null) { return; }
            _logger.Info($@"RequestSqlOptions");
            try
            {
                var returnSettings = ElbeRiaProxy.Service.RequestSqlSettings(serverName);
                Clients.Caller.sqlServerOptionsUpdated(returnSettings);
            }
            catch (Exception ex)
            {
                Clients.Caller.showError("Couldnt complete RequestSqlOptions: " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so a failed save gives the caller no reply.
        /// </summary>
        public void SaveSqlSettings(priteZaCommon.DTO.Sql.SqlServerOptions settings)
        {
            _logger.Info($@"SaveSqlSettings");
            try
            {
                ElbeRiaProxy.Service.SaveSqlSettings(settings);
                Clients.Caller.showInfo("Settings Save OK!");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps type names regardless of case, and any unknown name falls back to SqlServer; a null
        /// name throws on ToUpper. Example: "postgres" uppercases to "POSTGRES" and gives Postgres.
        /// </summary>
        private InstanceType GetInstanceType(string instanceTypeString)
        {
            if (instanceTypeString.ToUpper() == "SQLSERVER")
            {
                return InstanceType.SqlServer;
            }
            if (instanceTypeString.ToUpper() == "AZURESQL")
            {
                return InstanceType.AzureSql;
            }
            if (instanceTypeString.ToUpper() == "MYSQL")
            {
                return InstanceType.MySql;
            }
            if (instanceTypeString.ToUpper() == "POSTGRES")
            {
                return InstanceType.Postgres;
            }
            if (instanceTypeString.ToUpper() == "ORACLE")
            {
                return InstanceType.Oracle;
            }
            return InstanceType.SqlServer;
        }

        /// <summary>
        /// Broadcasts the trigger list to all clients even after a failure; in that case the list
        /// is the empty one created above, and the caller also gets an error.
        /// </summary>
        public async Task RequestTriggers(string server, string instanceType)
        {
            _logger.Info($@"RequestTriggers");
            var returnList = new ObservableCollection<Trigger>();
            try
            {
                returnList = await ElbeRiaProxy.Service.RequestTriggers(server, GetInstanceType(instanceType));
            }
            catch (Exception e)
            {
                Clients.Caller.showError("Couldnt get alert triggers: " + e.Message);
            }

            Clients.All.SqlServerTriggers(server, returnList);
        }

        /// <summary>
        /// After a failed query the caller gets the error message first, then an empty result
        /// string.
        /// </summary>
        public async Task RequestExecuteQuery(string server, string sql, int timeout)
        {
            _logger.Info($@"RequestExecuteQuery");
            var returnString = "";
            try
            {
                returnString = await ElbeRiaProxy.Service.RequestExecuteSqlServerQuery(server, sql, timeout);
            }
            catch (Exception e)
            {
                Clients.Caller.showError("Couldnt execute sql query: " + e.Message);
            }

            Clients.Caller.ReceiveExecuteQuery(returnString);
        }

        public void SaveTrigger(string serverName, string serverType, Trigger trigger, string instanceType)
        {
            _logger.Info($@"SaveTrigger");
            try
            {
                ElbeRiaProxy.Service.SaveTrigger(serverName, GetInstanceType(instanceType), trigger);
                // RequestTriggers is not awaited, so its broadcast can arrive after this method
                // returns, and its errors are handled inside it.
                RequestTriggers(serverName, instanceType);
            }
            catch (Exception e)
            {
                Clients.Caller.showError("Couldnt save trigger: " + e.Message);
            }
        }

        public void DeleteTrigger(string serverName, string serverType, string name, string instanceType)
        {
            _logger.Info($@"DeleteTrigger");
            try
            {
                ElbeRiaProxy.Service.DeleteTrigger(serverName, GetInstanceType(instanceType), name);
                // Refreshes every client's trigger list in the same way as SaveTrigger.
                RequestTriggers(serverName, instanceType);
            }
            catch (Exception e)
            {
                Clients.Caller.showError("Couldnt delete trigger: " + e.Message);
            }
        }

        /// <summary>
        /// Fetches every current SQL Server status from the service and sends each one to this
        /// caller only, filtered like live refreshes. It does nothing when not connected and logs
        /// any failure.
        /// </summary>
        private async Task SendLatestServerDataToCaller()
        {
            if (!IsConnectedToPriteZaService) return;

            _logger.Info($@"SendLatestServerDataToCaller");
            try
            {
                // The service call takes a list argument; a single-entry list is passed.
                var parmDummyList = new List<string>();
                parmDummyList.Add("myemail");
                var sqlServerList = await ElbeRiaProxy.Service.RequestAllCurrentSqlServerStatuses(parmDummyList);
                foreach (var lastStatus in sqlServerList)
                {
                    Clients.Caller.NewSqlServerResponse(RemoveUnusedResponseData(lastStatus));
                }
            }
            catch (Exception e)
            {
                _logger.Error("SendLatestServerDataToCaller: " + e.Message);
            }
        }

        /// <summary>
        /// Copies a response field by field into a new object, sharing referenced objects and
        /// collections except the two session lists. These are rebuilt without entries whose
        /// program contains PRITEZA in any case. A null SessionRequests becomes an empty list,
        /// while a null BasicRequests stays null.
        /// </summary>
        public SqlServerStatusResponse RemoveUnusedResponseData(SqlServerStatusResponse response)
        {
            var filteredResponse = new SqlServerStatusResponse();
            
            //ServerResponse
            filteredResponse.Name = response.Name;
            filteredResponse.ServerFound = response.ServerFound;
            filteredResponse.UserName = response.UserName;
            filteredResponse.LoginType = response.LoginType;
            filteredResponse.ErrorMessage = response.ErrorMessage;
            filteredResponse.AccessLevel = response.AccessLevel;
            filteredResponse.MyServerPerms = response.MyServerPerms;
            filteredResponse.DisplayName = response.DisplayName;
            filteredResponse.IsConnected = response.IsConnected;
            filteredResponse.RefreshInterval = response.RefreshInterval;
            filteredResponse.ExecuteEveryMinuteQueries = response.ExecuteEveryMinuteQueries;

            //SqlServerStatusResponse
            filteredResponse.ServerProperties = response.ServerProperties;
            filteredResponse.PointInTimeCountersDictionary = response.PointInTimeCountersDictionary;
            filteredResponse.CurrentWaits = response.CurrentWaits;
            filteredResponse.BasicFileIo = response.BasicFileIo;
            filteredResponse.NewDeadlocks = response.NewDeadlocks;
            filteredResponse.Requests = response.Requests;
            filteredResponse.SessionRequests = new List<priteZaCommon.DTO.Sql.SessionRequest>();
            if (response.SessionRequests != null)
            {
                foreach (var sReq in response.SessionRequests)
                {
                    // Example: programs "App" and "priteza agent" uppercase to "APP" and "PRITEZA
                    // AGENT", so only "App" is kept.
                    if (!sReq.Program.ToUpper().Contains("PRITEZA")) //filter out our own sessions
                    {
                        filteredResponse.SessionRequests.Add(sReq);
                    }
                }
            }
            if (response.BasicRequests != null)
            {
                filteredResponse.BasicRequests = new List<priteZaCommon.DTO.Sql.BasicRequest>();
                foreach (var bReq in response.BasicRequests)
                {
                    // BasicRequest keeps its program text in Pr and is filtered by the same rule.
                    if (!bReq.Pr.ToUpper().Contains("PRITEZA")) //filter out our own sessions
                    {
                        filteredResponse.BasicRequests.Add(bReq);
                    }
                }
            }
            filteredResponse.RingBufferCpu = response.RingBufferCpu;
            filteredResponse.RingBufferNonCpu = response.RingBufferNonCpu;
            filteredResponse.LogicalDriveCounters = response.LogicalDriveCounters;

            //ServerResponse
            filteredResponse.CurrentAlerts = response.CurrentAlerts;

            //SqlServerStatusResponse
            filteredResponse.HasAlterAnyConnection = response.HasAlterAnyConnection;
            filteredResponse.HasAlterTrace = response.HasAlterTrace;
            filteredResponse.HasViewServerState = response.HasViewServerState;
            filteredResponse.HasSysJobs = response.HasSysJobs;
            filteredResponse.HasReadErrorLog = response.HasReadErrorLog;
            filteredResponse.HasViewAnyDatabase = response.HasViewAnyDatabase;
            filteredResponse.HasAlterAnyEventSession = response.HasAlterAnyEventSession;
            filteredResponse.HasViewAnyDefinition = response.HasViewAnyDefinition;
            filteredResponse.FailedGetWmiData = response.FailedGetWmiData;
            filteredResponse.DefaultTraceRunning = response.DefaultTraceRunning;
            filteredResponse.PerfmonSqlCountersConnected = response.PerfmonSqlCountersConnected;
            filteredResponse.PerfmonServerCountersConnected = response.PerfmonServerCountersConnected;
            // ServerProperties, AccessLevel and the ring buffers were already copied above; these
            // lines assign the same values again.
            filteredResponse.ServerProperties = response.ServerProperties;
            filteredResponse.AccessLevel = response.AccessLevel;
            filteredResponse.RingBufferCpu = response.RingBufferCpu;
            filteredResponse.RingBufferNonCpu = response.RingBufferNonCpu;

            return filteredResponse;
        }

        /// <summary>
        /// Azure DB responses are passed through unchanged, so PriteZaProxy_AzureDbRefreshed can
        /// call the same method name as the SQL Server handler.
        /// </summary>
        public AzureDbStatusResponse RemoveUnusedResponseData(AzureDbStatusResponse response)
        {
            return response;
        }
    }
}
