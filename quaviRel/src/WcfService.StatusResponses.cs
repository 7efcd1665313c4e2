/*
 * Turns monitored-server view models into status response objects for the service's clients,
 * covering Azure SQL servers, Azure databases, PostgreSQL servers and MySQL servers, plus two
 * helpers that flatten SQL Server per-database permissions and logical drive counters into lists.
 * Each Generate method creates a response with default values, gets the view model (the Azure
 * methods look it up by name, the PostgreSQL and MySQL methods receive it), copies model fields
 * across and, where an alerter or alerts view model exists, attaches its currently displayed
 * alerts. Each Generate method catches exceptions and hands them to ProcessException, so the
 * caller gets a response back even on failure, holding whatever was set before the error. The
 * Azure database, PostgreSQL and MySQL methods call UseageWcf.UpdateAi before building. DataTables
 * that other code may also touch are read inside lock blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using NLog;

namespace quaviRel
{
    public partial class WcfService : IWcfService
    {
        #region Private Methods


        /// <summary>
        ///     Generates Azure Server Status
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        private AzureServerStatusResponse GenerateAzureServerStatusResponse(string serverName)
        {
            // The response starts with the requested name and the service logon account as
            // UserName; when the server model is found, UserName is replaced by the server's own
            // user name further down.
            var azureServerStatusResponse = new AzureServerStatusResponse { Name = serverName, UserName = ServiceLogonAccount };

            AzureServer azureServer = null;

            // Both flags start false and stay false on the not-found return and on any exception
            // raised before the server model is confirmed, so clients can treat false as "no
            // usable data".
            azureServerStatusResponse.ServerFound = false;
            azureServerStatusResponse.IsConnected = false;
            // The memory figure is taken before the lookup, so even a not-found response reports
            // it.
            azureServerStatusResponse.elbeRiaMemoryMb = Helper.GetCurrentMb();

            try
            {
                // A null result means no view model exists under this name; the early return then
                // sends the defaults set above.
                var azureServerVM = GetAzureServerVm(serverName);

                // No Server Found, therefore all defaults
                if (azureServerVM == null) return azureServerStatusResponse;

                // Group name and licensing come from the view model itself, so they are filled in
                // even when its AzureServer model is null and ServerFound stays false.
                azureServerStatusResponse.ServerGroupName = azureServerVM.ServerGroupName;
                azureServerStatusResponse.IsLicensed = azureServerVM.IsLicensed;
                azureServer = azureServerVM.AzureServer;

                // Update specific values.

                if (azureServer != null)
                {
                    // This is the only place ServerFound becomes true, and only when the view
                    // model carries a non-null AzureServer.
                    azureServerStatusResponse.ServerFound = true;
                    azureServerStatusResponse.UserName = azureServer.UserName;
                    azureServerStatusResponse.HasViewServerPerformanceState = azureServer.HasViewServerPerformanceState;
                    azureServerStatusResponse.ErrorMessage = azureServerVM.ErrorMessage;
                    azureServerStatusResponse.ErrorMessageShort = azureServerVM.ErrorMessageShort;
                    azureServerStatusResponse.AccessLevel = azureServer.AccessLevel;
                    azureServerStatusResponse.MyServerPerms = azureServer.MyServerPerms;
                    azureServerStatusResponse.DisplayName = azureServer.DisplayName;
                    azureServerStatusResponse.IsConnected = azureServer.IsConnected;
                    // A fresh list is built on every call, holding the child database names in the
                    // order ChildAzureDbs enumerates them; it stays empty when the server has no
                    // child databases.
                    azureServerStatusResponse.ChildDbNames = new List<string>();

                    foreach (var azureDb in azureServer.ChildAzureDbs) azureServerStatusResponse.ChildDbNames.Add(azureDb.Name);

                    // Alert frequency on the clients only
                    azureServerStatusResponse.RefreshInterval = azureServerVM.RefreshIntervalSecs;

                    var waits2 = new List<Wait>();

                    if (azureServer.IncludeQueryWaits)
                    {
                        try
                        {
                            foreach (var wait in azureServer.ListCurrentWaits)
                            {
                                var x = new Wait();
                                x.Details = wait.WaitType;
                                x.TotalWaits = wait.WaitTime;
                                waits2.Add(x);
                            }
                        }
                        catch (Exception e)
                        {
                            ProcessException(e, "sqlServer.ListCurrentWaits");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the lookup or copying lands here; fields set before the failure
                // are kept. If the failure comes after ServerFound was set true, the response says
                // found while later fields keep their defaults.
                ProcessException(e, "Request Status top level error");
            }

            return azureServerStatusResponse;
        }

        /// <summary>
        ///     Generates Azure Db Status
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        private AzureDbStatusResponse GenerateAzureDbStatusResponse(string serverName, string dbName)
        {
            // Called before anything else, including the lookup, so it runs even when the database
            // is not found.
            UseageWcf.UpdateAi();
            // Every collection starts as an empty list, so a not-found or failed response carries
            // empty lists rather than nulls; the request branch below replaces only one of
            // SessionRequests and BasicRequests, leaving the other empty.
            var azureDbStatusResponse = new AzureDbStatusResponse
            {
                ServerName = serverName,
                DbName = dbName,
                UserName = ServiceLogonAccount,

                BasicRequests = new List<BasicRequest>(),
                BasicFileIo = new List<BasicFile>(),
                NewDeadlocks = new List<Deadlock>(),
                Processes = new List<ServerProcess>(),
                Requests = new List<Request>(),
                SessionRequests = new List<SessionRequest>()
            };

            AzureDb azureDb = null;

            // Defaults for a database that is not found or whose model is missing; they are
            // overwritten only inside the non-null AzureDb block.
            azureDbStatusResponse.ServerFound = false;
            // ServerFound should only be set true if it was truely found. 
            azureDbStatusResponse.IsConnected = false;
            azureDbStatusResponse.elbeRiaMemoryMb = Helper.GetCurrentMb();

            try
            {
                // Looks up the database view model by both server and database name; null sends
                // back the defaults.
                var azureVM = GetAzureDbVm(serverName, dbName);

                // No Server Found, therefore all defaults
                if (azureVM == null) return azureDbStatusResponse;

                // Licensing is copied from the view model before the AzureDb null check, so it is
                // set even when ServerFound stays false.
                azureDbStatusResponse.IsLicensed = azureVM.IsLicensed;
                azureDb = azureVM.AzureDb;

                // Update specific values.

                if (azureDb != null)
                {
                    // The refresh interval comes from the parent server's model through the view
                    // model chain, not from the database, so every database under one server
                    // reports the same interval. A null link in that chain throws and is caught at
                    // the outer handler with ServerFound still false.
                    azureDbStatusResponse.RefreshInterval = azureVM.ParentAzureServerVM.AzureServer.RefreshIntervalSecs;
                    azureDbStatusResponse.ServiceObjective = azureDb.ServiceObjective;
                    azureDbStatusResponse.HasViewDatabaseState = azureDb.HasViewDatabaseState;
                    azureDbStatusResponse.HasViewDefinition = azureDb.HasViewDefinition;
                    azureDbStatusResponse.HasAlterEventSession = azureDb.HasAlterEventSession;
                    azureDbStatusResponse.HasKillDatabaseConnection = azureDb.HasKillDatabaseConnection;
                    azureDbStatusResponse.HasViewServerPerformanceState = azureDb.ParentAzureServer.HasViewServerPerformanceState;
                    azureDbStatusResponse.SqlConnectionErrorMessage = azureDb.SqlConnectionErrorMessage;
                    // ServerFound is set only after the earlier reads succeed; a failure in the
                    // preceding lines leaves it false.
                    azureDbStatusResponse.ServerFound = true;
                    azureDbStatusResponse.ServiceTier = azureDb.ServiceTier;
                    azureDbStatusResponse.DtuLimit = azureDb.DtuLimit;
                    azureDbStatusResponse.CoreCount = azureDb.CoreCount;
                    azureDbStatusResponse.ElasticPoolName = azureDb.ElasticPoolName;
                    azureDbStatusResponse.AzureAllocatedStorageMb = azureDb.AzureAllocatedStorageMb;
                    azureDbStatusResponse.AzureStorageMb = azureDb.AzureStorageMb;
                    azureDbStatusResponse.PropStateDesc = azureDb.PropStateDesc;
                    azureDbStatusResponse.LogFilesUsedSizeKb = azureDb.LogFilesUsedSizeKb;
                    azureDbStatusResponse.Collation = azureDb.Collation;
                    azureDbStatusResponse.CompatibilityLevel = azureDb.CompatibilityLevel;
                    azureDbStatusResponse.SnapshotIsolation = azureDb.SnapshotIsolation;
                    azureDbStatusResponse.AutoCreateStats = azureDb.AutoCreateStats;
                    azureDbStatusResponse.AutoUpdateStats = azureDb.AutoUpdateStats;
                    azureDbStatusResponse.AutoUpdateStatsAsync = azureDb.AutoUpdateStatsAsync;
                    azureDbStatusResponse.AnsiNullDefault = azureDb.AnsiNullDefault;
                    azureDbStatusResponse.LogReuseWait = azureDb.LogReuseWait;
                    azureDbStatusResponse.AnsiNulls = azureDb.AnsiNulls;
                    azureDbStatusResponse.AnsiPadding = azureDb.AnsiPadding;
                    azureDbStatusResponse.AnsiWarnings = azureDb.AnsiWarnings;
                    azureDbStatusResponse.ArithAbort = azureDb.ArithAbort;
                    azureDbStatusResponse.ConcatNullYieldsNull = azureDb.ConcatNullYieldsNull;
                    azureDbStatusResponse.NumericRoundAbort = azureDb.NumericRoundAbort;
                    azureDbStatusResponse.QuotedIdentifier = azureDb.QuotedIdentifier;
                    azureDbStatusResponse.FulltextEnabled = azureDb.FulltextEnabled;
                    azureDbStatusResponse.Published = azureDb.Published;
                    azureDbStatusResponse.Subscribed = azureDb.Subscribed;
                    azureDbStatusResponse.MergePublished = azureDb.MergePublished;
                    azureDbStatusResponse.Distributor = azureDb.Distributor;
                    azureDbStatusResponse.SyncWithBackup = azureDb.SyncWithBackup;
                    azureDbStatusResponse.BrokerEnabled = azureDb.BrokerEnabled;
                    azureDbStatusResponse.ReadOnly = azureDb.ReadOnly;
                    azureDbStatusResponse.AccessLevel = azureDb.AccessLevel;
                    azureDbStatusResponse.DisplayName = azureDb.DisplayName;
                    azureDbStatusResponse.IsConnected = azureDb.IsConnected;


                    azureDbStatusResponse.ExecuteEveryMinuteQueries = azureDb.ExecuteEveryMinuteQueries;
                    azureDbStatusResponse.PointInTimeCountersDictionary = azureDb.PointInTimeCountersDictionary;
                    azureDbStatusResponse.Waits = azureDb.ListTotalWaits;
                    azureDbStatusResponse.CurrentWaits = azureDb.ListCurrentWaits;
                    // Chooses between full and compact request data. Example: with
                    // ExecuteEveryMinuteQueries false and IncludeQueryFullQueryText false, each
                    // session request is reduced to a BasicRequest with short property names, and
                    // SessionRequests stays the empty list from the initializer; if either flag is
                    // true, the full SessionRequest objects are sent and BasicRequests stays
                    // empty.
                    if (azureDb.ExecuteEveryMinuteQueries || azureDb.IncludeQueryFullQueryText)
                    {
                        // Replaces the initializer's list and adds the same SessionRequest objects
                        // the model holds, one per entry in azureDb.SessionRequests.
                        azureDbStatusResponse.SessionRequests = new List<SessionRequest>();
                        foreach (var x in azureDb.SessionRequests)
                        {
                            azureDbStatusResponse.SessionRequests.Add(x);
                        }
                    }

                    else
                    {
                        azureDbStatusResponse.BasicRequests = new List<BasicRequest>();

                        foreach (var request in azureDb.SessionRequests)
                        {
                            // Maps six fields of each session request onto the BasicRequest's
                            // short-named properties: session id, blocking spid, database name,
                            // request id, status and program.
                            var x = new BasicRequest()
                            {
                                SId = request.SessionId,
                                BlId = request.BlockingSpid,
                                Db = request.DbName,
                                RId = request.RequestId,
                                St = request.Status,
                                Pr = request.Program
                            };

                            azureDbStatusResponse.BasicRequests.Add(x);
                        }
                    }

                    // Each row of the DbProperties table becomes one DbProperties object whose
                    // fields are all strings from ToString; a DBNull cell becomes an empty string.
                    // A column absent from the table throws, which skips the rest of this block,
                    // including storage and alerts, and goes to the outer handler.
                    var DbPropertiesResult = new List<DbProperties>();
                    foreach (DataRow row in azureDb.DbProperties.Rows)
                    {
                        var DbPropertiesRow = new DbProperties();
                        DbPropertiesRow.name = row["name"].ToString();
                        DbPropertiesRow.state_desc = row["state_desc"].ToString();
                        DbPropertiesRow.user_access_desc = row["user_access_desc"].ToString();
                        DbPropertiesRow.collation_name = row["collation_name"].ToString();
                        DbPropertiesRow.compatibility_level = row["compatibility_level"].ToString();
                        DbPropertiesRow.is_in_standby = row["is_in_standby"].ToString();
                        DbPropertiesRow.is_read_only = row["is_read_only"].ToString();
                        DbPropertiesRow.log_reuse_wait_desc = row["log_reuse_wait_desc"].ToString();
                        DbPropertiesRow.snapshot_isolation_state_desc = row["snapshot_isolation_state_desc"].ToString();
                        DbPropertiesRow.is_auto_create_stats_on = row["is_auto_create_stats_on"].ToString();
                        DbPropertiesRow.is_auto_update_stats_on = row["is_auto_update_stats_on"].ToString();
                        DbPropertiesRow.is_auto_update_stats_async_on = row["is_auto_update_stats_async_on"].ToString();
                        DbPropertiesRow.is_ansi_null_default_on = row["is_ansi_null_default_on"].ToString();
                        DbPropertiesRow.is_ansi_nulls_on = row["is_ansi_nulls_on"].ToString();
                        DbPropertiesRow.is_ansi_padding_on = row["is_ansi_padding_on"].ToString();
                        DbPropertiesRow.is_ansi_warnings_on = row["is_ansi_warnings_on"].ToString();
                        DbPropertiesRow.is_arithabort_on = row["is_arithabort_on"].ToString();
                        DbPropertiesRow.is_concat_null_yields_null_on = row["is_concat_null_yields_null_on"].ToString();
                        DbPropertiesRow.is_numeric_roundabort_on = row["is_numeric_roundabort_on"].ToString();
                        DbPropertiesRow.is_quoted_identifier_on = row["is_quoted_identifier_on"].ToString();
                        DbPropertiesRow.is_fulltext_enabled = row["is_fulltext_enabled"].ToString();
                        DbPropertiesRow.is_published = row["is_published"].ToString();
                        DbPropertiesRow.is_subscribed = row["is_subscribed"].ToString();
                        DbPropertiesRow.is_merge_published = row["is_merge_published"].ToString();
                        DbPropertiesRow.is_distributor = row["is_distributor"].ToString();
                        DbPropertiesRow.is_sync_with_backup = row["is_sync_with_backup"].ToString();
                        DbPropertiesRow.is_broker_enabled = row["is_broker_enabled"].ToString();



                        DbPropertiesResult.Add(DbPropertiesRow);
                    }
                    // Assigned only after the whole loop finishes, so a failure partway through
                    // leaves DbProperties unset rather than holding a partial list.
                    azureDbStatusResponse.DbProperties = DbPropertiesResult;


                    // Storage has its own try so that a failure here is only logged; DbStorage
                    // then stays unset while the alerts below are still attached.
                    try

                    { 
                        var retVal = new List<DbStorage>();
                        // The lock is taken on the DataTable object itself, so it only excludes
                        // other code that locks the same instance while the rows are read.
                        lock (azureDb.DbStorage)
                        {
                            foreach (DataRow row in azureDb.DbStorage.Rows)
                            {
                                var retRow = new DbStorage()
                                {
                                    dbname = row["dbname"].ToString(),
                                    size = row["size"].ToString(),
                                    unallocated_mb = row["unallocated_mb"].ToString(),
                                    reserved_mb = row["reserved_mb"].ToString(),
                                    data_mb = row["data_mb"].ToString(),
                                    index_mb = row["index_mb"].ToString(),
                                    unused_mb = row["unused_mb"].ToString(),

                                };
                                retVal.Add(retRow);


                            }
                        }

                    azureDbStatusResponse.DbStorage = retVal;
                    }
                    catch (Exception e1)
                    { logger.Error(e1);}


                    // Alerts

                    var alerts = new List<Alert>();


                    if (azureVM != null)
                    {
                        // Finds the alerts child view model of this database view model by its
                        // type name and casts it; null means this database has no alerts view
                        // model.
                        var alertsVm = (AzureDbAlertsVM)TVIHelper.GetTVIChildVm(azureVM, nameof(AzureDbAlertsVM));

                        if (alertsVm != null)
                        {
                            foreach (var alert in alertsVm?.Alerts?.CurrentDisplayedAlerts)
                            {
                                alerts.Add(alert);
                            }
                        }

                        // CurrentAlerts is set even when no alerts view model was found, in which
                        // case clients receive an empty list.
                        azureDbStatusResponse.CurrentAlerts = alerts;
                    }
                }
            }
            catch (Exception e)
            {
                // Same partial-response behaviour as the server method: whatever was copied before
                // the exception is returned.
                ProcessException(e, "Request Status top level error");
            }

            return azureDbStatusResponse;
        }

        /// <summary>
        /// Takes the PostgreSQL view model directly instead of looking it up by name; a null view
        /// model or server model throws on first use, is caught below, and the caller gets a
        /// largely unset response.
        /// </summary>
        private PgServerStatusResponse GeneratePgServerStatusResponse(PgServerVm pgServerVm)
        {
            UseageWcf.UpdateAi();
            var pgServerStatusResponse = new PgServerStatusResponse();

            try
            {
                // If Any Errors Logged into SQL, log it. For management, will only be recorded in the last 2 minutes
                var compareTime = DateTime.Now.AddMinutes(-2);
                // SQL errors are included only if the error list changed within the last two
                // minutes. Example: a change five minutes ago fails the comparison and
                // LoggedSqlErrors stays unset; a change one minute ago passes and the list is
                // attached.
                if (pgServerVm.ServerModel.SqlErrorManager.LastTimeSqlErrorsChanged > compareTime)
                {
                    pgServerStatusResponse.LoggedSqlErrors = pgServerVm.ServerModel.SqlErrorManager
                        .LoggedSqlErrors;
                }

                // Set before any server model fields are read, so the response says found whether
                // or not the server is connected; IsConnected carries the connection state.
                pgServerStatusResponse.ServerFound = true;
                pgServerStatusResponse.ServerGroupName = pgServerVm.ServerGroupName;
                pgServerStatusResponse.IsLicensed = pgServerVm.IsLicensed;

                var s = pgServerVm.ServerModel;

                pgServerStatusResponse.Name = s.Name;
                // UserName here is always the service logon account, unlike the Azure server
                // response, which takes the server's own user name.
                pgServerStatusResponse.UserName = ServiceLogonAccount;
                pgServerStatusResponse.DisplayName = s.DisplayName;
                pgServerStatusResponse.IsConnected = s.IsConnected;
                pgServerStatusResponse.RefreshInterval = s.RefreshIntervalSecs;
                pgServerStatusResponse.ErrorMessage = pgServerVm.ErrorMessage;
                pgServerStatusResponse.SqlConnectionErrorMessage = s.SqlConnectionErrorMessage;

                pgServerStatusResponse.HostOsMetrics = s.HostOsMetrics;

                // Server settings are copied field by field into a PgServerPropertiesDto; a
                // setting added to the model reaches clients only if it is also added to this
                // initializer.
                pgServerStatusResponse.Properties = new PgServerPropertiesDto()
                {
                    AutoVacuum = s.Properties.AutoVacuum,
                    EffectiveCacheSize = s.Properties.EffectiveCacheSize,
                    WorkMem = s.Properties.WorkMem,
                    AutoVacuumVacuumScaleFactor = s.Properties.AutoVacuumVacuumScaleFactor,
                    AutoVacuumVacuumThreshold = s.Properties.AutoVacuumVacuumThreshold,
                    AutoVacuumMaxWorkers = s.Properties.AutoVacuumMaxWorkers,
                    AutoVacuumWorkMem = s.Properties.AutoVacuumWorkMem,
                    MaintenanceWorkMem = s.Properties.MaintenanceWorkMem,
                    WalBuffers = s.Properties.WalBuffers,
                    CheckpointTimeout = s.Properties.CheckpointTimeout,
                    MaxWalSize = s.Properties.MaxWalSize,
                    SynchronousCommit = s.Properties.SynchronousCommit,
                    WalCompression = s.Properties.WalCompression,
                    TrackActivityQuerySize = s.Properties.TrackActivityQuerySize,
                    ServerVersion = s.Properties.ServerVersion,
                    ServerEncoding = s.Properties.ServerEncoding,
                    Port = s.Properties.Port,
                    MaintenanceDb = s.Properties.MaintenanceDb,
                    ClientEncoding = s.Properties.ClientEncoding,
                    LogTimezone = s.Properties.LogTimezone,
                    TransactionIsolation = s.Properties.TransactionIsolation,
                    StatementTimeout = s.Properties.StatementTimeout,
                    DeadlockTimeout = s.Properties.DeadlockTimeout,
                    LockTimeout = s.Properties.LockTimeout,
                    MaxConnections = s.Properties.MaxConnections,
                    Ssl = s.Properties.Ssl,
                    ClusterName = s.Properties.ClusterName,
                    SharedBuffers = s.Properties.SharedBuffers,
                    TempBuffers = s.Properties.TempBuffers,
                    SharedPreloadLibraries = s.Properties.SharedPreloadLibraries
                };
                pgServerStatusResponse.PgRoleDto = s.PgRoleDto;
               
                pgServerStatusResponse.PgStatDatabaseList = s.PgStatDatabaseList;
                // The activity list is read from the Sessions object, and the whole Sessions
                // object is also attached further down, so clients receive activity both ways.
                pgServerStatusResponse.PgStatActivityList = s.Sessions.PgStatActivityList;
                pgServerStatusResponse.PgStatIoList = s.PgStatIoList;
                pgServerStatusResponse.PgStatReplicationList = s.PgStatReplicationList;
                pgServerStatusResponse.PgBufferCacheSummary = s.PgBufferCacheSummary;
                pgServerStatusResponse.PgStatProgressVacuumList = s.PgStatProgressVacuumList;
                pgServerStatusResponse.PgWaitTypeByPidList = s.PgWaitTypeByPidList;
                pgServerStatusResponse.Sessions = s.Sessions;
                pgServerStatusResponse.Waits = s.Waits;
                pgServerStatusResponse.HasPgStatStatements = s.HasPgStatStatements;
                pgServerStatusResponse.HasPgShowPlans = s.HasPgShowPlans;
                pgServerStatusResponse.PgExtensions = s.PgExtensions;
                pgServerStatusResponse.Metrics = s.Metrics;




                // The alerter view model is found by server name and the PostgreSQL instance type;
                // when none exists, no alerts are added and AlertsSnoozeTime stays unset.
                var alerterVM = GetAlerterVmFromInstance(pgServerVm.Name, InstanceType.PostgreSql);
                if (alerterVM != null)
                {
                    // AddRange appends to the response's existing CurrentAlerts collection rather
                    // than replacing it.
                    pgServerStatusResponse.CurrentAlerts.AddRange(alerterVM.Alerts.CurrentDisplayedAlerts);
                    pgServerStatusResponse.AlertsSnoozeTime = alerterVM.SnoozeEndDt;
                }

            }
            catch (Exception e)
            {
                // Failures are passed to ProcessException and also written to the logger, so each
                // error is reported twice.
                ProcessException(e, "Request Status top level error");
                logger.Error(e);
            }

            return pgServerStatusResponse;
        }




        /// <summary>
        /// Mirrors the PostgreSQL method for MySQL, with these differences: ServerFound is set
        /// before the error check, Properties is attached as the model's own object instead of a
        /// DTO, and hourly counter baselines are added last with ToDictionary, which builds a new
        /// dictionary holding the same keys and values as RACountersDic. A failure in that last
        /// step still returns a response whose alerts are already set.
        /// </summary>
        private MySqlServerStatusResponse GenerateMySqlServerStatusResponse(MySqlServerVm mySqlServerVm)
        {
            UseageWcf.UpdateAi();
            var mySqlServerStatusResponse = new MySqlServerStatusResponse();

            try
            {
                // Set first, so even if reading the server model then fails, the returned response
                // still says the server was found.
                mySqlServerStatusResponse.ServerFound = true;
                mySqlServerStatusResponse.ServerGroupName = mySqlServerVm.ServerGroupName;
                mySqlServerStatusResponse.IsLicensed = mySqlServerVm.IsLicensed;

                var s = mySqlServerVm.ServerModel;



                // If Any Errors Logged into SQL, log it. For management, will only be recorded in the last 2 minutes

                var compareTime = DateTime.Now.AddMinutes(-2);

                // Same two-minute window as the PostgreSQL response: errors are attached only if
                // the list changed within the last two minutes.
                if (mySqlServerVm.ServerModel.SqlErrorManager.LastTimeSqlErrorsChanged > compareTime)
                {
                    mySqlServerStatusResponse.LoggedSqlErrors = mySqlServerVm.ServerModel.SqlErrorManager
                        .LoggedSqlErrors;
                }

                mySqlServerStatusResponse.Name = s.Name;
                mySqlServerStatusResponse.UserName = ServiceLogonAccount;
                mySqlServerStatusResponse.DisplayName = s.DisplayName;
                mySqlServerStatusResponse.IsConnected = s.IsConnected;
                mySqlServerStatusResponse.RefreshInterval = s.RefreshIntervalSecs;
                mySqlServerStatusResponse.ErrorMessage = mySqlServerVm.ErrorMessage;
                mySqlServerStatusResponse.SqlConnectionErrorMessage = s.SqlConnectionErrorMessage;


                // The model's Properties object is assigned directly rather than mapped field by
                // field, so every property it has reaches the response.
                mySqlServerStatusResponse.Properties = s.Properties;
                mySqlServerStatusResponse.PermissionsDic = s.PermissionsDic;
                mySqlServerStatusResponse.Sessions = s.Sessions;
                mySqlServerStatusResponse.Metrics = s.Metrics;
                mySqlServerStatusResponse.HostOsMetrics = s.HostOsMetrics;
                mySqlServerStatusResponse.MySqlSysDatabaseList = s.MySqlSysDatabaseList;
                mySqlServerStatusResponse.InnoDbMetricList = s.InnoDbMetricList;
                mySqlServerStatusResponse.StatusVariableList = s.StatusVariableList;


                // Update specific values.



                var alerterVM = GetAlerterVmFromInstance(mySqlServerVm.Name, InstanceType.MySql);
                // Alerter lookup uses the MySQL instance type; when it returns null, alerts and
                // snooze time are left unset and the method goes on to the baselines.
                if (alerterVM != null)
                {
                    mySqlServerStatusResponse.CurrentAlerts.AddRange(alerterVM.Alerts.CurrentDisplayedAlerts);
                    mySqlServerStatusResponse.AlertsSnoozeTime = alerterVM.SnoozeEndDt;
                }

                // Hourly Baselines

                mySqlServerStatusResponse.CounterHourlyBaselines =
                    mySqlServerVm.RACountersDic.ToDictionary(entry => entry.Key, entry => entry.Value);
            }
            catch (Exception e)
            {
                ProcessException(e, "Request Status top level error");
                logger.Error(e);
            }

            return mySqlServerStatusResponse;
        }

        ///<summary>
        ///     Returns the permissions held on each database of the server.
        ///</summary>
        ///<returns></returns>
        private List<DbPerm> GetDbPermList(SqlServer sqlServer)
        {
            // Stays empty when the server has no permissions table, so callers always receive a
            // list, never null.
            var retList = new List<DbPerm>();

            // DbPermsLock is held for the whole read so the rows are enumerated only while the
            // lock is held; it excludes only other code that takes the same lock.
            lock (sqlServer.DbPermsLock)
            {
                if (sqlServer.DbPerms != null)

                    foreach (DataRow dbState in sqlServer.DbPerms.Rows)
                    {
                        var x = new DbPerm();
                        // Each row gives one DbPerm with its database name and permission read as
                        // strings; a DBNull cell becomes an empty string.
                        x.db = dbState["db"].ToString();
                        x.perm = dbState["perm"].ToString();
                        retList.Add(x);
                    }
            }

            return retList;
        }

        /// <summary>
        /// Flattens per-drive performance counters of a SQL Server model into DriveCounters
        /// objects, returning an empty list whenever drive counters are disabled, not yet
        /// available, or reading them fails.
        /// </summary>
        private List<DriveCounters> GetLogicalDriveCounters(SqlServer sqlServer)
        {
            try
            {
                var retVal = new List<DriveCounters>();

                // All three checks must pass before reading; if drive counters are turned off, or
                // either the counter set or its drive list is null, the empty list is returned.
                if (sqlServer.IncludeDriveCounters
                    && sqlServer.PerfmonCounters != null
                    && sqlServer.PerfmonCounters.LogicalDrives != null)
                    lock (sqlServer.PerfmonCounters.LogicalDrives)
                    {
                        // "_Total" is the aggregate instance of Windows logical disk counters, so
                        // it is dropped and only real drives are reported. Example: drives C:, D:
                        // and _Total give two entries.
                        foreach (var logicalDrive in sqlServer.PerfmonCounters.LogicalDrives.Where(x => x.Name != "_Total"))
                        {
                            // The drive name goes through the constructor and each counter value
                            // is copied onto the matching property.
                            var driveCounters = new DriveCounters(logicalDrive.Name)
                            {
                                AvgDiskBytesRead = logicalDrive.AvgDiskBytesRead,
                                AvgDiskBytesWrite = logicalDrive.AvgDiskBytesWrite,
                                AvgDiskQueueLength = logicalDrive.AvgDiskQueueLength,
                                AvgDiskSecRead = logicalDrive.AvgDiskSecRead,
                                AvgDiskSecWrite = logicalDrive.AvgDiskSecWrite,
                                CurrentDiskQueueLength = logicalDrive.CurrentDiskQueueLength,
                                DiskBytesReadSec = logicalDrive.DiskBytesReadSec,
                                DiskBytesWriteSec = logicalDrive.DiskBytesWriteSec,
                                DiskReadsSec = logicalDrive.DiskReadsSec,
                                DiskTransfersSec = logicalDrive.DiskTransfersSec,
                                DiskWritesSec = logicalDrive.DiskWritesSec,
                                PcDiskReadTime = logicalDrive.PcDiskReadTime,
                                PcDiskTime = logicalDrive.PcDiskTime,
                                PcDiskWriteTime = logicalDrive.PcDiskWriteTime,
                                PcFreeSpace = logicalDrive.PcFreeSpace,
                                FreeMegabytes = logicalDrive.FreeMegabytes,
                                PcIdleTime = logicalDrive.PcIdleTime
                            };

                            retVal.Add(driveCounters);
                        }
                    }

                return retVal;
            }
            catch (Exception e)
            {
                // On any error the exception is logged and a new empty list is returned, so drives
                // already read before the failure are discarded rather than partly reported.
                logger.Error(e, "Error getting logical drive counters");
                return new List<DriveCounters>();
            }
        }

       




        #endregion
    }
}
