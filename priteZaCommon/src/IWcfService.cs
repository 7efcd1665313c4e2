/*
 * Declares every operation the monitoring service exposes to its clients, grouped by the partial
 * service files named in the comments. Server pushes go to the client through the callback
 * contract, which needs a duplex binding. An operation returning Task or Task<T> carries the same
 * request and reply messages on the wire as its synchronous form, so whether it runs
 * asynchronously is a service-side choice. The void operations are not marked one-way, so a caller
 * still waits for the reply and receives any fault. Operation and parameter names become message
 * element names, so renaming either breaks clients built against the old contract.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.Dapper.SysViews;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Pg;

namespace priteZaCommon
{
    /// <summary>
    /// The service's WCF contract (implemented by quaviRel.WcfService, called through WcfProxy),
    /// with its pushes on IServerRefreshCallBack. Mono's WCF serves only the synchronous operations.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServerRefreshCallBack))]
    public interface IWcfService
    {
        // Health checks, session detail and Azure database queries (WcfService.HealthChecksAndSessions.cs)
        [OperationContract]
        Task<List<HealthCheck>> RefreshHealthChecks(string server, bool includeBlitzDbObjects);

        /// <summary>
        /// The custom health checks are read as a whole list, written one HealthCheck at a time and
        /// deleted by name alone, so the name is the only key the contract gives for removing one.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> GetCustomHealthChecks();

        [OperationContract]
        void WriteCustomHealthCheck(HealthCheck hc);

        [OperationContract]
        void DeleteCustomHealthCheck(string name);

        /// <summary>
        /// These are the database-level counterparts of the server-level custom checks above; they
        /// have the same shape and are likewise deleted by name.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> GetCustomDbHealthChecks();

        /// <summary>
        /// Returns its result as one string rather than a typed list.
        /// </summary>
        [OperationContract]
        Task<string> GetBpaChecks(string server);

        [OperationContract]
        void WriteCustomDbHealthCheck(HealthCheck hc);

        [OperationContract]
        void DeleteCustomDbHealthCheck(string name);

        /// <summary>
        /// Takes only the server name; the per-session detail operations below then need the
        /// session's identifiers.
        /// </summary>
        [OperationContract]
        Task<List<SessionRequest>> RefreshSqlSessions(string server);

        /// <summary>
        /// Here spid and planHandle travel as strings, while GetLiveSessionStats takes spid as an
        /// int with a separate request number.
        /// </summary>
        [OperationContract]
        Task<SessionDetail> GetSessionDetail(string server, string spid, string planHandle);

        /// <summary>
        /// Sends a whole MySqlSession in and receives a MySqlSession back, rather than keying the
        /// lookup by id.
        /// </summary>
        [OperationContract]
        Task<MySqlSession> GetMySqlSessionDetail(string server, MySqlSession session);

        /// <summary>
        /// Credentials cross the wire as plain string arguments, and the outcome comes back as a
        /// string rather than a bool.
        /// </summary>
        [OperationContract]
        Task<string> TestMySqlOSLogin(string server, string username, string pw);

        [OperationContract]
        Task<string> TestPgOSLogin(string server, string username, string pw);

        /// <summary>
        /// The PostgreSQL detail is looked up by a query string rather than by a session id.
        /// </summary>
        [OperationContract]
        Task<PgSessionDetail> GetPgSessionDetail(string server, string query);

        [OperationContract]
        Task<List<LiveQueryNode>> GetLiveSessionStats(string server, int spid, int request);

        /// <summary>
        /// Takes several session ids in one call, scoped to dbName, and reports back in a single
        /// string.
        /// </summary>
        [OperationContract]
        Task<string> KillSession(string server, string dbName, List<int> spids);

        /// <summary>
        /// The Azure variants repeat the on-premises session operations with a dbName added,
        /// because they work per database rather than per server.
        /// </summary>
        [OperationContract]
        Task<SessionDetail> GetAzureSessionDetailAsync(string server, string dbName, string spid, string planHandle);

        [OperationContract]
        Task<Dictionary<string, bool>> GetAzureDbPerms(string server, string dbName);

        [OperationContract]
        Task<List<string>> GetAzureDbs(string server);

        /// <summary>
        /// The default mode here is Blocking, while RequestSqlDbHealthChecks defaults to Standard.
        /// Each default is filled in at the caller's call site, so the service always receives an
        /// explicit value.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> RequestAzureDbHealthChecks(string server, string db, Helper.DbHealthcheckMode mode = Helper.DbHealthcheckMode.Blocking);

        [OperationContract]
        Task<List<HealthCheck>> RequestPgServerHealthChecks(string server);

        [OperationContract]
        Task<List<HealthCheck>> RequestMySqlServerHealthChecks(string server);

        [OperationContract]
        Task<List<LiveQueryNode>> GetAzureLiveSessionStatsAsync(string server, string dbName, int spid, int request);

        [OperationContract]
        Task<string> GetAzureDbExePlanAsync(string server, string dbName, string planHandle);

        [OperationContract]
        Task<List<SqlExecutionPlanOperation>> GetAzureDbExePlanOperatorsAsync(string server, string dbName, string planHandle);

        /// <summary>
        /// The four Azure query lists share one signature and one SqlQuery row type, differing only
        /// in which queries they select.
        /// </summary>
        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbSlowQueriesAsync(string server, string dbName);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbRecentQueriesAsync(string server, string dbName);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbExpensiveCpuAsync(string server, string dbName);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbExpensiveReadsAsync(string server, string dbName);

        [OperationContract]
        Task<List<SqlLock>> GetAzureDbLocksAsync(string server, string dbName);

        // Azure tables, the index manager and its jobs, alert recipients, server groups, extended events, Query Store (WcfService.Managers.cs)
        [OperationContract]
        Task<TablesResponse> GetAzureDbTables(string server, string dbName);

        [OperationContract]
        Task<List<Deadlock>> GetAzureDbDeadLocks(string server, string dbName);

        /// <summary>
        /// days sets how far back the resource history reaches.
        /// </summary>
        [OperationContract]
        Task<List<ResourceStat>> GetPoolResourceHistory(string server, string pool, int days);

        [OperationContract]
        Task<List<FragmentIndex>> GetIndexSchemas();

        /// <summary>
        /// Returns nothing to the caller; the reply only signals completion or a fault.
        /// </summary>
        [OperationContract]
        void GetSqlServerIndexes(string server);

        /// <summary>
        /// Returns a bare Task, so its only result is completion or a fault.
        /// </summary>
        [OperationContract]
        Task GetSqlDbSchema(string server, string dbName, InstanceType instanceType);

        /// <summary>
        /// Takes a jobId; RequestStopAnal takes the same kind of id to stop the work.
        /// </summary>
        [OperationContract]
        Task<FragmentIndex> AnalIndex(FragmentIndex index, string jobId);

        /// <summary>
        /// StopManualDefragIndex stops this work by jobId.
        /// </summary>
        [OperationContract]
        Task<FragmentIndex> ManualDefragIndex(FragmentIndex index, IndexJobState state);

        /// <summary>
        /// DefragActionType chooses the kind of defragmentation.
        /// </summary>
        [OperationContract]
        Task<FragmentIndex> DefragmentIndex(FragmentIndex index, DefragActionType defragType);

        /// <summary>
        /// Takes no argument, so it cannot target a single index or server.
        /// </summary>
        [OperationContract]
        void CancelIndexManagerQueries();

        [OperationContract]
        void StopManualDefragIndex(string jobId);

        [OperationContract]
        void RequestStopAnal(string jobId);

        /// <summary>
        /// Synchronous, like the other index job operations that follow.
        /// </summary>
        [OperationContract]
        List<IndexJob> LoadIndexJobs();

        /// <summary>
        /// RunIndexJob and RunJob both take an IndexJob; they are separate operations with separate
        /// names on the wire.
        /// </summary>
        [OperationContract]
        void RunIndexJob(IndexJob job);

        [OperationContract]
        void SaveJob(IndexJob job);

        [OperationContract]
        void DeleteJob(IndexJob job);

        [OperationContract]
        void RunJob(IndexJob job);

        /// <summary>
        /// Takes an IndexJob and returns an IndexJob, so the caller receives a separate object
        /// rather than having its own instance filled.
        /// </summary>
        [OperationContract]
        IndexJob LoadJobHistory(IndexJob job);

        /// <summary>
        /// The log is addressed by a jobId and a fileName and is returned whole as a string.
        /// </summary>
        [OperationContract]
        string GetIndexJobExecutionLogContent(string jobId, string fileName);

        [OperationContract]
        void CancelJob(IndexJob job);

        [OperationContract]
        Task<List<Recipient>> GetRecipients();

        [OperationContract]
        void AddRecipient(Recipient recipient);

        [OperationContract]
        void UpdateRecipient(Recipient recipient);

        /// <summary>
        /// Recipients are removed by e-mail address, which makes that address their key in this
        /// contract.
        /// </summary>
        [OperationContract]
        void DeleteRecipient(string email);

        [OperationContract]
        Task<List<RecipientGroup>> GetRecipientGroups();

        /// <summary>
        /// Returns an int from adding a group, while UpdateRecipientGroup returns nothing.
        /// </summary>
        [OperationContract]
        Task<int> AddRecipientGroupAsync(RecipientGroup recipient);

        [OperationContract]
        void UpdateRecipientGroup(RecipientGroup recipient);

        /// <summary>
        /// Groups are deleted by name, but a member is removed using two int ids.
        /// </summary>
        [OperationContract]
        void DeleteRecipientGroup(string name);

        [OperationContract]
        void AddRecipientGroupMember(RecipientGroup group, Recipient recipient);

        [OperationContract]
        void DeleteRecipientGroupMember(int groupId, int recipientId);

        [OperationContract]
        Task<List<ServerInstance>> GetServerInstances();

        /// <summary>
        /// When the caller passes no WinPrincipals, null is sent; the same default appears on
        /// Subscribe and RequestAllCurrentSqlServerStatuses.
        /// </summary>
        [OperationContract]
        Task<List<ServerGroup>> GetServerGroups(List<string> WinPrincipals = null);

        /// <summary>
        /// A single operation covers both insert and update and returns an int.
        /// </summary>
        [OperationContract]
        Task<int> UpsertServerGroup(ServerGroup group);

        [OperationContract]
        Task DeleteServerGroup(ServerGroup group);

        [OperationContract]
        Task<List<ServerGroupInstance>> GetServerGroupsInstances();

        /// <summary>
        /// Looks up a group's name from a server name.
        /// </summary>
        [OperationContract]
        Task<string> GetServerGroupName(string serverName);

        [OperationContract]
        Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance);

        [OperationContract]
        Task DeleteServerGroupInstance(ServerGroupInstance groupInstance);

        [OperationContract]
        Task<List<ServerGroupUser>> GetServerGroupUsers();

        [OperationContract]
        Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName);

        [OperationContract]
        Task DeleteServerGroupUser(ServerGroupUser groupUser);

        /// <summary>
        /// Returns the extended-event session names found on the server.
        /// </summary>
        [OperationContract]
        Task<List<string>> SyncServerExEventSessions(string sqlServerName);

        /// <summary>
        /// Connect is task-based but DisConnectExEventSession is synchronous; both address a
        /// session by server and session name.
        /// </summary>
        [OperationContract]
        Task ConnectExEventSession(string sqlServerName, string sessionName);

        [OperationContract]
        void DisConnectExEventSession(string sqlServerName, string sessionName);

        [OperationContract]
        Task<List<ExEventsSessionEvent>> GetSessionEvents(string sqlServerName, string sessionName);

        [OperationContract]
        Task<string> SaveSessionEvent(string sqlServerName, ExEventsSessionEvent sessionEvent);

        /// <summary>
        /// The duration is given in microseconds as a long.
        /// </summary>
        [OperationContract]
        void SaveExEventSessionDuration(string sqlServerName, string sessionName, long microseconds);

        /// <summary>
        /// The time window is passed as explicit start and end times, and
        /// QsCancelRefreshServerTopResources cancels this refresh by server name alone.
        /// </summary>
        [OperationContract]
        Task<List<QueryStoreQuery>> QsRefreshServerTopResources(string server, DateTime startTime, DateTime endTime);

        [OperationContract]
        void QsCancelRefreshServerTopResources(string server);

        [OperationContract]
        Task<List<QueryStoreProperties>> QsGetServerQueryStoreProperties(string server);

        /// <summary>
        /// Cancels by server name only.
        /// </summary>
        [OperationContract]
        void QsCancelServerQueries(string server);

        [OperationContract]
        Task<List<QueryStoreQuery>> QsRefreshTopResources(string server, string db, DateTime startTime, DateTime endTime);

        /// <summary>
        /// A queryId is a long; QsGetExePlan also takes an optional planId, which is sent as null
        /// when absent.
        /// </summary>
        [OperationContract]
        Task<List<QueryStoreQueryPlanBucket>> QsRefreshQueryPlanBuckets(string server, string db, long queryId, DateTime startTime, DateTime endTime);

        // Query Store plans, MySQL and PostgreSQL diagnostics and history (WcfService.VmLookupsAndMySqlPg.cs)
        [OperationContract]
        Task<string> QsGetExePlan(string server, string db, long queryId, long? planId);

        /// <summary>
        /// This history is keyed by a plan hash string rather than by query or plan id.
        /// </summary>
        [OperationContract]
        Task<QueryStorePlanHistory> QsGetPlanHistory(string server, string db, string planHash, DateTime startTime, DateTime endTime);

        [OperationContract]
        Task<QueryStoreProperties> QsGetQueryStoreProperties(string server, string db);

        [OperationContract]
        Task<List<QueryStoreHealthCheck>> QsGetSpBlitz(string server, string db, DateTime startTime, DateTime endTime);

        [OperationContract]
        Task<List<MySqlStatementAnalysis>> GetMySqlServerStatementAnalysis(string server);

        [OperationContract]
        Task<List<PgStatStatement>> GetPgServerStatementAnalysis(string server);

        /// <summary>
        /// The element types keep their lowercase names and serialize under those names.
        /// </summary>
        [OperationContract]
        Task<List<io_global_by_file_by_latency>> GetMySqlIoGlobalByFileByLatencies(string server);

        [OperationContract]
        Task<List<io_global_by_wait_by_latency>> GetMySqlIoGlobalByWaitByLatencies(string server);

        [OperationContract]
        Task<List<latest_file_io>> GetMySqlLatestFileIos(string server);

        [OperationContract]
        Task<string> GetMySqlInnoDbStatus(string server);

        [OperationContract]
        Task<List<memory_by_user_by_current_bytes>> GetMySqlServerMemByUserByCurrentBytes(string server);

        [OperationContract]
        Task<List<memory_by_host_by_current_bytes>> GetMySqlServerMemByHostByCurrentBytes(string server);

        [OperationContract]
        Task<List<memory_global_by_current_bytes>> GetMySqlServerMemGlobalByCurrentBytes(string server);

        [OperationContract]
        Task<List<PgDeadlock>> GetPgDeadlocks(string server);

        /// <summary>
        /// When previousSeconds is not given, -1 is sent.
        /// </summary>
        [OperationContract]
        Task<List<LogEntry>> GetPgLogEntries(string server, int previousSeconds = -1);

        [OperationContract]
        Task<PgLogSettings> GetPgLogSettings(string server);

        /// <summary>
        /// This and RequestPostgresHistoryData have identical parameters and return PgHistory.
        /// requiredDates is a list of ints, and the three times are nullable, so they are sent as
        /// null when not supplied.
        /// </summary>
        [OperationContract]
        Task<PgHistory> RequestPgHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime);

        [OperationContract]
        Task<PgHistory> RequestPostgresHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime);

        /// <summary>
        /// Same shape as the PostgreSQL history operations, returning MySqlHistory.
        /// </summary>
        [OperationContract]
        Task<MySqlHistory> RequestMySqlHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime);

        // MySQL and PostgreSQL permissions, SQL logins, missing indexes, the servers list (WcfService.PermissionsAndServers.cs)
        [OperationContract]
        Task<string> KillMySqlSession(string server, List<int> connIds);

        [OperationContract]
        Task<List<MySqlIndex>> GetMySqlUnusedIndexes(string server);

        [OperationContract]
        Task<PgRoleDto> GetPgServerPerms(string server);

        /// <summary>
        /// The dictionary is keyed by an enum, MySqlPermissionType, so both ends must agree on its
        /// members.
        /// </summary>
        [OperationContract]
        Task<Dictionary<MySqlPermissionType, bool>> GetMySqlServerPerms(string server);

        [OperationContract]
        Task<List<SqlRolePerm>> RequestSqlLoginPerms(string server);

        [OperationContract]
        Task<List<IndexMissing>> GetSqlServerTopMissingIndexSummary(string server);

        [OperationContract]
        Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(string server);

        /// <summary>
        /// Takes a target instance name and a list of Trigger objects rather than a source server.
        /// </summary>
        [OperationContract]
        Task CopyConfigFromTriggers(string targetInstanceName, List<Trigger> triggers);

        [OperationContract]
        Task<List<MySqlDeadlock>> GetMySqlDeadlocks(string server);

        /// <summary>
        /// Returns a ServersMeta; SaveServers takes a ServersMeta back.
        /// </summary>
        [OperationContract]
        Task<ServersMeta> RequestServers();

        // Connection test (WcfService.Lifetime.cs)
        [OperationContract]
        void TestWcfConnection();

        // Subscription, live sessions, connecting a SQL Server (WcfService.Subscribers.cs)
        [OperationContract]
        Task<string> Subscribe(string username, string pw, bool pwIsPlain, string assemblyVersion, List<string> WinPrincipals = null);

        [OperationContract]
        void Unsubscribe();

        /// <summary>
        /// The server's sessions come back as SessionRequest rows, the same type RefreshSqlSessions
        /// returns.
        /// </summary>
        [OperationContract]
        Task<List<SessionRequest>> GetRefreshedSessions(string serverName);

        /// <summary>
        /// includeText sets whether query text is included.
        /// </summary>
        [OperationContract]
        Task<List<SessionRequest>> GetRefreshedAzureDbSessionsAsync(string serverName, string dbName, bool includeText);

        /// <summary>
        /// Task-based, whereas RequestConnectAzureDb below is synchronous; each returns its outcome
        /// as a string.
        /// </summary>
        [OperationContract]
        Task<string> RequestConnectSqlServer(string serverName, string userName, string passWord);

        // Connecting Azure, PostgreSQL and MySQL servers, sampling flags, saving the servers list (WcfService.ConnectServer.cs)
        [OperationContract]
        string RequestConnectAzureDb(string serverName, string dbName, string userName, string passWord);

        [OperationContract]
        Task<string> RequestConnectAzureServer(string serverName, string userName, string passWord);

        [OperationContract]
        Task<string> RequestConnectPgServer(string serverName, string userName, string passWord);

        [OperationContract]
        Task<string> RequestConnectMySqlServer(string serverName, string userName, string passWord);

        /// <summary>
        /// The default instance type is SqlServer here, while RequestStopServer, RequestStartServer
        /// and the alert operations default to Sql and the index operations to OnPremSQL.
        /// </summary>
        [OperationContract]
        void SetFlagUserInterest(string serverName, InstanceType instanceType = InstanceType.SqlServer);

        /// <summary>
        /// instanceType has no default here.
        /// </summary>
        [OperationContract]
        void SetServerWaitRequest(string server, bool enable, InstanceType instanceType);

        /// <summary>
        /// Synchronous, returning a list of WaitTotal.
        /// </summary>
        [OperationContract]
        List<WaitTotal> GetTotalWaits(string serverName, InstanceType instanceType = InstanceType.SqlServer);

        /// <summary>
        /// Takes no instance type, unlike SetServerWaitRequest.
        /// </summary>
        [OperationContract]
        void SetServerFullTextRequest(string serverName, bool enable);

        /// <summary>
        /// isEnabling switches the flag on or off for the given instance type.
        /// </summary>
        [OperationContract]
        void SetFlagIncludeQueryFullQueryText(string serverName, bool isEnabling, InstanceType instanceType = InstanceType.SqlServer);

        [OperationContract]
        void SetFlagIncludeDriveCounters(string serverName, bool flag);

        /// <summary>
        /// The drive counters come back as a dictionary of DriveCounters lists keyed by string.
        /// </summary>
        [OperationContract]
        Dictionary<string, List<DriveCounters>> RequestDriveCounters(string serverName);

        [OperationContract]
        void SetFlagIncludeCpuData(string serverName, bool flag);

        /// <summary>
        /// This flag is set per database, not per server.
        /// </summary>
        [OperationContract]
        void SetFlagIncludeDatabaseMetrics(string serverName, string databaseName, bool flag);

        [OperationContract]
        void SaveServers(ServersMeta servers);

        // Disconnecting, OS logins, stopping and starting sampling (WcfService.ServerControl.cs)
        [OperationContract]
        void RequestDisconnectServer(string serverName, InstanceType instanceType);

        /// <summary>
        /// The OS credentials travel as plain string arguments.
        /// </summary>
        [OperationContract]
        Task<string> TestOsLoginAsync(string serverName, InstanceType instanceType, string osUserName, string osPassword);

        /// <summary>
        /// When no instance type is given, Sql is sent; RequestStartServer shares that default.
        /// </summary>
        [OperationContract]
        void RequestStopServer(string serverName, InstanceType instanceType = InstanceType.Sql);

        [OperationContract]
        void RequestStartServer(string serverName, InstanceType instanceType = InstanceType.Sql);

        // Service options, logs, SQL Server settings, history (WcfService.OptionsAndHistory.cs)
        [OperationContract]
        Task<ServiceOptions> RequestServiceOptions();

        /// <summary>
        /// Saving takes a whole ServiceOptions, as RequestTestEmail also does.
        /// </summary>
        [OperationContract]
        void SaveServiceOptions(ServiceOptions so);

        /// <summary>
        /// logType picks the log, and its content comes back as one string.
        /// </summary>
        [OperationContract]
        Task<string> RequestServiceLog(string logType);

        /// <summary>
        /// Takes a formatted server name rather than the plain name used elsewhere.
        /// </summary>
        [OperationContract]
        Task<string> RequestConnectivityLog(string formattedServerName);

        [OperationContract]
        void SaveSqlSettings(SqlServerOptions ss);

        /// <summary>
        /// SaveSqlSettings takes the whole SqlServerOptions back.
        /// </summary>
        [OperationContract]
        SqlServerOptions RequestSqlSettings(string serverName);

        /// <summary>
        /// Returns HistoryInstanceDate lists keyed by string.
        /// </summary>
        [OperationContract]
        Dictionary<string, List<HistoryInstanceDate>> RequestHistoryAvailable();

        /// <summary>
        /// The declared return type is HistoryDataBase. A derived instance crosses the wire only if
        /// the serializer knows its type. The three times default to null.
        /// </summary>
        [OperationContract]
        Task<HistoryDataBase> RequestHistoryData(string instanceName, InstanceType instanceType, List<int> requiredDates, DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null);

        /// <summary>
        /// Returns SessionExePlan rows, the type ReadSqlServerAsync collects into sample.ExePlans.
        /// </summary>
        [OperationContract]
        Task<List<SessionExePlan>> RequestExePlansByTimeAsync(string instanceName, DateTime sampleTime);

        /// <summary>
        /// drive narrows the file I/O snapshot taken at sampleTime.
        /// </summary>
        [OperationContract]
        Task<List<DTO.Sql.File>> RequestDrivesFileIoSnapshot(string instanceName, DateTime sampleTime, string drive);

        /// <summary>
        /// Synchronous and answers with a bool.
        /// </summary>
        [OperationContract]
        bool TestWmiConnection(string serverName);

        // Server properties (WcfService.DrivesAndProperties.cs)
        [OperationContract]
        Dictionary<string, bool> RefreshProperties(string serverName);

        // Statuses, locks, files, memory, error logs, health checks (WcfService.StatusesAndSqlObjects.cs)
        [OperationContract]
        Task<ObservableCollection<DbMetaData>> RequestSqlDbSummaries(string serverName);

        [OperationContract]
        Task<List<ServerLicenseState>> RequestServerLicenseStates();

        /// <summary>
        /// The only status operation that takes a request object; it is synchronous.
        /// </summary>
        [OperationContract]
        SqlServerStatusResponse RequestStatus(SqlServerStatusRequest statusRequest);

        /// <summary>
        /// The per-platform status lists differ only in their response types.
        /// </summary>
        [OperationContract]
        Task<List<SqlServerStatusResponse>> RequestAllCurrentSqlServerStatuses(List<string> winPrincipals = null);

        [OperationContract]
        Task<List<AzureServerStatusResponse>> RequestAllCurrentAzureServerStatuses();

        [OperationContract]
        Task<List<AzureDbStatusResponse>> RequestAllCurrentAzureDbStatuses();

        [OperationContract]
        Task<List<PgServerStatusResponse>> RequestAllCurrentPgServerStatuses();

        [OperationContract]
        Task<List<MySqlServerStatusResponse>> RequestAllCurrentMySqlServerStatuses();

        [OperationContract]
        Task<ElbeRiaStatus> RequestelbeRiaStatus();

        [OperationContract]
        List<SqlLock> RequestSqlLocks(string server, string db);

        [OperationContract]
        List<DTO.Sql.File> RequestDbFiles(string server, string db);

        [OperationContract]
        List<ServerProcess> RequestCpuProcesses(string server);

        /// <summary>
        /// The tables come wrapped in a generic ServiceResponse. A generic data contract's name on
        /// the wire is derived from its type argument.
        /// </summary>
        [OperationContract]
        Task<ServiceResponse<TablesResponse>> RequestTables(string server, string db);

        [OperationContract]
        Task<List<DTO.Sql.File>> RequestFiles(string server);

        [OperationContract]
        List<MemoryCache> RequestMemoryCaches(string server);

        [OperationContract]
        List<MemoryClerk> RequestMemoryClerks(string server);

        [OperationContract]
        List<BufferDescriptor> RequestBuffers(string server);

        [OperationContract]
        List<Deadlock> RequestExistingRingbufferDeadlocks(string server);

        [OperationContract]
        List<ErrorLog> RequestErrorLogs(string server);

        /// <summary>
        /// Takes and returns request and response objects, unlike RequestErrorLogs, which takes
        /// only a server name.
        /// </summary>
        [OperationContract]
        ErrorLogResponse RequestErrorLog(ErrorLogRequest request);

        [OperationContract]
        Task<List<HealthCheck>> RequestSqlServerHealthChecks(string server, bool includeBlitzDbObjects);

        /// <summary>
        /// Defaults to Standard, whereas RequestAzureDbHealthChecks defaults to Blocking.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> RequestSqlDbHealthChecks(string server, string db, Helper.DbHealthcheckMode mode = Helper.DbHealthcheckMode.Standard);

        // Indexes, buffers, queries, plans, default trace, transaction log, triggers, ignore list (WcfService.IndexUsageAndMonitoring.cs)
        [OperationContract]
        Task<List<IndexUsageStat>> GetIndexCurrentUsageAsync(string server, string db, InstanceType logInstanceType = InstanceType.OnPremSQL);

        [OperationContract]
        Task<List<IndexUsageStat>> GetIndexTotalUsageAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL);

        [OperationContract]
        Task<List<FragmentIndex>> GetIndexPartitionsListAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL);

        [OperationContract]
        Task<List<IndexMissing>> GetIndexMissingAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL);

        [OperationContract]
        Task<List<IndexUnused>> GetIndexUnusedAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL);

        /// <summary>
        /// Both counts come back as ints keyed by string.
        /// </summary>
        [OperationContract]
        Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(string server);

        [OperationContract]
        Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(string server);

        /// <summary>
        /// Cancels by server, database and instance type; CancelBuffersWorker takes only the
        /// server.
        /// </summary>
        [OperationContract]
        void CancelIndexWorker(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL);

        [OperationContract]
        void CancelBuffersWorker(string server);

        [OperationContract]
        Task<List<DbPerm>> RequestRefreshDbPerms(string server);

        [OperationContract]
        List<DTO.Sql.Buffer> RequestDbBuffers(string server, string db);

        [OperationContract]
        List<SqlQuery> RequestDbQueries(string server, string db);

        /// <summary>
        /// type selects which query list comes back.
        /// </summary>
        [OperationContract]
        Task<List<SqlQuery>> RequestSqlQueries(string server, string db, string type);

        /// <summary>
        /// Addressed by a plan handle string; GetExePlan returns the plan itself as a string.
        /// </summary>
        [OperationContract]
        List<SqlExecutionPlanOperation> RequestExePlanOperations(string server, string planHandle);

        [OperationContract]
        Task<string> GetExePlan(string server, string planHandle);

        /// <summary>
        /// The default trace reports are split by category and each is scoped to one database.
        /// </summary>
        [OperationContract]
        Task<List<DefaultTraceSchema>> RequestDbDefaultTraceSchema(string server, string db);

        [OperationContract]
        Task<List<DefaultTraceSecurity>> RequestDbDefaultTraceSecurity(string server, string db);

        [OperationContract]
        Task<List<DefaultTraceGrowth>> RequestDbDefaultTraceGrowths(string server, string db);

        [OperationContract]
        Task<List<DefaultTraceError>> RequestDbDefaultTraceErrors(string server, string db);

        [OperationContract]
        Task<List<DefaultTraceFullText>> RequestDbDefaultTraceFullText(string server, string db);

        [OperationContract]
        List<TranLogEntry> RequestDbTranLog(string server, string db);

        /// <summary>
        /// The triggers come back in an ObservableCollection.
        /// </summary>
        [OperationContract]
        Task<ObservableCollection<Trigger>> RequestTriggers(string server, InstanceType instanceType);

        /// <summary>
        /// The ignore list travels as a string, and SaveSqlIgnoreList takes it back as XML content.
        /// </summary>
        [OperationContract]
        string RequestSqlIgnoreList();

        [OperationContract]
        void SaveSqlIgnoreList(string xmlContent);

        // Alerts and triggers, configuration copies, service details, test e-mail, ad hoc queries, Agent jobs (WcfService.AlertsAndTriggers.cs)
        [OperationContract]
        Task<List<Alert>> RequestAlertsHistory(string server, DateTime? startTime, DateTime? endTime, InstanceType instanceType = InstanceType.Sql);

        [OperationContract]
        List<AlertSendingError> RequestAlertsSendErrors(string server, InstanceType instanceType = InstanceType.Sql);

        [OperationContract]
        Task<List<Alert>> RequestEnterpriseAlertsHistory();

        /// <summary>
        /// Triggers are saved as whole objects but deleted by name, scoped to instance name and
        /// type.
        /// </summary>
        [OperationContract]
        void SaveTrigger(string instanceName, InstanceType instanceType, Trigger trigger);

        [OperationContract]
        void DeleteTrigger(string instanceName, InstanceType instanceType, string name);

        /// <summary>
        /// The alerts are saved as a whole list for one instance.
        /// </summary>
        [OperationContract]
        void SaveUpdatedAlerts(string instanceName, InstanceType instanceType, List<Alert> alerts);

        [OperationContract]
        void ClearAllAlerts(string instanceName, InstanceType instanceType);

        [OperationContract]
        void ClearAllEnterpriseAlerts();

        /// <summary>
        /// Copies from one source to one target; CopyConfigToServers takes a list of targets.
        /// </summary>
        [OperationContract]
        Task CopyConfigFromServer(string sourceInstanceName, string targetInstanceName, InstanceType instanceType);

        [OperationContract]
        Task CopyConfigToServers(string sourceInstanceName, List<string> targetInstanceNames, InstanceType instanceType);

        [OperationContract]
        Task<string> RequestServiceAccount();

        [OperationContract]
        Task<string> RequestServerAssemblyVersion();

        [OperationContract]
        Task<string> RequestServerLicensee();

        /// <summary>
        /// Takes a ServiceOptions as its argument and answers synchronously with a string.
        /// </summary>
        [OperationContract]
        string RequestTestEmail(ServiceOptions options);

        /// <summary>
        /// Runs caller-supplied SQL with a caller-chosen timeout in seconds and returns the result
        /// as a string.
        /// </summary>
        [OperationContract]
        Task<string> RequestExecuteSqlServerQuery(string server, string sql, int timeoutSecs);

        [OperationContract]
        Task<string> RequestExecuteAzDbScalarQuery(string server, string db, string sql, int timeoutSecs);

        [OperationContract]
        Task<List<AgentJobExecution>> RequestAgentJobExecutionHistory(string server);

        /// <summary>
        /// Takes an AgentJobExecution and returns one with its steps populated.
        /// </summary>
        [OperationContract]
        Task<AgentJobExecution> PopulateAgentJobSteps(string server, AgentJobExecution job);

        [OperationContract]
        Task<List<AgentJobScheduledExecution>> RequestAgentJobSchedules(string server);

        [OperationContract]
        Task<List<ActiveAgentJob>> RequestAgentActiveJobs(string server);

        /// <summary>
        /// Runs a HealthCheck given by the caller against a server and returns a HealthCheck.
        /// </summary>
        [OperationContract]
        Task<HealthCheck> TestCustomHealthCheck(string server, HealthCheck hc);

        // Cloud connection tests, extended-event deadlocks, PostgreSQL settings (WcfService.CloudConnections.cs)
        [OperationContract]
        Task<bool> TestAzureConnectionAsync(string azureClientId, string azureClientSecret, string azureTenantId);

        [OperationContract]
        Task<bool> TestAWSConnectionAsync(string awsKey, string awsSecret, string awsRegion);

        /// <summary>
        /// The timeout is given in seconds.
        /// </summary>
        [OperationContract]
        Task<List<Deadlock>> GetSqlServerXeLogDeadlocksAsync(string server, int commandTimeoutSeconds);

        [OperationContract]
        Task<List<PgSettings>> GetPgSettingsAsync(string server);
    }
}
