/*
 * Exposes WCF operations that forward each request to one of several manager objects: Azure
 * database and pool lookups, an index manager for index analysis, defragmentation and index jobs,
 * a trigger manager that holds recipients, recipient groups and server groups, an extended-events
 * manager, and Query Store queries. Each operation first resolves a server or database view model
 * through lookup helpers such as GetAzureDbVm, GetSqlServerVm, GetSqlDbVm or GetExEvents, then
 * passes that model or the raw arguments to the matching manager field. Most operations record a
 * feature use first and wrap the work in try/catch, logging the error and returning an empty list,
 * null, -1 or another fixed value, so the client usually gets a normal reply rather than a fault.
 * The extended-event sync and session-event reads throw a FaultException carrying the message
 * instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Sql;
using NLog;

namespace quaviRel
{
    using priteZaCommon.DTO;

    public partial class WcfService : IWcfService, IDisposable
    {
        /// <summary>
        /// Refreshes the Azure tables view model under the database and copies its table list,
        /// total size, partitions and schemas into one response. A failure anywhere (database
        /// lookup, a child that is not an AzureTablesVM, the refresh) leaves the response with only
        /// the fields set before the throw, usually none, so an empty response can mean either no
        /// tables or an error.
        /// </summary>
        [OperationBehavior]
        public async Task<TablesResponse> GetAzureDbTables(string server, string dbName)
        {
            // Recorded before the try, so usage is counted even when the lookup below fails.
            UseageWcf.AddFeatureUse(Helper.GetCurrentMethod());
            Console.WriteLine($"returning tables for {server} - {dbName}");

            var r = new TablesResponse();
            try
            {
                var dbVm = GetAzureDbVm(server, dbName);
                var tvi = TVIHelper.GetTVIChildVm(dbVm, "AzureTablesVM");
                // The hard cast throws InvalidCastException when the child found under that name
                // is of another type; the catch below handles it like any other failure.
                var vm = (AzureTablesVM) tvi;

                // The refresh is awaited before the four properties are read, so the response
                // reflects the refreshed data rather than what the view model held before.
                await vm.Tables.RefreshData();
                r.Tables = vm.Tables.TableList;
                r.TablesTotalSize = vm.Tables.TablesTotalSize;
                r.Partitions = vm.Tables.PartitionList;
                r.TableSchemas = vm.Tables.TableSchemas;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            // Returned on success and on failure alike; the client cannot tell the two apart from
            // the shape of the reply.
            return r;
        }

        /// <summary>
        /// Returns the deadlock list straight from the Azure database model; the pre-built empty
        /// list r is reached only when the lookup or the query throws.
        /// </summary>
        [OperationBehavior]
        public async Task<List<Deadlock>> GetAzureDbDeadLocks(string server, string dbName)
        {
            UseageWcf.AddFeatureUse(Helper.GetCurrentMethod());
            Console.WriteLine($"returning deadlocks for {server} - {dbName}");
            var r = new List<Deadlock>();
            try
            {
                var dbVm = GetAzureDbVm(server, dbName);
                var l = await dbVm.AzureDb.GetDeadLocks(55);
                return l;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return r;
        }

        /// <summary>
        /// Reads resource history for the named pool over the given number of days from the Azure
        /// server model. The body has no await, so the lookup runs synchronously and the returned
        /// task is already complete when the caller gets it. The catch only logs, without
        /// ProcessException, and the empty list l is returned then.
        /// </summary>
        [OperationBehavior]
        public async Task<List<ResourceStat>> GetPoolResourceHistory(string server, string pool, int days)
        {
            UseageWcf.AddFeatureUse(Helper.GetCurrentMethod());
            var l = new List<ResourceStat>();

            try
            {
                l = GetAzureServerVm(server).AzureServer.GetPoolResourceHistory(pool, days);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return l;
        }
        #region IndexManager

        [OperationBehavior]
        public async Task<List<FragmentIndex>> GetIndexSchemas()
        {
            // The feature key is a fixed string here, not the Helper.GetCurrentMethod() value used
            // by the Azure operations above.
            UseageWcf.AddFeatureUse("GetIndexSchemas");

            try
            {
                return await _indexManager.GetIndexSchemas();
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            // An empty list on failure, so a client showing this result sees no indexes rather
            // than an error.
            return new List<FragmentIndex>();
        }

        /// <summary>
        /// Returns nothing to the client; whatever the index manager gathers for the server stays
        /// with the manager. When GetSqlServerVm yields null the call does nothing and logs
        /// nothing; only a thrown exception is logged.
        /// </summary>
        [OperationBehavior]
        public void GetSqlServerIndexes(string server)
        {
            UseageWcf.AddFeatureUse("GetSqlServerIndexes");

            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                {
                    _indexManager.GetSqlServerIndexes(sqlServerVm.ServerModel);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Passes the server's connection string along with the database name, server name and
        /// instance type; the last argument is always null from this entry point. As in
        /// GetSqlServerIndexes, a null server view model is skipped silently and errors are only
        /// logged.
        /// </summary>
        [OperationBehavior]
        public async Task GetSqlDbSchema(string server, string dbName, InstanceType instanceType)
        {
            UseageWcf.AddFeatureUse("GetSqlDbSchema");

            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                {
                    await _indexManager.GetSqlDbSchema(sqlServerVm.ServerModel.ConnectionString, dbName, server, instanceType, null);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Runs analysis for one index under the client-supplied job id and returns the
        /// FragmentIndex the manager produces; null means the analysis threw. No feature use is
        /// recorded for this operation.
        /// </summary>
        [OperationBehavior]
        public async Task<FragmentIndex> AnalIndex(FragmentIndex index, string jobId)
        {
            try
            {
                var i = await _indexManager.AnalSqlServerIndex(index, jobId);
                return i;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Has no [OperationBehavior] attribute and records no feature use, unlike most operations
        /// here; the IndexJobState is handed to the manager as received, and null is returned when
        /// the manual defrag throws.
        /// </summary>
        public async Task<FragmentIndex> ManualDefragIndex(FragmentIndex index, IndexJobState state)
        {
            try
            {
                var i = await _indexManager.ManualDefragSqlServerIndex(index, state);
                return i;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Applies the chosen DefragActionType to one index and returns the manager's resulting
        /// FragmentIndex, or null on failure, so callers must check for null before using the
        /// result.
        /// </summary>
        public async Task<FragmentIndex> DefragmentIndex(FragmentIndex index, DefragActionType defragType)
        {
            UseageWcf.AddFeatureUse("DefragmentIndex");

            try
            {
                var i = await _indexManager.DefragmentSqlServerIndex(index, defragType);
                return i;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Takes no server or job argument, so what gets cancelled is decided only by what the
        /// index manager itself tracks.
        /// </summary>
        public void CancelIndexManagerQueries()
        {
            UseageWcf.AddFeatureUse("CancelIndexManagerQueries");
            try
            {
                _indexManager.CancelQueries();
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        /// <summary>
        /// Has no try/catch, so an exception from the manager reaches the WCF layer instead of
        /// being logged and swallowed here.
        /// </summary>
        public void StopManualDefragIndex(string jobId)
        {
            UseageWcf.AddFeatureUse("StopManualDefragIndex");
            _indexManager.StopManualDefragIndex(jobId);
        }

        /// <summary>
        /// Same shape as StopManualDefragIndex: no error handling, the job id goes straight to the
        /// manager.
        /// </summary>
        public void RequestStopAnal(string jobId)
        {
            UseageWcf.AddFeatureUse("RequestStopAnal");
            _indexManager.RequestStopAnal(jobId);
        }
        #endregion

        #region Index Jobs

        /// <summary>
        /// Returns the manager's job list, or an empty list when loading throws.
        /// </summary>
        [OperationBehavior]
        public List<IndexJob> LoadIndexJobs()
        {
            UseageWcf.AddFeatureUse("LoadIndexJobs");
            try
            {
                return _indexManager.LoadIndexJobs();
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return new List<IndexJob>();
        }

        /// <summary>
        /// Calls the same _indexManager.RunJob as RunJob below; the two operations differ only in
        /// the feature-use key they record.
        /// </summary>
        [OperationBehavior]
        public void RunIndexJob(IndexJob job)
        {
            UseageWcf.AddFeatureUse("RunIndexJob");
            try
            {
                _indexManager.RunJob(job);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        /// <summary>
        /// Because the operation returns void, a failed save is only logged and the client receives
        /// no sign of it.
        /// </summary>
        [OperationBehavior]
        public void SaveJob(IndexJob job)
        {
            UseageWcf.AddFeatureUse("SaveJob");
            try
            {
                _indexManager.SaveJob(job);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        /// <summary>
        /// As with SaveJob, a failed delete is logged and swallowed.
        /// </summary>
        [OperationBehavior]
        public void DeleteJob(IndexJob job)
        {
            UseageWcf.AddFeatureUse("DeleteJob");
            try
            {
                _indexManager.DeleteJob(job);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        [OperationBehavior]
        public void RunJob(IndexJob job)
        {
            UseageWcf.AddFeatureUse("RunJob");
            try
            {
                _indexManager.RunJob(job);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        /// <summary>
        /// Returns the IndexJob the manager produces for this job, or null when that throws.
        /// </summary>
        [OperationBehavior]
        public IndexJob LoadJobHistory(IndexJob job)
        {
            UseageWcf.AddFeatureUse("LoadJobHistory");
            try
            {
                return _indexManager.LoadJobHistory(job);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return null;
        }

        [OperationBehavior]
        public string GetIndexJobExecutionLogContent(string jobId, string fileName)
        {
            // The recorded feature key is GetJobExecutionLogContent, which matches the manager
            // method rather than this operation's name; null comes back when reading the log
            // throws.
            UseageWcf.AddFeatureUse("GetJobExecutionLogContent");
            try
            {
                return _indexManager.GetJobExecutionLogContent(jobId, fileName);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Cancellation errors are logged and swallowed, so the caller cannot tell whether the
        /// cancel reached the job.
        /// </summary>
        [OperationBehavior]
        public void CancelJob(IndexJob job)
        {
            UseageWcf.AddFeatureUse("CancelJob");
            try
            {
                _indexManager.CancelJob(job);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }
        #endregion

        #region Trigger Manager
        /// <summary>
        /// Passes true to the trigger manager's GetRecipients; an empty list is the failure result.
        /// </summary>
        [OperationBehavior]
        public async Task<List<Recipient>> GetRecipients()
        {
            UseageWcf.AddFeatureUse("GetRecipients");
            try
            {
                return await _TriggerManager.GetRecipients(true);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return new List<Recipient>();
        }

        [OperationBehavior]
        public void AddRecipient(Recipient recipient)
        {
            UseageWcf.AddFeatureUse("AddRecipient");
            try
            {
                _TriggerManager.AddRecipient(recipient);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        [OperationBehavior]
        public void UpdateRecipient(Recipient recipient)
        {
            UseageWcf.AddFeatureUse("UpdateRecipient");
            try
            {
                _TriggerManager.UpdateRecipient(recipient);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }
        /// <summary>
        /// Recipients are deleted by their email string, not by object or numeric id, so the email
        /// is the key passed to the trigger manager.
        /// </summary>
        [OperationBehavior]
        public void DeleteRecipient(string email)
        {
            UseageWcf.AddFeatureUse("DeleteRecipient");
            try
            {
                _TriggerManager.DeleteRecipient(email);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        [OperationBehavior]
        public async Task<List<RecipientGroup>> GetRecipientGroups()
        {
            UseageWcf.AddFeatureUse("GetRecipientGroups");
            try
            {
                return await _TriggerManager.GetRecipientGroups(true);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return new List<RecipientGroup>();
        }

        /// <summary>
        /// Returns the trigger manager's integer result for the new group; on failure the fixed
        /// value 99999 comes back instead of an exception, so callers have to treat that number as
        /// a failure marker.
        /// </summary>
        [OperationBehavior]
        public async Task<int> AddRecipientGroupAsync(RecipientGroup recipient)
        {
            UseageWcf.AddFeatureUse("AddRecipientGroup");
            try
            {
                return await _TriggerManager.AddRecipientGroupAsync(recipient);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            return 99999;
        }
        [OperationBehavior]
        public void UpdateRecipientGroup(RecipientGroup recipient)
        {
            UseageWcf.AddFeatureUse("UpdateRecipientGroup");
            try
            {
                _TriggerManager.UpdateRecipientGroup(recipient);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }
        /// <summary>
        /// Groups are deleted by name here, while members are removed by numeric group and
        /// recipient ids in DeleteRecipientGroupMember.
        /// </summary>
        [OperationBehavior]
        public void DeleteRecipientGroup(string name)
        {
            UseageWcf.AddFeatureUse("DeleteRecipientGroup");
            try
            {
                _TriggerManager.DeleteRecipientGroup(name);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }
        /// <summary>
        /// Takes whole group and recipient objects; the trigger manager decides which of their
        /// fields identify the membership.
        /// </summary>
        [OperationBehavior]
        public void AddRecipientGroupMember(RecipientGroup group, Recipient recipient)
        {
            UseageWcf.AddFeatureUse("AddRecipientGroupMember");
            try
            {
                _TriggerManager.AddRecipientGroupMember(group, recipient);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        [OperationBehavior]
        public void DeleteRecipientGroupMember(int groupId, int recipientId)
        {
            UseageWcf.AddFeatureUse("DeleteRecipientGroupMember");
            try
            {
                _TriggerManager.DeleteRecipientGroupMember(groupId, recipientId);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
        }

        #endregion

        #region Server Manager

        /// <summary>
        /// Server instances and server groups are also served by the trigger manager. Errors in
        /// this region are only logged, ProcessException is not called, and each method returns an
        /// empty list, -1 or null as its failure value.
        /// </summary>
        [OperationBehavior]
        public async Task<List<ServerInstance>> GetServerInstances()
        {
            UseageWcf.AddFeatureUse("GetServerInstances");
            try
            {
                return await _TriggerManager.GetInstances();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return new List<ServerInstance>();
        }

        /// <summary>
        /// WinPrincipals defaults to null and is passed through unchanged; how a null or empty list
        /// affects the groups returned is left to the trigger manager.
        /// </summary>
        [OperationBehavior]
        public async Task<List<ServerGroup>> GetServerGroups(List<string> WinPrincipals = null)
        {
            UseageWcf.AddFeatureUse("GetServerGroups");
            try
            {
                return await _TriggerManager.GetServerGroups(WinPrincipals);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return new List<ServerGroup>();
        }

        /// <summary>
        /// Returns the manager's integer result, or -1 when the upsert throws.
        /// </summary>
        [OperationBehavior]
        public async Task<int> UpsertServerGroup(ServerGroup group)
        {
            UseageWcf.AddFeatureUse("UpsertServerGroup");
            try
            {
                return await _TriggerManager.UpsertServerGroup(group);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return -1;
        }

        /// <summary>
        /// A failed delete is logged and the returned task still completes normally, so awaiting it
        /// gives no signal of failure.
        /// </summary>
        [OperationBehavior]
        public async Task DeleteServerGroup(ServerGroup group)
        {
            UseageWcf.AddFeatureUse("DeleteServerGroup");
            try
            {
                await _TriggerManager.DeleteServerGroup(group);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        [OperationBehavior]
        public async Task<List<ServerGroupInstance>> GetServerGroupsInstances()
        {
            UseageWcf.AddFeatureUse("GetServerGroupsInstances");
            try
            {
                return await _TriggerManager.GetServerGroupsInstances();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return new List<ServerGroupInstance>();
        }

        /// <summary>
        /// Falls back to the text "Default Group" when the lookup throws, so a failure looks like a
        /// server that belongs to the default group.
        /// </summary>
        [OperationBehavior]
        public async Task<string> GetServerGroupName(string serverName)
        {
            UseageWcf.AddFeatureUse("GetServerGroupName");
            try
            {
                return await _TriggerManager.GetServerGroupName(serverName);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return "Default Group";
        }

        /// <summary>
        /// Returns -1 on failure, the same failure value as UpsertServerGroup.
        /// </summary>
        [OperationBehavior]
        public async Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance)
        {
            UseageWcf.AddFeatureUse("AddServerGroupInstance");
            try
            {
                return await _TriggerManager.AddServerGroupInstance(groupInstance);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return -1;
        }

        [OperationBehavior]
        public async Task DeleteServerGroupInstance(ServerGroupInstance groupInstance)
        {
            UseageWcf.AddFeatureUse("DeleteServerGroupInstance");
            try
            {
                await _TriggerManager.DeleteServerGroupInstance(groupInstance);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        [OperationBehavior]
        public async Task<List<ServerGroupUser>> GetServerGroupUsers()
        {
            UseageWcf.AddFeatureUse("GetServerGroupUsers");
            try
            {
                return await _TriggerManager.GetServerGroupUsers();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return new List<ServerGroupUser>();
        }

        /// <summary>
        /// Returns the ServerGroupUser built by the manager, or null on failure.
        /// </summary>
        [OperationBehavior]
        public async Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName)
        {
            UseageWcf.AddFeatureUse("AddServerGroupUser");
            try
            {
                return await _TriggerManager.AddServerGroupUser(group, userName);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return null;
        }

        [OperationBehavior]
        public async Task DeleteServerGroupUser(ServerGroupUser groupUser)
        {
            UseageWcf.AddFeatureUse("DeleteServerGroupUser");
            try
            {
                await _TriggerManager.DeleteServerGroupUser(groupUser);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        #endregion

        #region ExEvent
        /// <summary>
        /// Syncs the server's extended-event sessions through the manager, then reads session names
        /// from the same exEvents object, so the list reflects the collection after the sync has
        /// run. Errors are rethrown as FaultException&lt;MyException&gt; carrying only the message
        /// text, so the client receives a typed fault rather than an empty list.
        /// </summary>
        [OperationBehavior]
        public async Task<List<string>> SyncServerExEventSessions(string sqlServerName)
        {
            UseageWcf.AddFeatureUse("SyncServerExEventSessions");
            Console.WriteLine("SyncServerExEventSessions");
            try
            {
                var exEvents = GetExEvents(sqlServerName);
                await _exEventManager.SyncServerExEventSessions(exEvents);

                var sessions = new List<string>();
                // Names keep the collection's order, and a name that occurs twice in the
                // collection appears twice in the result.
                foreach (var s in exEvents.ExSessionsCollection)
                {
                    sessions.Add(s.Name);
                }

                return sessions;
            }
            catch (Exception e)
            {
                throw new FaultException<MyException>(new MyException { Reason = e.Message });
            }
        }

        /// <summary>
        /// Connect errors are only logged; the client receives no fault.
        /// </summary>
        [OperationBehavior]
        public async Task ConnectExEventSession(string sqlServerName, string sessionName)
        {
            UseageWcf.AddFeatureUse("ConnectExEventSession");
            try
            {
                var exEvents = GetExEvents(sqlServerName);
                await _exEventManager.ConnectExEventSession(exEvents, sessionName);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Same handling as ConnectExEventSession: the session is looked up by name on the server's
        /// exEvents object and failures are logged only.
        /// </summary>
        [OperationBehavior]
        public void DisConnectExEventSession(string sqlServerName, string sessionName)
        {
            UseageWcf.AddFeatureUse("DisConnectExEventSession");
            try
            {
                var exEvents = GetExEvents(sqlServerName);
                _exEventManager.DisConnectExEventSession(exEvents, sessionName);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// No feature use is recorded; failures reach the client as a typed fault with the
        /// exception message, as in SyncServerExEventSessions.
        /// </summary>
        [OperationBehavior]
        public async Task<List<ExEventsSessionEvent>> GetSessionEvents(string sqlServerName, string sessionName)
        {
            try
            {
                var exEvents = GetExEvents(sqlServerName);
                return await _exEventManager.GetSessionEvents(exEvents, sessionName);
            }
            catch (Exception e)
            {
                throw new FaultException<MyException>(new MyException { Reason = e.Message });
            }
        }

        /// <summary>
        /// On success the string is whatever the manager returns, and on failure it is the
        /// exception message, so the caller receives text either way and must tell the two apart
        /// itself.
        /// </summary>
        [OperationBehavior]
        public async Task<string> SaveSessionEvent(string sqlServerName, ExEventsSessionEvent sessionEvent)
        {
            try
            {
                var exEvents = GetExEvents(sqlServerName);
                return await _exEventManager.SaveSessionEvent(exEvents, sessionEvent);
            }
            catch (Exception e)
            {
                logger.Error(e);
                return e.Message;
            }
        }


        /// <summary>
        /// The duration is passed on in microseconds without conversion; errors are only logged.
        /// </summary>
        [OperationBehavior]
        public void SaveExEventSessionDuration(string sqlServerName, string sessionName, long microseconds)
        {
            try
            {
                var exEvents = GetExEvents(sqlServerName);
                  _exEventManager.SaveSessionDuration(exEvents, sessionName, microseconds);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        #endregion

        #region Query Store

        /// <summary>
        /// Finds the Query Store for a database by trying the SQL database view model first and the
        /// Azure database second. For Azure, GetProps is called when QueryStore is still null and
        /// the property is read again afterwards, so a store that GetProps fills in is found on the
        /// same request. Any exception during the lookup is logged and null is returned, which the
        /// Query Store operations below treat as the database not being found.
        /// </summary>
        private QueryStore GetQueryStore(string server, string db)
        {
            try
            {
                var qs = GetSqlDbVm(server, db)?.SqlDb?.QueryStore;
                if (qs != null)
                {
                    return qs;
                }

                var azureDb = GetAzureDbVm(server, db)?.AzureDb;
                if (azureDb.QueryStore == null)
                {
                    azureDb.GetProps();
                }
                qs = azureDb.QueryStore;
                if (qs != null)
                {
                    return qs;
                }

            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }
        /// <summary>
        /// Server-wide top resources go through _qsManager with the server model rather than
        /// through a per-database QueryStore. The token passed is new CancellationToken(), which
        /// can never be cancelled, so stopping a refresh goes through
        /// QsCancelRefreshServerTopResources, which hands the same server's model to the manager.
        /// </summary>
        public async Task<List<QueryStoreQuery>> QsRefreshServerTopResources(string server, DateTime startTime, DateTime endTime)
        {
            logger.Info($"QsRefreshServerTopResources, server: {server}");
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm == null)
                {
                    logger.Error($"QsRefreshServerTopResources did NOT find requested server, server: {server}");
                    // Null means the server was not found, and also that the refresh threw; only
                    // the log distinguishes the two.
                    return null;
                }
                var queries = await _qsManager.RefreshServerTopResources(sqlServerVm.ServerModel, startTime, endTime, new CancellationToken());
                logger.Info($"QsRefreshServerTopResources, got {queries.Count} resources");
                return queries;
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }
        public void QsCancelRefreshServerTopResources(string server)
        {
            logger.Info($"QsCancelRefreshServerTopResources, server: {server}");
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm == null)
                {
                    logger.Error($"QsCancelRefreshServerTopResources did NOT find requested server, server: {server}");
                    return;
                }

                _qsManager.CancelRefreshServerTopResources(sqlServerVm.ServerModel);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Returns the Query Store properties the manager reads for the whole server, or null when
        /// the server view model is missing or the read throws.
        /// </summary>
        public async Task<List<QueryStoreProperties>> QsGetServerQueryStoreProperties(string server)
        {
            logger.Info($"QsGetServerQueryStoreProperties, server: {server}");

            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm == null)
                {
                    logger.Error($"QsGetServerQueryStoreProperties did NOT find requested DB, server: {server}");
                    return null;
                }

                return await _qsManager.GetServerQueryStoreProperties(sqlServerVm.ServerModel);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Cancels server-level Query Store queries for one server through the manager; an unknown
        /// server is logged and ignored.
        /// </summary>
        public void QsCancelServerQueries(string server)
        {
            logger.Info($"QsCancelServerQueries, server: {server}");

            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm == null)
                {
                    logger.Error($"QsCancelServerQueries did NOT find requested DB, server: {server}");
                    return;
                }

                _qsManager.CancelServerQsQueries(sqlServerVm.ServerModel);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }


        /// <summary>
        /// Per-database version of the top-resources refresh: the QueryStore object from
        /// GetQueryStore runs the query itself, again with a token that cannot be cancelled.
        /// </summary>
        [OperationBehavior]
        public async Task<List<QueryStoreQuery>> QsRefreshTopResources(string server, string db, DateTime startTime, DateTime endTime)
        {
            logger.Info($"QsRefreshTopResources, server: {server}, DB: {db}");
           
            try
            {
                var qs = GetQueryStore(server, db);
                if(qs == null)
                {
                    logger.Error($"QsRefreshTopResources did NOT find requested DB, server: {server}, DB: {db}");
                    return null;
                }
                return await qs.RefreshTopResources(startTime, endTime, new CancellationToken());
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }


        /// <summary>
        /// There is no explicit null check here: when GetQueryStore gives null, qs?. yields a null
        /// task and awaiting it throws NullReferenceException, which the catch logs before null is
        /// returned.
        /// </summary>
        [OperationBehavior]
        public async Task<List<QueryStoreQueryPlanBucket>> QsRefreshQueryPlanBuckets(string server, string db, long queryId, DateTime startTime, DateTime endTime)
        {
            try
            {
                var qs = GetQueryStore(server, db);
                return await qs?.RefreshQueryPlanBuckets(queryId, startTime, endTime);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }

        #endregion


    }
}
