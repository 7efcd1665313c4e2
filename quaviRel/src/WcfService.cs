/*
 * Keeps the latest status response for each monitored server and pushes those responses to WCF
 * callback subscribers. SqlServerRefreshed builds a full SQL Server response and stores it by
 * server name under _currentStatusResponsesLock. SendResponsesToSubscribers runs on a timer tick
 * and copies the cached SQL, Azure server, Azure database, PostgreSQL and MySQL responses. For
 * each response it walks a copy of _subscribers and filters by server group. SQL responses are
 * slimmed per send, serialization is tested and repaired, and then the matching callback is
 * called. Subscribers with closed channels or certain callback failures are dropped.
 * SqlServerStarted and SqlServerStopped broadcast state changes, and _subscribers is always locked
 * before _currentStatusResponsesLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Timers;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using NLog;

namespace quaviRel
{
    public partial class WcfService
    {
        /// <summary>
        /// Builds a reduced response for one subscriber. Fields are assigned by reference, not
        /// cloned, so anything later done to the lists or their items also changes the cached
        /// response. The three try blocks are independent: an exception in one logs and leaves only
        /// that block's remaining fields unset.
        /// </summary>
        private SqlServerStatusResponse SlimSqlServerResponse(SqlServerStatusResponse inResponse)
        {
            // Fields not copied below keep their defaults, so lists left out for a server arrive
            // at the client as null rather than empty.
            SqlServerStatusResponse outRtn = new SqlServerStatusResponse();

            // This lookup sits outside the try blocks, so an exception here escapes to the caller.
            // A null result makes the later uses of sqlServerVm throw when they are reached. The
            // catch of that block then leaves the rest of its fields unset.
            SqlServerVM sqlServerVm = GetSqlServerVm(inResponse.Name);
            try
            {
                // The counter is copied first because the later send logic reads
                // slim.RefreshCounter to decide whether an uninterested server is sent on this
                // tick.
                outRtn.RefreshCounter = inResponse.RefreshCounter;

                // these are small and needed un-filtered to update e.g. VM
                outRtn.AlertsSnoozeTime = inResponse.AlertsSnoozeTime;
                outRtn.CurrentAlerts = inResponse.CurrentAlerts;
                outRtn.DisplayName = inResponse.DisplayName;
                outRtn.IsLicensed = inResponse.IsLicensed;
                outRtn.IsUserInterestedInServer = inResponse.IsUserInterestedInServer;
                outRtn.DefaultTraceRunning = inResponse.DefaultTraceRunning;
                outRtn.ErrorMessage = inResponse.ErrorMessage;
                outRtn.SqlConnectionErrorMessage = inResponse.SqlConnectionErrorMessage;
                outRtn.ExecuteEveryMinuteQueries = inResponse.ExecuteEveryMinuteQueries;
                outRtn.FailedGetWmiData = inResponse.FailedGetWmiData;
                outRtn.elbeRiaMemoryMb = inResponse.elbeRiaMemoryMb;
                // Waits, CurrentWaits and the replica dictionary are shared by reference like the
                // fields above, with no filtering by database.
                outRtn.Waits = inResponse.Waits;
                outRtn.CurrentWaits = inResponse.CurrentWaits;
                outRtn.DbReplicaPerfDictionary = inResponse.DbReplicaPerfDictionary;
                // files can be big
                if (inResponse.FileIo?.Count > 0)
                    if (inResponse.RefreshCounter < 5 || sqlServerVm.IsUserInterestedDriveCounters())
                        outRtn.FileIo = inResponse.FileIo;
                // small if need to convert to basic
                if (inResponse.IsUserInterestedInServer)
                {
                    // An every-minute cycle sends the full file list. Otherwise an interested
                    // server gets the compact BasicFile form, which carries only ids, read and
                    // write counts and stall times.
                    if (outRtn.ExecuteEveryMinuteQueries)
                    {
                        // On an every-minute cycle this assigns the full list even when the check
                        // above skipped it, for example at counter 9 with no interest in drive
                        // counters.
                        outRtn.FileIo = inResponse.FileIo;
                    }
                    else if (inResponse.FileIo != null)
                    {
                        // FileIo set by the earlier check is not cleared here. An interested
                        // server at counter below 5 therefore gets both the full FileIo list and
                        // this compact list. Each BasicFile is a new object, so later edits to it
                        // do not touch the cached File items.
                        outRtn.BasicFileIo = new List<BasicFile>();
                        foreach (priteZaCommon.DTO.Sql.File file in inResponse.FileIo)
                        {
                            BasicFile b = new BasicFile();
                            b.DbId = file.DbId;
                            b.Id = file.Id;
                            b.Reads = file.NumOfReads;
                            b.Writes = file.NumOfWrites;
                            b.RSM = file.IoReadStallMs;
                            b.WSM = file.IoWriteStallMs;
                            outRtn.BasicFileIo.Add(b);
                        }
                    }

                    // Backups are shared only for servers the user is interested in. For other
                    // servers the field stays null.
                    outRtn.Backups = inResponse.Backups;
                }
            }
            catch (Exception ex)
            {
                // The label identifies this first block. Fields after the failing line in this
                // block stay at their defaults, and the next two blocks still run.
                logger.Error(ex, "SlimSqlServerResponse");
            }

            try
            {
                // Permission flags and connection state are copied for every server, interested or
                // not, so clients can show access and connection problems at any time.
                outRtn.HasAlterAnyConnection = inResponse.HasAlterAnyConnection;
                outRtn.HasAlterTrace = inResponse.HasAlterTrace;
                outRtn.HasReadErrorLog = inResponse.HasReadErrorLog;
                outRtn.HasSysJobs = inResponse.HasSysJobs;
                outRtn.HasSsrs = inResponse.HasSsrs;
                outRtn.HasTraceFlag1222 = inResponse.HasTraceFlag1222;
                outRtn.HasViewAnyDatabase = inResponse.HasViewAnyDatabase;
                outRtn.HasViewAnyDefinition = inResponse.HasViewAnyDefinition;
                outRtn.HasViewServerState = inResponse.HasViewServerState;
                outRtn.HasAlterAnyEventSession = inResponse.HasAlterAnyEventSession;
                outRtn.IsConnected = inResponse.IsConnected;
                outRtn.PerfmonSqlCountersConnected = inResponse.PerfmonSqlCountersConnected;
                outRtn.PerfmonServerCountersConnected = inResponse.PerfmonServerCountersConnected;
                outRtn.ListAlwaysOnDatabases = inResponse.ListAlwaysOnDatabases;
                outRtn.ListAlwaysOnGroups = inResponse.ListAlwaysOnGroups;
                outRtn.ListAlwaysOnReplicas = inResponse.ListAlwaysOnReplicas;
                outRtn.LoginType = inResponse.LoginType;
                // Name is set only in this second block. If an earlier line here throws, the slim
                // response goes out without a server name.
                outRtn.Name = inResponse.Name;
                outRtn.NewDeadlocks = inResponse.NewDeadlocks;
                outRtn.PointInTimeCountersDictionary = inResponse.PointInTimeCountersDictionary;
                outRtn.RefreshInterval = inResponse.RefreshInterval;

                outRtn.ServerFound = inResponse.ServerFound;
                outRtn.UserName = inResponse.UserName;
                if (inResponse.IsUserInterestedInServer)
                {
                    // Request, session and drive counter data are the heavier per-server lists.
                    // They are sent only for servers the user is interested in, and otherwise stay
                    // null.
                    outRtn.Requests = inResponse.Requests;
                    outRtn.SessionRequests = inResponse.SessionRequests;
                    outRtn.BasicRequests = inResponse.BasicRequests;
                    outRtn.PhysicalDriveCounters = inResponse.PhysicalDriveCounters;
                    outRtn.LogicalDriveCounters = inResponse.LogicalDriveCounters;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            try
            {
                // uiDbList holds the upper-cased names of databases whose
                // IncludeDatabaseMetricsSetTime is within the last two minutes. A database set 90
                // seconds ago is included, while one set 150 seconds ago is not.
                List<string> uiDbList = new List<string>();
                // The child view model is found by its type name string. A null result leaves
                // uiDbList empty, so on a normal cycle no per-database counters pass the filter
                // below.
                SqlDbSummaryVM uiDbs = (SqlDbSummaryVM) TVIHelper.GetTVIChildVm(sqlServerVm, "SqlDbSummaryVM");
                if (uiDbs != null)
                    foreach (SqlDbVM db in uiDbs?.Children)
                        if (db.IncludeDatabaseMetricsSetTime > DateTime.Now.AddMinutes(-2))
                            uiDbList.Add(db.DbName.ToUpper());

                // ServerPerfCounters is always a new list here. Dropping counters from it leaves
                // the cached response's list unchanged.
                outRtn.ServerPerfCounters = new List<PCntr>();

                // An every-minute cycle keeps all counters. Otherwise a counter is kept only when
                // its Inst, trimmed and upper-cased, matches a recently selected database, so "
                // Sales " matches a database named sales.
                if (inResponse.ServerPerfCounters != null)
                    foreach (PCntr cv in inResponse.ServerPerfCounters)
                        if (outRtn.ExecuteEveryMinuteQueries)
                        {
                            outRtn.ServerPerfCounters.Add(cv);
                        }
                        else if (uiDbList.Contains(cv.Inst.Trim().ToUpper()))
                        {
                            outRtn.ServerPerfCounters.Add(cv);
                        }

                if (inResponse.IsUserInterestedInServer)
                {
                    // Index activity rows are kept only for databases in uiDbList. The match is on
                    // upper-cased names, so case differences do not matter.
                    outRtn.DbIndexActivity = new List<DbIndexActivity>();
                    // A null DbIndexActivity or DbTriggerActivity throws here. The catch at the
                    // end of this block then leaves the later fields of the block unset.
                    foreach (DbIndexActivity db in inResponse.DbIndexActivity)
                        if (uiDbList.Contains(db.dbname.ToUpper()))
                            outRtn.DbIndexActivity.Add(db);
                }

                if (inResponse.IsUserInterestedInServer)
                {
                    // Trigger activity is filtered the same way as index activity. A null source
                    // list throws and also leaves DbProperties and every later field in this block
                    // unset.
                    outRtn.DbTriggerActivity = new List<DbTriggerActivity>();
                    foreach (DbTriggerActivity db in inResponse.DbTriggerActivity)
                        if (uiDbList.Contains(db.dbname.ToUpper()))
                            outRtn.DbTriggerActivity.Add(db);

                    // DbProperties is shared whole, with no per-database filter.
                    outRtn.DbProperties = inResponse.DbProperties;
                }

                // Uses the view model's refresh counter, not the one in the response, so DbPerms
                // is sent only while that counter is exactly 2.
                if (sqlServerVm.ServerModel.RefreshCounter == 2)
                    outRtn.DbPerms = inResponse.DbPerms;


                // Heavier server-wide data is sent on every-minute cycles and during the first
                // four refreshes of the view model (counter 0 to 3).
                if (inResponse.ExecuteEveryMinuteQueries || sqlServerVm.ServerModel.RefreshCounter < 4)
                {
                    // These four fields are shared by reference and are not filtered by database.
                    outRtn.ServerProperties = inResponse.ServerProperties;
                    outRtn.AccessLevel = inResponse.AccessLevel;
                    outRtn.RingBufferCpu = inResponse.RingBufferCpu;
                    outRtn.RingBufferNonCpu = inResponse.RingBufferNonCpu;
                    if (inResponse.IsUserInterestedInServer)
                    {
                        // DbStorage is copied into a new list, so the list itself is not shared
                        // with the cache, though its items still are. A null source list throws
                        // here, which leaves Schedulers, Cores and Processes unset.
                        outRtn.DbStorage = new List<DbStorage>();
                        foreach (DbStorage stor in inResponse.DbStorage)
                            outRtn.DbStorage.Add(stor);
                    }
                }

                if (inResponse.IsUserInterestedInServer)
                {
                    // Schedulers, cores and processes are sent on every interested cycle, not only
                    // on every-minute ones.
                    outRtn.Schedulers = inResponse.Schedulers;
                    outRtn.Cores = inResponse.Cores;
                    outRtn.Processes = inResponse.Processes;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            // Every exception after the view model lookup is caught above, so a partly filled
            // object is returned rather than null.
            return outRtn;
        }

        /// <summary>
        /// Handles the refresh event for one SQL Server. It replaces that server's cached response,
        /// and the next timer tick sends it.
        /// </summary>
        public void SqlServerRefreshed(SqlServerRegeristeredEventArgs args)
        {
            string svrName = args.SqlServerVm.Name;
            try
            {
                // Pending NLog output is flushed at the start of each server refresh.
                NLog.LogManager.Flush();
                // The full, unslimmed response is built from the server name alone. Slimming is
                // deferred to SendResponsesToSubscribers, where it runs per subscriber.
                SqlServerStatusResponse response = GenerateSqlServerStatusResponse(svrName);
                // The timer thread reads these dictionaries, so the add-or-replace must be done
                // under the same lock. The full response is stored here, and slimming happens per
                // send.
                lock (_currentStatusResponsesLock)
                {
                    // A new name is added and an existing one is overwritten, so the dictionary
                    // holds one latest response per server name.
                    if (_currentSqlStatusResponses.TryGetValue(svrName, out SqlServerStatusResponse ignored) == false)
                        _currentSqlStatusResponses.Add(svrName, response);
                    else
                        _currentSqlStatusResponses[svrName] = response;
                }
            }
            catch (Exception ex)
            {
                // On failure the previous cached response for this server, if any, stays in place
                // and is sent again on the next tick.
                logger.Error(ex);
                ProcessException(ex);
            }

            // The counter and the collection check run even when building the response failed.
            _totalRefreshCounter++;
            // GCIfRequired is reached on every refresh, after _totalRefreshCounter has been
            // incremented.
            GCIfRequired();
        }

        private bool RequireExplicitGroupMembership()
        {
            // This is read for every server and subscriber pair. A missing key or a value other
            // than true or false throws, and the general catch then aborts that subscriber.
            return bool.Parse(_config.AppSettings.Settings["RequireExplicitGroupMembership"].Value);
        }

        /// <summary>
        /// Elapsed handler of a System.Timers timer, so it runs on a thread pool thread while
        /// SqlServerRefreshed may be writing the response dictionaries.
        /// </summary>
        private void SendResponsesToSubscribers(object sender, ElapsedEventArgs e)
        {
            // With no subscribers the method returns at once, so HasClients is not updated on this
            // path.
            if (_subscribers == null || !_subscribers.Any()) return;
            // v records the last step reached. It is appended to the log message in the general
            // catch, to show where a send failed.
            string v = "1,";
            try
            {
                // temp is a snapshot. Responses added or replaced after the copy are picked up
                // only on a later tick.
                List<ServerResponse> temp = new List<ServerResponse>();
                // The responses from all server types are copied under the lock, so callbacks to
                // clients run without holding the responses lock.
                lock (_currentStatusResponsesLock)
                {
                    // Responses are gathered in a fixed order, SQL first, then Azure server, Azure
                    // database, PostgreSQL and MySQL, and are sent in that same order.
                    temp.AddRange(_currentSqlStatusResponses.Values);
                    v = "2,";
                    temp.AddRange(_currentAzureServerStatusResponses.Values);
                    v = "3,";
                    temp.AddRange(_currentAzureDbStatusResponses.Values);
                    v = "4,";
                    temp.AddRange(_currentPgStatusResponses.Values);
                    v = "4.1,";
                    temp.AddRange(_currentMySqlStatusResponses.Values);
                    v = "4.1.1,";
                }

                // The _subscribers lock is taken again for each response. A subscriber added
                // between two responses therefore gets only the responses that follow.
                foreach (ServerResponse s in temp)
                    lock (_subscribers)
                    {
                        // badSubs is built anew for each response, and its members are removed
                        // from _subscribers before the next response is sent.
                        List<SecureSubscriber> badSubs = new List<SecureSubscriber>();
                        List<SecureSubscriber> subscribersCopy = new List<SecureSubscriber>();
                        v = "5,";
                        // The loop works on a copy, and then on a further ToList copy, so removing
                        // subscribers later cannot break the enumeration.
                        foreach (SecureSubscriber sub in _subscribers) subscribersCopy.Add(sub);
                        v = "6,";
                        foreach (SecureSubscriber subscriber in subscribersCopy.ToList())
                            try
                            {
                                v = "7,";
                                // A null entry is skipped and left in _subscribers.
                                if (subscriber == null) continue;
                                v = "8,";
                                // for admins and standards mode, they can all get all servers
                                if (RequireExplicitGroupMembership())
                                    if (subscriber.IsInAdminRole == false)
                                    {
                                        v = "9,";
                                        // When RequireExplicitGroupMembership is true, a non-admin
                                        // receives a server only if its group name is in
                                        // AllowedServerGroups. When it is false, every subscriber
                                        // receives every server.
                                        string serverGroupName = s.ServerGroupName;
                                        v = "10,";
                                        if (!subscriber.AllowedServerGroups.Contains(serverGroupName))
                                        {
                                            v = "11,";
                                            continue; // skip this server cos the user is not interested in the group
                                        }

                                        v = "12,";
                                    }

                                v = "13,";
                                // The callback proxy is cast to ICommunicationObject only to read
                                // its channel state. A cast failure goes to the general catch,
                                // which drops the subscriber.
                                ICommunicationObject callbackComms = (ICommunicationObject) subscriber.ServerRefreshCallBack;
                                v = "14,";
                                // Only channels in the Opened state get callbacks. Any other state
                                // aborts the channel and drops the subscriber.
                                if (callbackComms.State ==
                                    CommunicationState.Opened)
                                {
                                    // Each callback runs under _SqlRefreshNotifyLock while
                                    // _subscribers is already held, so that lock comes after
                                    // _subscribers in the lock order.
                                    lock (_SqlRefreshNotifyLock)
                                    {
                                        if (s is SqlServerStatusResponse)
                                        {
                                            v = "15,";
                                            // The slim copy depends only on the cached response,
                                            // not on the subscriber. It is still rebuilt for each
                                            // subscriber, so every subscriber of a server gets the
                                            // same content.
                                            SqlServerStatusResponse slim =
                                                SlimSqlServerResponse((SqlServerStatusResponse) s);
                                            // continue here and below moves to the next
                                            // subscriber. The current subscriber stays registered
                                            // and misses only this server on this tick.
                                            if (slim == null) continue;
                                            // Servers the user is not interested in are sent only
                                            // on odd refresh counters and never on an every-minute
                                            // cycle. For example, counters 1, 3 and 5 go out,
                                            // while 2 and 4 are skipped.
                                            if (!slim.IsUserInterestedInServer)
                                                if (slim.ExecuteEveryMinuteQueries ||
                                                    slim.RefreshCounter % 2 == 0)
                                                    continue;
                                            v = "16,";
                                            // A null result means the test passed. Any exception
                                            // object means the response would fail when sent over
                                            // the channel.
                                            Exception serializationError =
                                                Helper.TestSerialization<SqlServerStatusResponse>(slim, false);
                                            // On a failure the first fix strips invalid XML
                                            // characters from the string fields of the list items.
                                            // If the response still fails, each list is tested on
                                            // its own and only the lists that fail are cleared.
                                            if (serializationError != null)
                                            {
                                                // Only these listed string fields are cleaned, and
                                                // each list is skipped when it is null.
                                                slim.BasicRequests?.ForEach(x =>
                                                {
                                                    x.Pr = Helper.RemoveInvalidXMLChars(x.Pr);
                                                    x.St = Helper.RemoveInvalidXMLChars(x.St);
                                                    x.BlId = Helper.RemoveInvalidXMLChars(x.BlId);
                                                });
                                                slim.CurrentAlerts?.ForEach(x =>
                                                {
                                                    x.UniqueId = Helper.RemoveInvalidXMLChars(x.UniqueId);
                                                    x.Comment = Helper.RemoveInvalidXMLChars(x.Comment);
                                                    x.Description = Helper.RemoveInvalidXMLChars(x.Description);
                                                });
                                                slim.NewDeadlocks?.ForEach(x =>
                                                {
                                                    x.ResourceObjects = Helper.RemoveInvalidXMLChars(x.ResourceObjects);
                                                    x.QueryText = Helper.RemoveInvalidXMLChars(x.QueryText);
                                                    x.Graph = Helper.RemoveInvalidXMLChars(x.Graph);
                                                });
                                                slim.Processes?.ForEach(x =>
                                                {
                                                    x.ProcessName = Helper.RemoveInvalidXMLChars(x.ProcessName);
                                                    x.Description = Helper.RemoveInvalidXMLChars(x.Description);
                                                });
                                                slim.Requests?.ForEach(x =>
                                                {
                                                    x.Command = Helper.RemoveInvalidXMLChars(x.Command);
                                                    x.Query = Helper.RemoveInvalidXMLChars(x.Query);
                                                    x.EstimatedPlan = Helper.RemoveInvalidXMLChars(x.EstimatedPlan);
                                                    x.User = Helper.RemoveInvalidXMLChars(x.User);
                                                });
                                                slim.SessionRequests?.ForEach(x =>
                                                {
                                                    x.Command = Helper.RemoveInvalidXMLChars(x.Command);
                                                    x.Query = Helper.RemoveInvalidXMLChars(x.Query);
                                                    x.EstimatedPlan = Helper.RemoveInvalidXMLChars(x.EstimatedPlan);
                                                    x.User = Helper.RemoveInvalidXMLChars(x.User);
                                                    x.PlanHandle = Helper.RemoveInvalidXMLChars(x.PlanHandle);
                                                });
                                                v = "17,";
                                                // The retest runs after every listed field has been
                                                // cleaned. The individual list tests below run only
                                                // if this whole-response test still fails.
                                                serializationError = Helper.TestSerialization<SqlServerStatusResponse>(slim, true);

                                                if (serializationError != null)
                                                {
                                                    v = "18,";
                                                    logger.Error(serializationError,
                                                        "SqlServerStatusResponse Serialization still failed after RemoveInvalidXMLChars():");
                                                    // Each list is tested on its own, so one bad list
                                                    // does not cost the client the others.
                                                    serializationError = Helper.TestSerialization<List<BasicRequest>>(slim.BasicRequests,
                                                        true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "BasicRequests serialization failed after RemoveInvalidXMLChars() so clearing:");
                                                        // BasicRequests here is the same list object the
                                                        // cached response holds, because the slim copy
                                                        // shares references, so Clear empties it for every
                                                        // later subscriber of this server until the next
                                                        // refresh replaces the cached response. The same
                                                        // applies to each Clear below, and to the character
                                                        // stripping above, which edits the shared items in
                                                        // place.
                                                        slim.BasicRequests.Clear();
                                                    }

                                                    serializationError = Helper.TestSerialization<List<Alert>>(slim.CurrentAlerts, true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "CurrentAlerts serialization failed after RemoveInvalidXMLChars() so clearing:");
                                                        slim.CurrentAlerts.Clear();
                                                    }

                                                    serializationError = Helper.TestSerialization<List<Deadlock>>(slim.NewDeadlocks,
                                                        true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "NewDeadlocks serialization failed after RemoveInvalidXMLChars() so clearing:");
                                                        slim.NewDeadlocks.Clear();
                                                    }

                                                    serializationError = Helper.TestSerialization<List<ServerProcess>>(slim.Processes,
                                                        true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "Processes serialization failed after RemoveInvalidXMLChars() so clearing:");
                                                        slim.Processes.Clear();
                                                    }

                                                    serializationError = Helper.TestSerialization<List<Request>>(slim.Requests, true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "Requests serialization failed after RemoveInvalidXMLChars() so clearing:");
                                                        slim.Requests.Clear();
                                                    }

                                                    serializationError = Helper.TestSerialization<List<SessionRequest>>(
                                                        slim.SessionRequests, true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "SessionRequests serialization failed after RemoveInvalidXMLChars() so clearing:");
                                                        slim.SessionRequests.Clear();
                                                    }

                                                    v = "19,";
                                                    // The final test decides whether this subscriber
                                                    // gets the response at all. A failure skips only
                                                    // this subscriber, who stays registered.
                                                    serializationError = Helper.TestSerialization<SqlServerStatusResponse>(slim,
                                                        true);
                                                    if (serializationError != null)
                                                    {
                                                        logger.Error(serializationError,
                                                            "SqlServerStatusResponse Serialization still failed after clearing response lists:");
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        logger.Info(
                                                            "Serialization issue fixed by clearing response lists.");
                                                        v = "20,";
                                                    }
                                                }
                                            }


                                            // The callback time is local server time from
                                            // DateTime.Now.
                                            subscriber.ServerRefreshCallBack.OnSqlServerRefreshed(slim, DateTime.Now);
                                            v = "21,";
                                        }
                                        else if (s is AzureServerStatusResponse)
                                        {
                                            // not sent to subscribers
                                        }
                                        else if (s is AzureDbStatusResponse)
                                        {
                                            // The Azure database response is the cached object
                                            // itself, with no slim copy.
                                            AzureDbStatusResponse resp = (AzureDbStatusResponse) s;

                                            Exception serializationError = Helper.TestSerialization<AzureDbStatusResponse>(resp, false);
                                            // Unlike the SQL path, a failure clears all six lists
                                            // at once with no character cleaning. Because resp is
                                            // cached, later subscribers also get the empty lists
                                            // until the next refresh replaces it.
                                            if (serializationError != null)
                                            {
                                                // remove any strings
                                                resp.BasicRequests.Clear();
                                                resp.CurrentAlerts.Clear();
                                                resp.NewDeadlocks.Clear();
                                                resp.Processes.Clear();
                                                resp.Requests.Clear();
                                                resp.SessionRequests.Clear();

                                                serializationError = Helper.TestSerialization<AzureDbStatusResponse>(resp, true);

                                                if (serializationError != null)
                                                {
                                                    logger.Error(serializationError,
                                                        "Serialization still failed after removing response strings:");
                                                    continue;
                                                }

                                                logger.Info("Serialization issue fixed by removing strings.");
                                            }


                                            subscriber.ServerRefreshCallBack.OnAzureDbRefreshed(resp, DateTime.Now);
                                        }
                                        else if (s is PgServerStatusResponse)
                                        {
                                            // PostgreSQL responses are sent as cached, with no
                                            // slimming or serialization test.
                                            PgServerStatusResponse resp = (PgServerStatusResponse) s;
                                            subscriber.ServerRefreshCallBack.OnPgServerRefreshed(resp, DateTime.Now);
                                        }
                                        else if (s is MySqlServerStatusResponse)
                                        {
                                            // MySQL responses are also sent as cached, with no
                                            // slimming or serialization test.
                                            MySqlServerStatusResponse resp = (MySqlServerStatusResponse) s;
                                            subscriber.ServerRefreshCallBack.OnMySqlServerRefreshed(resp, DateTime.Now);
                                        }
                                    }
                                }
                                else
                                {
                                    // The channel is aborted and the subscriber is queued in
                                    // badSubs, which removes it after this server's pass.
                                    v = "22,";
                                    // SUBSCRIBER appears to have died, abort it.
                                    callbackComms.Abort();
                                    badSubs.Add(subscriber);
                                }

                                // Reaching this step means this subscriber's pass ended normally.
                                v = "23,";
                            }
                            catch (CommunicationObjectFaultedException faultedEx)
                            {
                                // A faulted channel drops the subscriber without calling Abort.
                                // The response size is then logged, since an oversized or odd
                                // message can fault a channel.
                                logger.Error(faultedEx);
                                badSubs.Add(subscriber);
                                LogResponseContent(s);
                            }
                            catch (CommunicationObjectAbortedException abortedEx)
                            {
                                // A channel that is already aborted is dropped the same way, and
                                // the response size is logged.
                                logger.Error(abortedEx, "Subscriber aborted exception");
                                badSubs.Add(subscriber);
                                LogResponseContent(s);
                            }
                            catch (FaultException f)
                            {
                                // A FaultException is a reply from the client side. The subscriber
                                // stays registered and will be tried again next tick.
                                logger.Error(f, "subscriber.OnSqlServerRefreshed FaultException");
                            }
                            catch (InsufficientMemoryException insufficientMemoryEx)
                            {
                                // Memory failures keep the subscriber and force a logged
                                // collection. The next subscriber is then tried.
                                logger.Error(insufficientMemoryEx, "MEMORY!");
                                LoggedGc();
                            }
                            catch (OutOfMemoryException outOfMemoryEx)
                            {
                                // Same handling as InsufficientMemoryException: the subscriber is
                                // kept and a logged collection runs.
                                logger.Error(outOfMemoryEx, "MEMORY!");
                                LoggedGc();
                            }

                            catch (Exception exe)
                            {
                                ((ICommunicationObject) subscriber.ServerRefreshCallBack).Abort();
                                // Any other failure aborts and drops the subscriber. The v marker
                                // in the log shows the last step reached before the failure.
                                badSubs.Add(subscriber);

                                logger.Error(exe, "subscriber.OnSqlServerRefreshed;\ndbgmsg: " + v);
                                ProcessException(exe);
                            }

                        try
                        {
                            // Removal happens after the pass over this server, so the next
                            // response in temp no longer reaches these subscribers.
                            foreach (SecureSubscriber badSub in badSubs)
                                _subscribers.Remove(badSub);
                        }
                        catch (Exception removeEx)
                        {
                            // If removal throws, the remaining bad subscribers stay registered and
                            // are tried again on later responses.
                            logger.Error(removeEx, "subscribers.Remove error");
                        }

                        try
                        {
                            // This takes _currentStatusResponsesLock while _subscribers is held.
                            // Any other code taking both locks must use the same order, or the two
                            // can deadlock.
                            lock (_currentStatusResponsesLock)
                            {
                                foreach (KeyValuePair<string, SqlServerStatusResponse> kv in _currentSqlStatusResponses)
                                {
                                    SqlServerStatusResponse r = kv.Value;
                                    // A null view model, for example for a server no longer
                                    // registered, leaves that cached FileIo untouched.
                                    SqlServerVM serverVm = GetSqlServerVm(kv.Key);
                                    // This runs after each server's sends. It replaces FileIo on
                                    // every cached SQL response with a new list built from the
                                    // view model's current files, and slim responses already built
                                    // keep their earlier list.
                                    if (serverVm != null) r.FileIo = serverVm.ServerModel.Files.ToList();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while refreshing FileIo is logged and does not stop sends
                            // for the remaining responses.
                            logger.Error(ex, "ServerRefreshed, _currentSqlStatusResponses dictionary access error");
                        }
                    }
            }
            catch (Exception ex)
            {
                // This outer catch covers failures outside the per-subscriber try, such as while
                // copying responses. It ends the whole tick, and v is not added to this message.
                string s = "Exception in wcf subscriber update\n";
                string s1 = s + ex;
                logger.Error(ex, s1);
                ProcessException(ex, s1);
            }

            // HasClients is cleared only once every subscriber has been dropped.
            if (_subscribers.Count == 0)
            {
                // An exception caught by the outer handler still reaches this check.
                HasClients = false;
            }
        }

        /// <summary>
        /// When any subscriber exists, this marks the service as having clients and switches the
        /// Windows service's servers back to normal sampling.
        /// </summary>
        private void WakeServers()
        {
            // still possible BAD! but start to go to normal mode. is only on reload after db mail  =CPU issue?
            if (_subscribers.Count > 0)
            {
                // Logged at Info level each time the switch is made.
                logger.Info("WakeServers is BAD! unless on a tiny implementation");
                HasClients = true;
                _winService.SetServersToNormalSampling();
            }
        }


        /// <summary>
        /// Called only from the channel failure catches, to record how large the response was.
        /// </summary>
        private void LogResponseContent(ServerResponse response)
        {
            try
            {
                // The response is serialized again only to log its byte size. Any failure here is
                // logged and swallowed, so it cannot mask the exception that caused the call.
                DataContractSerializer serializer = new DataContractSerializer(response.GetType());
                MemoryStream ms = new MemoryStream();
                serializer.WriteObject(ms, response);
                int dataAmount = ms.ToArray().Length;
                logger.Info("Response being sent when exception occurred size: " + dataAmount.ToString() + " bytes");
            }
            catch (Exception e)
            {
                logger.Error(e, "Error trying to get size of potentially weird response object");
            }
        }

        /// <summary>
        /// Broadcasts that a SQL Server has stopped to every subscriber whose channel is open.
        /// </summary>
        public void SqlServerStopped(SqlServerRegeristeredEventArgs args)
        {
            string serverName = args.SqlServerVm.Name;
            try
            {
                // toRemove holds a single subscriber and is overwritten by each closed channel
                // found. If the second and fourth channels are closed, only the fourth is removed
                // on this call.
                SecureSubscriber toRemove = null;
                lock (_subscribers)
                {
                    // An exception from any callback ends the ForEach. The catch then logs it, and
                    // no subscriber is removed on that call.
                    _subscribers.ForEach(sub =>
                    {
                        ICommunicationObject commObj = (ICommunicationObject) sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting server STOP: " + serverName);
                            // Each open subscriber is called in turn while _subscribers is locked,
                            // so timer sends wait until the broadcast ends.
                            sub.ServerRefreshCallBack.OnSqlServerStopped(serverName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format(
                                "Service callback state is not open ({0}), so removing subscriber from server.",
                                commObj.State));
                            // store the client so that it can be removed from the list outside the loop
                            toRemove = sub;
                        }
                    });

                    // only one failed client is removed
                    if (toRemove != null) _subscribers.Remove(toRemove);
                }
            }
            catch (Exception exe)
            {
                logger.Error(exe);
                ProcessException(exe);
            }
        }

        /// <summary>
        /// Broadcasts that a SQL Server has started, to every subscriber whose channel is open.
        /// </summary>
        public void SqlServerStarted(SqlServerRegeristeredEventArgs args)
        {
            string serverName = args.SqlServerVm.Name;
            // Declared outside the try, but it is used only inside it, as in SqlServerStopped.
            SecureSubscriber toRemove = null;
            try
            {
                lock (_subscribers)
                {
                    // This follows the same rules as SqlServerStopped: closed channels are
                    // recorded instead of notified, and a throwing callback stops the broadcast
                    // for the subscribers after it.
                    _subscribers.ForEach(sub =>
                    {
                        ICommunicationObject commObj = (ICommunicationObject) sub.ServerRefreshCallBack;
                        if (commObj.State == CommunicationState.Opened)
                        {
                            logger.Info("Broadcasting server START: " + serverName);
                            sub.ServerRefreshCallBack.OnSqlServerStarted(serverName, DateTime.Now);
                        }
                        else
                        {
                            logger.Info(string.Format(
                                "Service callback state is not open ({0}), so removing subscriber from server.",
                                commObj.State));
                            // As in SqlServerStopped, a later closed channel overwrites this one,
                            // so only the last closed subscriber is removed.
                            toRemove = sub;
                        }
                    });

                    // only one failed client is removed
                    if (toRemove != null) _subscribers.Remove(toRemove);
                }
            }
            catch (Exception exe)
            {
                // The exception is logged and passed to ProcessException. Subscribers not yet
                // reached miss this start notice.
                logger.Error(exe);
                ProcessException(exe);
            }
        }
    }
}
