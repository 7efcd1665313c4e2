/*
 * Keeps a list of WCF duplex subscribers and pushes server, database, settings, index-job and
 * extended-event notifications to their callback channels. It also caches the latest status
 * response for each monitored server. Refreshed handlers only rebuild a status response and store
 * it under _currentStatusResponsesLock, while Started and Stopped handlers broadcast under a lock
 * on _subscribers and drop subscribers whose channel is no longer open. Subscribe checks a client
 * against configured passwords, records its callback and server groups, and switches sampling to
 * normal; Unsubscribe and channel faults remove entries, and an empty list switches sampling back
 * to background. Extended events are queued by a static handler and flushed to all subscribers by
 * a timer, which then clears the queue.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        /// <summary>
        /// Rebuilds the cached status response for an Azure server and sends no callback. A null
        /// view model returns at once, and any failure while building or storing is logged and
        /// swallowed, which leaves the previous cached entry in place.
        /// </summary>
        public void AzureServerRefreshed(AzureServerRegeristeredEventArgs args)
        {
            AzureServerVM vm = args.AzureServerVm;
            // The ?. read comes before the null check so this line cannot throw; serverName is
            // only used once vm is known to be non-null.
            string serverName = vm?.Name;
            if (vm == null)
            {
                return;
            }
            try
            {
                // The response is built outside the lock so that slow status generation does not
                // block other readers and writers of the cached responses.
                AzureServerStatusResponse response = GenerateAzureServerStatusResponse(serverName);

                // Store new sql status response
                lock (_currentStatusResponsesLock)
                {
                    // TryGetValue followed by Add or indexer assignment acts as insert-or-replace,
                    // so the entry for serverName always ends up holding the newest response.
                    AzureServerStatusResponse ignored;
                    if (!_currentAzureServerStatusResponses.TryGetValue(serverName, out ignored))
                    {
                        _currentAzureServerStatusResponses.Add(serverName, response);
                    }
                    else
                    {
                        _currentAzureServerStatusResponses[serverName] = response;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Broadcasts an Azure server stop to every subscriber whose callback channel is open.
        /// args.AzureServerVm is read before the try, so a null view model throws to the caller
        /// instead of being logged.
        /// </summary>
        public void AzureServerStopped(AzureServerRegeristeredEventArgs args)
        {
            string serverName = args.AzureServerVm.Name;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    // List.ForEach throws if the list changes during iteration, so a stale
                    // subscriber is only remembered inside the loop and removed after it.
                    _subscribers.ForEach(sub =>
                    {
                        var commObj = (ICommunicationObject)sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting server STOP: " + serverName);
                            sub.ServerRefreshCallBack.OnAzureServerStopped(serverName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format("Service callback state is not open ({0}), so removing subscriber from server.", commObj.State));
                            // toRemove keeps only the last non-open subscriber seen, so at most
                            // one subscriber is removed per broadcast; other closed ones stay
                            // until a later broadcast or fault removes them.
                            toRemove = sub;
                        }
                    });

                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from one callback ends the ForEach, so subscribers later in the
                // list do not receive this notification.
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Follows the same defer-then-remove pattern as AzureServerStopped but sends
        /// OnAzureServerStarted.
        /// </summary>
        public void AzureServerStarted(AzureServerRegeristeredEventArgs args)
        {
            string serverName = args.AzureServerVm.Name;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(sub =>
                    {
                        var commObj = (ICommunicationObject)sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting server START: " + serverName);
                            sub.ServerRefreshCallBack.OnAzureServerStarted(serverName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format("Service callback state is not open ({0}), so removing subscriber from server.", commObj.State));
                            toRemove = sub;
                        }
                    });

                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Rebuilds the cached status for one Azure database, and does nothing when _winService is
        /// not set or the event carries no view model.
        /// </summary>
        public void AzureDbRefreshed(AzureDbRegeristeredEventArgs args)
        {
            if (_winService == null)
            {
                return;
            }
            if (args.AzureDbVm == null)
            {
                return;
            }
            try
            {
                string serverName = args.AzureDbVm.ParentAzureServerVM.Name;
                // The cache key is the fully qualified database name, while the Stopped and
                // Started broadcasts below send AzureDb.InstanceName, so the two identifiers
                // cannot be swapped for lookups.
                string instanceName = args.AzureDbVm.AzureDb.FullyQualifiedDbName;
                string dbName = args.AzureDbVm.DbName;


                // The response is generated from the server name and database name, not from the
                // cache key.
                AzureDbStatusResponse response = GenerateAzureDbStatusResponse(serverName, dbName);

                // Store new sql status response
                lock (_currentStatusResponsesLock)
                {
                    AzureDbStatusResponse ignored;
                    if (!_currentAzureDbStatusResponses.TryGetValue(instanceName, out ignored))
                    {
                        _currentAzureDbStatusResponses.Add(instanceName, response);
                    }
                    else
                    {
                        _currentAzureDbStatusResponses[instanceName] = response;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Broadcasts an Azure database stop, identified by instance name, with the same
        /// defer-then-remove handling of closed channels as AzureServerStopped.
        /// </summary>
        public void AzureDbStopped(AzureDbRegeristeredEventArgs args)
        {
            string instanceName = args.AzureDbVm.AzureDb.InstanceName;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(sub =>
                    {
                        var commObj = (ICommunicationObject)sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting Azure DB STOP: " + instanceName);
                            sub.ServerRefreshCallBack.OnAzureDbStopped(instanceName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format("Service callback state is not open ({0}), so removing subscriber from server.", commObj.State));
                            toRemove = sub;
                        }
                    });

                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Broadcasts an Azure database start to subscribers whose channels are open.
        /// </summary>
        public void AzureDbStarted(AzureDbRegeristeredEventArgs args)
        {
            string instanceName = args.AzureDbVm.AzureDb.InstanceName;
            try
            {
                lock (_subscribers)
                {
                    // ToList takes a snapshot, so removing a closed subscriber from _subscribers
                    // inside the loop does not break the enumeration, and every closed subscriber
                    // is removed in one pass, unlike in the Stopped handlers.
                    _subscribers.ToList().ForEach(sub =>
                    {
                        if (((ICommunicationObject)sub.ServerRefreshCallBack).State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting Azure DB START: " + instanceName);
                            sub.ServerRefreshCallBack.OnAzureDbStarted(instanceName, DateTime.Now);
                        }
                        else
                        {
                            _subscribers.Remove(sub);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Rebuilds and caches the PostgreSQL server status keyed by server name. It is skipped
        /// when _winService is unset or the view model is null, and failures are logged without
        /// rethrowing.
        /// </summary>
        public void PgServerRefreshed(PgServerRegeristeredEventArgs args)
        {
            if (_winService == null)
            {
                return;
            }
            var vm = args.PgServerVm;
            if (vm == null)
            {
                return;
            }
            try
            {
                string serverName = vm.Name;
                // This generator takes the whole view model rather than a name, unlike the Azure
                // variants.
                PgServerStatusResponse response = GeneratePgServerStatusResponse(vm);

                // Store new pg status response
                lock (_currentStatusResponsesLock)
                {
                    PgServerStatusResponse ignored;
                    if (!_currentPgStatusResponses.TryGetValue(serverName, out ignored))
                    {
                        _currentPgStatusResponses.Add(serverName, response);
                    }
                    else
                    {
                        _currentPgStatusResponses[serverName] = response;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Broadcasts a PostgreSQL server stop by name; as in AzureServerStopped, at most one
        /// closed subscriber is removed per call.
        /// </summary>
        public void PgServerStopped(PgServerRegeristeredEventArgs args)
        {
            string instanceName = args.PgServerVm.Name;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(sub =>
                    {
                        var commObj = (ICommunicationObject)sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting PG STOP: " + instanceName);
                            sub.ServerRefreshCallBack.OnPgServerStopped(instanceName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format("Service callback state is not open ({0}), so removing subscriber from server.", commObj.State));
                            toRemove = sub;
                        }
                    });

                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Broadcasts a PostgreSQL server start; because it iterates a snapshot, every closed
        /// subscriber can be removed during the loop.
        /// </summary>
        public void PgServerStarted(PgServerRegeristeredEventArgs args)
        {
            string instanceName = args.PgServerVm.Name;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ToList().ForEach(sub =>
                    {
                        if (((ICommunicationObject)sub.ServerRefreshCallBack).State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting PG START: " + instanceName);
                            sub.ServerRefreshCallBack.OnPgServerStarted(instanceName, DateTime.Now);
                        }
                        else
                        {
                            _subscribers.Remove(sub);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Rebuilds and caches the MySQL server status keyed by server name, with the same guards
        /// and insert-or-replace step as PgServerRefreshed.
        /// </summary>
        public void MySqlServerRefreshed(MySqlServerRegeristeredEventArgs args)
        {
            if (_winService == null)
            {
                return;
            }
            var vm = args.MySqlServerVm;
            if (vm == null)
            {
                return;
            }
            try
            {
                string serverName = vm.Name;
                MySqlServerStatusResponse response = GenerateMySqlServerStatusResponse(vm);

                // Store new mysql status response
                lock (_currentStatusResponsesLock)
                {
                    MySqlServerStatusResponse ignored;
                    if (!_currentMySqlStatusResponses.TryGetValue(serverName, out ignored))
                    {
                        _currentMySqlStatusResponses.Add(serverName, response);
                    }
                    else
                    {
                        _currentMySqlStatusResponses[serverName] = response;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Broadcasts a MySQL server stop; the name is read before the try, so a null view model
        /// throws to the caller.
        /// </summary>
        public void MySqlServerStopped(MySqlServerRegeristeredEventArgs args)
        {
            string instanceName = args.MySqlServerVm.Name;
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(sub =>
                    {
                        var commObj = (ICommunicationObject)sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting MySql STOP: " + instanceName);
                            sub.ServerRefreshCallBack.OnMySqlServerStopped(instanceName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format("Service callback state is not open ({0}), so removing subscriber from server.", commObj.State));
                            toRemove = sub;
                        }
                    });

                    if (toRemove != null)
                    {
                        _subscribers.Remove(toRemove);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Broadcasts a MySQL server start and prunes every subscriber whose channel is not open.
        /// </summary>
        public void MySqlServerStarted(MySqlServerRegeristeredEventArgs args)
        {
            string instanceName = args.MySqlServerVm.Name;
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ToList().ForEach(sub =>
                    {
                        if (((ICommunicationObject)sub.ServerRefreshCallBack).State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting MySql START: " + instanceName);
                            sub.ServerRefreshCallBack.OnMySqlServerStarted(instanceName, DateTime.Now);
                        }
                        else
                        {
                            _subscribers.Remove(sub);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Pushes changed SQL Server options to every subscriber and records the call as a feature
        /// use.
        /// </summary>
        public void SqlServerOptionsUpdated(SqlServerOptions ss)
        {
            UseageWcf.AddFeatureUse(MethodInfo.GetCurrentMethod().Name);
            try
            {
                lock (_subscribers)
                {
                    // The channel state is not checked here, so a closed callback throws, ends the
                    // loop and is handled by the catch; this method never removes a subscriber.
                    _subscribers.ForEach(sub =>
                               {
                                   sub.ServerRefreshCallBack.OnSqlServerSettingsUpdate(ss, DateTime.Now);
                               });
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Pushes an index job's new status to all subscribers; like SqlServerOptionsUpdated, it
        /// neither checks channel state nor prunes subscribers.
        /// </summary>
        public void IndexJobStatusChange(IndexJob job)
        {
            UseageWcf.AddFeatureUse(MethodInfo.GetCurrentMethod().Name);
            try
            {
                lock (_subscribers)
                {
                    _subscribers.ForEach(sub => sub.ServerRefreshCallBack.OnIndexJobStatusChange(job));
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
            }
        }

        /// <summary>
        /// Authenticates a duplex client and registers its callback channel. It returns an empty
        /// string on success and error text otherwise, including the exception message if any step
        /// throws, so callers must treat any non-empty result as failure.
        /// </summary>
        public async Task<string> Subscribe(string username, string pw, bool pwIsPlain, string assemblyVersion, List<string> WinPrincipals = null)
        {
            Console.WriteLine("Client (version: " + assemblyVersion + ") attempting to Subscribe...");
            UseageWcf.AddFeatureUse("Subscribe");
            try
            {
                // Only the first character of the version string is parsed, so "3.2.1" gives 3 and
                // "12.0" gives 1; a non-digit first character makes int.Parse throw, and the outer
                // catch returns that message.
                var clientVersion = int.Parse(assemblyVersion.Substring(0, 1));
                // Only a client newer than the server is refused: with AssemblyMajorVersion 3, a
                // "2.x" client passes and a "4.x" client is refused.
                if (clientVersion > AssemblyMajorVersion)
                {
                    return string.Format("Client version ({0}) does not match server version ({1})", clientVersion, AssemblyMajorVersion);
                }
                // When pwIsPlain is false, the password arrives encoded and is decoded before the
                // comparison below.
                if (!pwIsPlain)
                {
                    var decodedPw = priteZaCommon.Helper.StringDecode(pw);
                    pw = decodedPw;
                }


                bool authenticated = false;
                bool isAdmin = false;
                // Only two fixed user names are accepted. Administrator is checked against the
                // AdminPw setting and gets admin rights, Reader is checked against ReaderPw
                // without them, and any other name leaves authenticated false.
                if (username == "Administrator")
                {
                    string serverPw = _config.AppSettings.Settings["AdminPw"].Value;
                    if (pw == serverPw)
                    {
                        authenticated = true;
                        isAdmin = true;
                    }
                }
                else if (username == "Reader")
                {
                    var readerPw = _config.AppSettings.Settings["ReaderPw"].Value;
                    if (pw == readerPw)
                    {
                        authenticated = true;
                    }
                }

                if (!authenticated)
                {
                    return "Login/Password Error";
                }
                // The demo check runs after authentication, so wrong credentials are reported
                // first even when the demo has expired.
                if (UseageWcf.DemoExpired)
                {
                    return "Server demo has expired!";
                }

                // The names of the server groups returned for the client's Windows principals
                // become the subscriber's authorized list; .Result blocks until the lookup
                // completes.
                var serverGroups = _TriggerManager.GetServerGroups(WinPrincipals).Result;

                var authorizedWinPrincipalList = new List<string>();
                foreach (var serverGroup in serverGroups)
                {
                    authorizedWinPrincipalList.Add(serverGroup.name);
                }
                
                // The callback channel of the current call identifies the client, and it is also
                // the key that Unsubscribe and the Faulted handler match on.
                var cb = OperationContext.Current.GetCallbackChannel<IServerRefreshCallBack>();
                lock (_subscribers)
                {
                    // A client that subscribes twice on the same channel is not added again, and
                    // its Faulted handler is attached only once; the earlier admin flag and group
                    // list are kept.
                    if (!_subscribers.Select(x => x.ServerRefreshCallBack).Contains(cb))
                    {
                        var subscriber = new SecureSubscriber(cb, isAdmin, authorizedWinPrincipalList);
                        _subscribers.Add(subscriber);

                        ((ICommunicationObject)cb).Faulted += IServerRefreshCallBack_Faulted;
                    }
                }

                // After a successful subscribe the list holds at least this client, so sampling
                // switches to normal; Unsubscribe reverses this when the list becomes empty.
                if (_subscribers.Count > 0)
                {
                    HasClients = true;
                    _winService.SetServersToNormalSampling();
                }

                // The remote address is read only for the log message.
                var ep = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                string address = ep.Address;

                var msg = "Complete Subscribing OK for " + address;
                Console.WriteLine(msg);
                logger.Info(msg);

                return "";
            }
            catch (Exception exc)
            {
                string msg = "Error subscribing!";
                logger.Error(msg);
                ProcessException(exc, null);
                return exc.Message;
            }
        }

        /// <summary>
        /// Runs when a subscriber's channel faults. sender is the channel object itself, so entries
        /// are matched by reference identity.
        /// </summary>
        private void IServerRefreshCallBack_Faulted(object sender, EventArgs e)
        {
            Console.WriteLine("  !***! IServerRefreshCallBack_Faulted @ " + DateTime.Now.ToString());
            logger.Error(new Exception(),"  !***! IServerRefreshCallBack_Faulted; type: " + sender.GetType().ToString());
            try
            {
                // RemoveAll drops every entry that holds this channel, and the lock keeps it from
                // interleaving with broadcasts.
                lock (_subscribers) _subscribers.RemoveAll(x => ReferenceEquals(x.ServerRefreshCallBack, sender));
            }
            catch (Exception Ex)
            {
                logger.Error(Ex, "Cant remove faulted subscriber");
            }
        }

        /// <summary>
        /// Removes the calling client's subscriber, matched by its callback channel, and switches
        /// to background sampling when no subscribers remain. Failures are only logged, so the
        /// client gets no error.
        /// </summary>
        [OperationBehavior]
        public void Unsubscribe()
        {
            Console.WriteLine("UnSubscribe()");
            UseageWcf.AddFeatureUse("UnSubscribe");
            logger.Info("Unsubscribe() wcf subscriber");
            try
            {
                lock (_subscribers)
                {
                    var Callback = OperationContext.Current.GetCallbackChannel<IServerRefreshCallBack>();
                    var subscriber = _subscribers.FirstOrDefault(x => x.ServerRefreshCallBack == Callback);
                    if (subscriber != null)
                    {
                        _subscribers.Remove(subscriber);
                    }

                    Console.WriteLine("Complete UnSubscribe OK");

                    // The count is checked inside the same lock as the removal, so no Subscribe
                    // can add an entry between the removal and this check.
                    if (_subscribers.Count == 0)
                    {
                        HasClients = false;
                        _winService.SetServersToBackgroundSampling();
                    }
                }

                var ep = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                string address = ep.Address;

                var msg = "Complete UNSubscribing OK for " + address;
                Console.WriteLine(msg);
                logger.Info(msg);
            }
            catch
            {
                // The bare catch discards the exception itself, and only this fixed message is
                // logged.
                string msg = "Error UNSubscribing!";
                Console.WriteLine(msg);
                logger.Error(msg);
            }
        }

        /// <summary>
        /// Closes and removes every subscriber, emptying the list while holding the lock.
        /// </summary>
        public void RemoveAllSubscribers()
        {
            UseageWcf.AddFeatureUse(MethodInfo.GetCurrentMethod().Name);
            try
            {
                lock (_subscribers)
                {
                    // Each pass removes index 0 whether or not closing succeeded, so the loop
                    // always ends once the list is empty.
                    while (_subscribers.Count > 0)
                    {
                        try
                        {
                            // A callback that is not an ICommunicationObject gives null here; the
                            // exception that follows is caught by the inner catch, and the entry
                            // is still removed.
                            var x = _subscribers[0].ServerRefreshCallBack as ICommunicationObject;
                            if (x.State == CommunicationState.Opened)
                            {
                                // Only open channels are closed; channels in any other state are
                                // just dropped from the list.
                                x.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            ProcessException(e, null);
                        }

                        _subscribers.RemoveAt(0);
                    }
                }
            }
            catch (Exception e)
            {
                string msg = "Error unsubscribing all subscribers! \n" + e;
                logger.Error(msg);
                ProcessException(e, msg);
            }
        }

        /// <summary>
        /// Refreshes the session list of one SQL Server and returns a copy stripped of characters
        /// that would break XML serialization, or null on any failure.
        /// </summary>
        [OperationBehavior]
        public async Task<List<SessionRequest>> GetRefreshedSessions(string serverName)
        {
            UseageWcf.AddFeatureUse("GetRefreshedSessions");
            Console.WriteLine("GetRefreshedSessions() for " + serverName);
            try
            {
                var vm = GetSqlServerVm(serverName);
                await vm.ServerModel.RefreshSessions();
                // sometimes the xml serialization below is failing due to invalid xml characters (such as char 0x1) that we did not catch in queries
                // so finding & removing the problemm characters now before serialization to prevent failure
                // it would be more efficient to do this at the query level but we cannot add this additional logic to every piece of code that may call this
                var sessions = new List<SessionRequest>();
                // The model's list stays locked while its sessions are cleaned and copied, so
                // other code that locks the same list never sees it half updated.
                lock (vm.ServerModel.SessionRequests)
                {
                    foreach (var session in vm.ServerModel.SessionRequests)
                    {
                        // The cleaning writes back into the model's own session objects, so the
                        // model's data is cleaned as well as the returned copy.
                        session.Command = Helper.RemoveInvalidXMLChars(session.Command);
                        session.Query = Helper.RemoveInvalidXMLChars(session.Query);
                        session.EstimatedPlan = Helper.RemoveInvalidXMLChars(session.EstimatedPlan);
                        session.User = Helper.RemoveInvalidXMLChars(session.User);
                        session.PlanHandle = Helper.RemoveInvalidXMLChars(session.PlanHandle);
                        // A session that still fails a test serialization is logged and left out,
                        // so the returned list can be shorter than the model's.
                        var exc = Helper.TestSerialization<SessionRequest>(session, false);
                        if (exc != null)
                        {
                            logger.Error(exc, "SessionRequest Serialization still failed after RemoveInvalidXMLChars():");
                            continue;
                        }
                        sessions.Add(session);
                    }
                }

                lock (_currentStatusResponsesLock)
                {
                    SqlServerStatusResponse response;
                    if (_currentSqlStatusResponses.TryGetValue(serverName, out response))
                    {
                        // The cached status response receives the model's full list object, not
                        // the filtered copy, and only when a response for this server name is
                        // already cached.
                        response.SessionRequests = vm.ServerModel.SessionRequests;
                    }
                }
                
                logger.Trace("Returning GetRefreshedSessions");
                return sessions;
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
                return null;
            }
        }

        /// <summary>
        /// Refreshes the session list of one Azure database and returns it, or null on failure;
        /// includeText is passed through to the refresh.
        /// </summary>
        [OperationBehavior]
        public async Task<List<SessionRequest>> GetRefreshedAzureDbSessionsAsync(string serverName, string dbName, bool includeText)
        {
            UseageWcf.AddFeatureUse("GetRefreshedAzureDbSessions");
            Console.WriteLine("GetRefreshedAzureDbSessions() for " + serverName);
            try
            {
                var vm = GetAzureDbVm(serverName, dbName);
                // ConfigureAwait(false) lets the rest of the method continue without returning to
                // the captured context.
                await vm.AzureDb.RefreshSessionsAsync(includeText).ConfigureAwait(false);
                // The model's own list is returned as is, without the XML character cleaning that
                // GetRefreshedSessions performs.
                return vm.AzureDb.SessionRequests;
            }
            catch (Exception e)
            {
                logger.Error(e);
                ProcessException(e, null);
                return null;
            }
        }

        /// <summary>
        /// Adds a new SQL Server to monitoring in a fixed order: name check, license limit,
        /// connection test, permission check, saving to file, building the view model, wiring
        /// events and connecting. It returns an empty string on success, and any other result is an
        /// error message.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestConnectSqlServer(string serverName, string userName, string passWord)
        {
            Console.WriteLine("Attempting to connect to requested server ");
            logger.Info("Starting RequestConnectSqlServer()");

            try
            {
                UseageWcf.AddFeatureUse("RequestConnectSqlServer");
                var result = new ConnectionAttemptResult();

                if (string.IsNullOrEmpty(serverName))
                {
                    return "Server name required";
                }
                // With _maxConnections at 5, a new server is refused once five connections are
                // counted.
                if (_winService.CurrentConnections >= _maxConnections)
                {
                    result.Message = "Server License Connection Limit Reached (" + _maxConnections + ")";
                    return result.Message;
                }

                string err;
                string connectionStr;
                // An empty user name selects the connection test and connection string without SQL
                // credentials; otherwise the supplied user name and password are used for both.
                if (string.IsNullOrEmpty(userName))
                {
                    err = await SqlDataAccess.VerifySqlConnection(serverName);
                    connectionStr = SqlDataAccess.CreateSqlConnectionString(serverName, "");
                }
                else
                {
                    err = await SqlDataAccess.VerifySqlConnection(serverName,userName,passWord);
                    connectionStr = SqlDataAccess.CreateSqlConnectionString(serverName, userName, passWord, "");
                }

                // A null error means the connection test passed; any other text is returned to the
                // caller after a prefix.
                if (err == null) // test that we can connect first
                {
                    // connection test okay, now add it to memory and file
                    try
                    {
                        // A non-empty result stops the add before anything is saved, and that text
                        // is returned as is.
                        var permsErr = SqlDataAccess.VerifyNecessarySqlPerms(connectionStr);
                        if (!string.IsNullOrEmpty(permsErr))
                        {
                            return permsErr;
                        }

                        // The new GUID identifies the server in both the file entry and the view
                        // model.
                        var guid = Guid.NewGuid();
                        var guidStr = guid.ToString();
                       
                        // An empty password is saved as an empty string; otherwise only the
                        // protected form goes to the file, while the view model below receives the
                        // password as given.
                        string protectedPw = "";
                        if (!string.IsNullOrEmpty(passWord))
                        {
                            protectedPw = Helper.ProtectPw(passWord, k1, k2);
                        }
                        // Saving happens before the view model is built; if a later step throws,
                        // the inner catch returns its message and this saved entry is not removed
                        // here.
                        XElement serverElement = _winService.AddServerToFile(serverName, guidStr, userName, protectedPw, InstanceType.Sql, DefaultRefreshInterval);

                        // The view model uses DefaultRefreshInterval, the same interval just
                        // written to the file, and receives the element returned by the save.
                        var vm = new SqlServerVM(serverName, guidStr, userName, passWord, DefaultRefreshInterval, UseageWcf.AppDataFolder, new LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry), serverElement, true);
                        vm.QueryTimeoutSeconds = 20; //default query timeout of 20 seconds
                        vm.RetryConnectionMinutes = 1; // use default repeat connect attempt interval of 1 minute
                        vm.WriteToLog = true; // log sessions by default
                        vm.BackgroundSamplingIntervalMinutes = 1;

                        // The server is added to the service's list and the index manager is
                        // resynced before events are wired and Connect is awaited.
                        _winService.InsertNewServerIntoList(vm);
                        SyncSqlServersToIndexManager();

                        // wire up server events
                        vm.DataRefreshed += _winService.HandleMonitoredSqlServerVmRefresh;
                        vm.RefreshStopped += _winService.HandleMonitoredSqlServerVmRefreshStopped;
                        vm.RefreshStarted += _winService.HandleMonitoredSqlServerVmRefreshStarted;

                        // Extended events from this server go to the static queue that
                        // ExEventProcessTimedEvent flushes.
                        vm.ExEventRaised += ExEvents_ExEventRaised;

                        // connect to server async
                        await vm.Connect();

                        Console.WriteLine("Complete new sql server connection OK");
                        logger.Info("Complete new sql server connection OK");
                        // The empty string tells the caller that the add succeeded.
                        return "";
                    }
                    catch (Exception e)
                    {
                        string msg = "Error adding new sql server after it was connected to OK\n" + e;
                        logger.Error(msg);
                        ProcessException(e, msg);
                        return msg;
                    }
                }
                else
                {
                    string msg = "*COULD NOT CONNECT* to new sql server\n" + err;
                    Console.WriteLine(msg);
                    logger.Info(msg);
                    return msg;
                }
            }
            catch (Exception e)
            {
                string msg = "Error adding new sql server\n" + e;
                logger.Error(msg);
                Console.WriteLine(msg);
                return msg;
            }
        }

        /// <summary>
        /// Queues one extended event from any server. The queue is static, so all instances and
        /// servers share it.
        /// </summary>
        static void ExEvents_ExEventRaised(ExEvent exEvent)
        {
            try
            {
                lock (_exEventsQueue)
                {
                    // Invalid XML characters are stripped from the batch text before queuing,
                    // because the queue is later sent over the callback channel.
                    exEvent.BatchText = Helper.RemoveInvalidXMLChars(exEvent.BatchText);
                    _exEventsQueue.Add(exEvent);
                }
            }
            catch (Exception e)
            {
                ReportExEventsException(e);
            }
        }

        /// <summary>
        /// Timer handler that sends every queued extended event to all subscribers and then empties
        /// the queue.
        /// </summary>
        void ExEventProcessTimedEvent(object sender, ElapsedEventArgs e)
        {
            // An empty queue returns early, so no empty batch is ever sent.
            if (_exEventsQueue.Count == 0)
            {
                return;
            }
            try
            {
                lock (_subscribers)
                {
                    // Each subscriber receives the whole queue object while it is locked, so the
                    // static handler cannot add to it during a send.
                    _subscribers.ForEach(sub =>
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
                // The queue is cleared even when sending failed partway, so events are not retried
                // and subscribers after the failing one miss them.
                lock (_exEventsQueue)
                {
                    _exEventsQueue.Clear();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Error clearing ex events queue");
            }
        }

        /// <summary>
        /// Logs extended-event errors at most once every five minutes and drops the rest.
        /// </summary>
        static void ReportExEventsException(Exception ex)
        {
            // If a report was logged at minute 0, an error at minute 3 is dropped, and one at
            // minute 6 is logged and restarts the window.
            if ((DateTime.Now - _lastExEventProcessErrorReportDt) > TimeSpan.FromMinutes(5))
            {
                logger.Error(ex, "Server ExEvents_ExEventRaised");
                _lastExEventProcessErrorReportDt = DateTime.Now;
            }
        }
    }
}
