using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.InstanceSettings;
using priteZaCommon.Logging;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.SqlCollect;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using NLog;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        /// <summary>
        /// Builds a status snapshot for one cloud SQL server from its Vm. All errors are logged,
        /// and a partly filled response is returned instead of an exception.
        /// </summary>
        private AzureServerStatusResponse GenerateAzureServerStatusResponse(String serverName)
        {
            AzureServerStatusResponse ret = new AzureServerStatusResponse();
            ret.Name = serverName;
            ret.UserName = this.ServiceLogonAccount;
            AzureServer azureServer = null;
            // ServerFound and IsConnected start false, so an unknown server name returns a
            // response that reports itself as not found instead of throwing.
            ret.ServerFound = false;
            ret.IsConnected = false;

            // The service's own memory use is reported even when the server lookup fails, so
            // clients can always see it.
            ret.elbeRiaMemoryMb = Helper.GetCurrentMb();
            try
            {
                AzureServerVM azureServerVm = GetAzureServerVm(serverName);

                // An unknown server returns early with only the name, user and memory fields
                // filled in.
                if (azureServerVm == null) return ret;
                ret.ServerGroupName = azureServerVm.ServerGroupName;
                ret.IsLicensed = azureServerVm.IsLicensed;
                azureServer = azureServerVm.AzureServer;
                if (azureServer != null)
                {
                    ret.ServerFound = true;
                    // The logon account set above is replaced by the account the server model
                    // actually connects with, but only once the server has been found.
                    ret.UserName = azureServer.UserName;
                    ret.HasViewServerPerformanceState = azureServer.HasViewServerPerformanceState;
                    ret.ErrorMessage = azureServerVm.ErrorMessage;
                    ret.ErrorMessageShort = azureServerVm.ErrorMessageShort;
                    ret.AccessLevel = azureServer.AccessLevel;
                    ret.MyServerPerms = azureServer.MyServerPerms;
                    ret.DisplayName = azureServer.DisplayName;
                    string sqlServerInfo = azureServer.DisplayName;
                    ret.IsConnected = azureServer.IsConnected;
                    ret.ChildDbNames = new List<String>();
                    foreach (AzureDb azureDb in azureServer.ChildAzureDbs)
                    {
                        ret.ChildDbNames.Add(azureDb.Name);
                    }

                    // RefreshIntervalSecs is a string on the server Vm here and is parsed as an
                    // int. A value that is not a number throws, and the top-level handler then
                    // returns a response whose later fields are unset.
                    ret.RefreshInterval = int.Parse(azureServerVm.RefreshIntervalSecs);

                    List<Wait> waits = new List<Wait>();
                    // Current waits are copied only when query waits are enabled. A failure while
                    // reading them is logged and does not stop the response.
                    if (azureServer.IncludeQueryWaits)
                    {
                        try
                        {
                            foreach (WaitChange wc in azureServer.ListCurrentWaits)
                            {
                                Wait wait = new Wait();
                                wait.Details = wc.WaitType;
                                wait.TotalWaits = wc.WaitTime;
                                waits.Add(wait);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProcessException(ex, "sqlServer.ListCurrentWaits");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex, "Request Status top level error");
            }
            return ret;
        }

        /// <summary>
        /// Builds a status snapshot for one cloud SQL database: permissions, settings, sessions,
        /// storage and current alerts. The list fields start empty, so even a failed lookup sends
        /// no null lists.
        /// </summary>
        private AzureDbStatusResponse GenerateAzureDbStatusResponse(String serverName, String dbName)
        {
            UseageWcf.UpdateAi();

            AzureDbStatusResponse ret = new AzureDbStatusResponse();
            ret.ServerName = serverName;
            ret.DbName = dbName;
            ret.UserName = this.ServiceLogonAccount;
            ret.BasicRequests = new List<BasicRequest>();
            ret.BasicFileIo = new List<BasicFile>();
            ret.NewDeadlocks = new List<Deadlock>();
            ret.Processes = new List<ServerProcess>();
            ret.Requests = new List<Request>();
            ret.SessionRequests = new List<SessionRequest>();

            AzureDb azureDb = null;
            ret.ServerFound = false;
            ret.IsConnected = false;

            ret.elbeRiaMemoryMb = Helper.GetCurrentMb();

            try
            {
                AzureDbVM azureDbVm = GetAzureDbVm(serverName, dbName);
                if (azureDbVm == null) return ret;

                ret.IsLicensed = azureDbVm.IsLicensed;
                azureDb = azureDbVm.AzureDb;
                if (azureDb != null)
                {
                    // The refresh interval comes from the parent server's model, not from the
                    // database. Databases share their server's interval.
                    ret.RefreshInterval = azureDbVm.ParentAzureServerVM.AzureServer.RefreshIntervalSecs;

                    ret.ServiceObjective = azureDb.ServiceObjective;

                    ret.HasViewDatabaseState = azureDb.HasViewDatabaseState;
                    ret.HasViewDefinition = azureDb.HasViewDefinition;
                    ret.HasAlterEventSession = azureDb.HasAlterEventSession;
                    ret.HasKillDatabaseConnection = azureDb.HasKillDatabaseConnection;
                    ret.HasViewServerPerformanceState = azureDb.ParentAzureServer.HasViewServerPerformanceState;

                    ret.SqlConnectionErrorMessage = azureDb.SqlConnectionErrorMessage;
                    ret.ServerFound = true;
                    ret.ServiceTier = azureDb.ServiceTier;
                    ret.DtuLimit = azureDb.DtuLimit;
                    ret.CoreCount = azureDb.CoreCount;
                    ret.ElasticPoolName = azureDb.ElasticPoolName;
                    ret.AzureAllocatedStorageMb = azureDb.AzureAllocatedStorageMb;
                    ret.AzureStorageMb = azureDb.AzureStorageMb;
                    ret.PropStateDesc = azureDb.PropStateDesc;

                    ret.LogFilesUsedSizeKb = azureDb.LogFilesUsedSizeKb;
                    ret.Collation = azureDb.Collation;
                    ret.CompatibilityLevel = azureDb.CompatibilityLevel;
                    ret.SnapshotIsolation = azureDb.SnapshotIsolation;
                    ret.AutoCreateStats = azureDb.AutoCreateStats;
                    ret.AutoUpdateStats = azureDb.AutoUpdateStats;
                    ret.AutoUpdateStatsAsync = azureDb.AutoUpdateStatsAsync;
                    ret.AnsiNullDefault = azureDb.AnsiNullDefault;
                    ret.LogReuseWait = azureDb.LogReuseWait;
                    ret.AnsiNulls = azureDb.AnsiNulls;
                    ret.AnsiPadding = azureDb.AnsiPadding;
                    ret.AnsiWarnings = azureDb.AnsiWarnings;
                    ret.ArithAbort = azureDb.ArithAbort;
                    ret.ConcatNullYieldsNull = azureDb.ConcatNullYieldsNull;
                    ret.NumericRoundAbort = azureDb.NumericRoundAbort;
                    ret.QuotedIdentifier = azureDb.QuotedIdentifier;
                    ret.FulltextEnabled = azureDb.FulltextEnabled;
                    ret.Published = azureDb.Published;
                    ret.Subscribed = azureDb.Subscribed;
                    ret.MergePublished = azureDb.MergePublished;
                    ret.Distributor = azureDb.Distributor;
                    ret.SyncWithBackup = azureDb.SyncWithBackup;
                    ret.BrokerEnabled = azureDb.BrokerEnabled;
                    ret.ReadOnly = azureDb.ReadOnly;

                    ret.AccessLevel = azureDb.AccessLevel;
                    ret.DisplayName = azureDb.DisplayName;
                    string sqlServerInfo = azureDb.DisplayName;
                    ret.IsConnected = azureDb.IsConnected;
                    ret.ExecuteEveryMinuteQueries = azureDb.ExecuteEveryMinuteQueries;

                    ret.PointInTimeCountersDictionary = azureDb.PointInTimeCountersDictionary;
                    ret.Waits = azureDb.ListTotalWaits;
                    ret.CurrentWaits = azureDb.ListCurrentWaits;
                    // Full session details are sent only when per-minute queries or full query
                    // text are enabled. Otherwise each session is reduced to a BasicRequest with
                    // short field names (SId, BlId, Db, RId, St, Pr), which keeps the payload
                    // small.
                    if (azureDb.ExecuteEveryMinuteQueries || azureDb.IncludeQueryFullQueryText)
                    {
                        // This replaces the empty list created at the top, so SessionRequests is
                        // never null in the response.
                        ret.SessionRequests = new List<SessionRequest>();
                        foreach (SessionRequest sr in azureDb.SessionRequests)
                        {
                            ret.SessionRequests.Add(sr);
                        }
                    }
                    else
                    {
                        // This list also starts over. If the Vm lookup fails early, both request
                        // lists stay as the empty lists set up at the top of the method.
                        ret.BasicRequests = new List<BasicRequest>();
                        foreach (SessionRequest sr in azureDb.SessionRequests)
                        {
                            BasicRequest basicRequest = new BasicRequest();
                            basicRequest.SId = sr.SessionId;
                            basicRequest.BlId = sr.BlockingSpid;
                            basicRequest.Db = sr.DbName;
                            basicRequest.RId = sr.RequestId;
                            basicRequest.St = sr.Status;
                            basicRequest.Pr = sr.Program;
                            ret.BasicRequests.Add(basicRequest);
                        }
                    }

                    List<DbProperties> dbPropertiesList = new List<DbProperties>();
                    // Every column value is turned into text with ToString, so a DBNull value
                    // arrives as an empty string and not as null. A column missing from the table
                    // throws and falls to the top-level handler, which leaves the rest of the
                    // response unset.
                    foreach (DataRow dtr in azureDb.DbProperties.Rows)
                    {
                        DbProperties dbProperties = new DbProperties();


                        dbProperties.name = dtr["name"].ToString();
                        dbProperties.state_desc = dtr["state_desc"].ToString();

                        dbProperties.user_access_desc = dtr["user_access_desc"].ToString();
                        dbProperties.collation_name = dtr["collation_name"].ToString();
                        dbProperties.compatibility_level = dtr["compatibility_level"].ToString();
                        dbProperties.is_in_standby = dtr["is_in_standby"].ToString();

                        dbProperties.is_read_only = dtr["is_read_only"].ToString();
                        dbProperties.log_reuse_wait_desc = dtr["log_reuse_wait_desc"].ToString();
                        dbProperties.snapshot_isolation_state_desc = dtr["snapshot_isolation_state_desc"].ToString();
                        dbProperties.is_auto_create_stats_on = dtr["is_auto_create_stats_on"].ToString();
                        dbProperties.is_auto_update_stats_on = dtr["is_auto_update_stats_on"].ToString();
                        dbProperties.is_auto_update_stats_async_on = dtr["is_auto_update_stats_async_on"].ToString();
                        dbProperties.is_ansi_null_default_on = dtr["is_ansi_null_default_on"].ToString();
                        dbProperties.is_ansi_nulls_on = dtr["is_ansi_nulls_on"].ToString();
                        dbProperties.is_ansi_padding_on = dtr["is_ansi_padding_on"].ToString();
                        dbProperties.is_ansi_warnings_on = dtr["is_ansi_warnings_on"].ToString();

                        dbProperties.is_arithabort_on = dtr["is_arithabort_on"].ToString();
                        dbProperties.is_concat_null_yields_null_on = dtr["is_concat_null_yields_null_on"].ToString();
                        dbProperties.is_numeric_roundabort_on = dtr["is_numeric_roundabort_on"].ToString();
                        dbProperties.is_quoted_identifier_on = dtr["is_quoted_identifier_on"].ToString();
                        dbProperties.is_fulltext_enabled = dtr["is_fulltext_enabled"].ToString();
                        dbProperties.is_published = dtr["is_published"].ToString();
                        dbProperties.is_subscribed = dtr["is_subscribed"].ToString();
                        dbProperties.is_merge_published = dtr["is_merge_published"].ToString();
                        dbProperties.is_distributor = dtr["is_distributor"].ToString();
                        dbProperties.is_sync_with_backup = dtr["is_sync_with_backup"].ToString();
                        dbProperties.is_broker_enabled = dtr["is_broker_enabled"].ToString();

                        dbPropertiesList.Add(dbProperties);
                    }

                    ret.DbProperties = dbPropertiesList;

                    try
                    {
                        List<DbStorage> dbStorages = new List<DbStorage>();
                        // The storage table is locked while its rows are copied, so it cannot be
                        // changed halfway through enumeration. If anything fails, only the storage
                        // part is lost and logged; the rest of the response still goes out.
                        lock (azureDb.DbStorage)
                        {
                            foreach (DataRow dtr in azureDb.DbStorage.Rows)
                            {
                                DbStorage dbStorage = new DbStorage();

                                dbStorage.dbname = dtr["dbname"].ToString();
                                dbStorage.size = dtr["size"].ToString();
                                dbStorage.unallocated_mb = dtr["unallocated_mb"].ToString();
                                dbStorage.reserved_mb = dtr["reserved_mb"].ToString();
                                dbStorage.data_mb = dtr["data_mb"].ToString();
                                dbStorage.index_mb = dtr["index_mb"].ToString();
                                dbStorage.unused_mb = dtr["unused_mb"].ToString();
                                dbStorages.Add(dbStorage);
                            }
                        }

                        ret.DbStorage = dbStorages;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }

                    List<Alert> currentAlerts = new List<Alert>();
                    // The Vm was already null-checked above, so this block always runs once the
                    // database is found.
                    if (azureDbVm != null)
                    {
                        // The alerts child is found by its type name as a string. Renaming
                        // AzureDbAlertsVM without changing this literal leaves CurrentAlerts empty
                        // with no error.
                        AzureDbAlertsVM alertsVm = (AzureDbAlertsVM)TVIHelper.GetTVIChildVm(azureDbVm, "AzureDbAlertsVM");
                        if (alertsVm != null)
                        {
                            // The null-conditional chain treats a missing Alerts object and a
                            // missing alert list the same way: both give an empty CurrentAlerts.
                            var currentDisplayedAlerts = alertsVm?.Alerts?.CurrentDisplayedAlerts;
                            if (currentDisplayedAlerts != null)
                                foreach (Alert alert in currentDisplayedAlerts)
                                    currentAlerts.Add(alert);
                        }

                        // CurrentAlerts is assigned only when the database model exists. Otherwise
                        // it keeps whatever the response type sets by default.
                        ret.CurrentAlerts = currentAlerts;
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex, "Request Status top level error");
            }

            return ret;
        }

        /// <summary>
        /// Builds the status of a PostgreSQL server from an already resolved Vm. ServerFound is set
        /// to true without any check, so callers must pass a Vm that is not null. A null Vm or
        /// model is caught and logged, and the response still comes back marked as found.
        /// </summary>
        private PgServerStatusResponse GeneratePgServerStatusResponse(PgServerVm pgServerVm)
        {
            UseageWcf.UpdateAi();


            PgServerStatusResponse ret = new PgServerStatusResponse();
            try
            {
                ret.ServerFound = true;
                ret.ServerGroupName = pgServerVm.ServerGroupName;
                ret.IsLicensed = pgServerVm.IsLicensed;
                PgServer pgServer = pgServerVm.ServerModel;
                ret.Name = pgServer.Name;
                ret.UserName = this.ServiceLogonAccount;
                ret.DisplayName = pgServer.DisplayName;
                ret.IsConnected = pgServer.IsConnected;
                ret.RefreshInterval = pgServer.RefreshIntervalSecs;
                ret.ErrorMessage = pgServerVm.ErrorMessage;
                ret.SqlConnectionErrorMessage = pgServer.SqlConnectionErrorMessage;

                PgServerPropertiesDto pgServerProperties = new PgServerPropertiesDto();
                ret.Properties = pgServerProperties;
                pgServerProperties.AutoVacuum = pgServer.Properties.AutoVacuum;
                pgServerProperties.ServerVersion = pgServer.Properties.ServerVersion;
                pgServerProperties.ServerEncoding = pgServer.Properties.ServerEncoding;
                pgServerProperties.Port = pgServer.Properties.Port;
                pgServerProperties.MaintenanceDb = pgServer.Properties.MaintenanceDb;
                pgServerProperties.ClientEncoding = pgServer.Properties.ClientEncoding;
                pgServerProperties.LogTimezone = pgServer.Properties.LogTimezone;
                pgServerProperties.TransactionIsolation = pgServer.Properties.TransactionIsolation;
                pgServerProperties.StatementTimeout = pgServer.Properties.StatementTimeout;
                pgServerProperties.DeadlockTimeout = pgServer.Properties.DeadlockTimeout;
                pgServerProperties.LockTimeout = pgServer.Properties.LockTimeout;
                pgServerProperties.MaxConnections = pgServer.Properties.MaxConnections;
                pgServerProperties.Ssl = pgServer.Properties.Ssl;
                pgServerProperties.ClusterName = pgServer.Properties.ClusterName;
                pgServerProperties.SharedBuffers = pgServer.Properties.SharedBuffers;
                pgServerProperties.TempBuffers = pgServer.Properties.TempBuffers;
                pgServerProperties.SharedPreloadLibraries = pgServer.Properties.SharedPreloadLibraries;

                ret.PgStatDatabaseList = pgServer.PgStatDatabaseList;
                // The activity list and the whole Sessions object are both sent.
                // PgStatActivityList comes from Sessions, so the two refer to the same collected
                // data.
                ret.PgStatActivityList = pgServer.Sessions.PgStatActivityList;
                ret.PgStatIoList = pgServer.PgStatIoList;
                ret.Sessions = pgServer.Sessions;
                ret.HasPgStatStatements = pgServer.HasPgStatStatements;
                ret.HasPgShowPlans = pgServer.HasPgShowPlans;
                ret.PgExtensions = pgServer.PgExtensions;


                // Alerts are looked up by instance name and type, so a PostgreSQL server and a
                // MySQL server with the same name get separate alerters.
                priteZaCommon.Vm.AlerterVM alerterVm = GetAlerterVmFromInstance(pgServerVm.Name, InstanceType.Pg);
                if (alerterVm != null)
                {
                    // AddRange requires CurrentAlerts to be created by the response type. Alerts
                    // and the snooze end time are both sent only when an alerter exists.
                    ret.CurrentAlerts.AddRange(alerterVm.Alerts.CurrentDisplayedAlerts);
                    ret.AlertsSnoozeTime = alerterVm.SnoozeEndDt;
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex, "Request Status top level error");
                logger.Error(ex);
            }


            return ret;
        }

        /// <summary>
        /// Builds the status of a MySQL server from an already resolved Vm. Like the PostgreSQL
        /// version, it assumes the Vm is not null and reports ServerFound as true.
        /// </summary>
        private MySqlServerStatusResponse GenerateMySqlServerStatusResponse(MySqlServerVm mySqlServerVm)
        {
            UseageWcf.UpdateAi();

            MySqlServerStatusResponse ret = new MySqlServerStatusResponse();
            try
            {
                ret.ServerFound = true;
                ret.ServerGroupName = mySqlServerVm.ServerGroupName;
                ret.IsLicensed = mySqlServerVm.IsLicensed;

                MySqlServer mySqlServer = mySqlServerVm.ServerModel;

                ret.Name = mySqlServer.Name;
                ret.UserName = this.ServiceLogonAccount;
                ret.DisplayName = mySqlServer.DisplayName;
                ret.IsConnected = mySqlServer.IsConnected;
                ret.RefreshInterval = mySqlServer.RefreshIntervalSecs;
                ret.ErrorMessage = mySqlServerVm.ErrorMessage;
                ret.SqlConnectionErrorMessage = mySqlServer.SqlConnectionErrorMessage;


                ret.Properties = mySqlServer.Properties;
                ret.PermissionsDic = mySqlServer.PermissionsDic;
                ret.Sessions = mySqlServer.Sessions;
                ret.Metrics = mySqlServer.Metrics;
                ret.HostOsMetrics = mySqlServer.HostOsMetrics;
                ret.MySqlSysDatabaseList = mySqlServer.MySqlSysDatabaseList;
                ret.InnoDbMetricList = mySqlServer.InnoDbMetricList;
                ret.StatusVariableList = mySqlServer.StatusVariableList;


                priteZaCommon.Vm.AlerterVM alerterVm = GetAlerterVmFromInstance(mySqlServerVm.Name, InstanceType.MySql);
                if (alerterVm != null)
                {
                    ret.CurrentAlerts.AddRange(alerterVm.Alerts.CurrentDisplayedAlerts);
                    ret.AlertsSnoozeTime = alerterVm.SnoozeEndDt;
                }

                // The hourly baselines are copied into a new dictionary, so the response does not
                // share the Vm's dictionary instance. The values themselves are not copied.
                ret.CounterHourlyBaselines = mySqlServerVm.RACountersDic.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value);
            }
            catch (Exception ex)
            {
                ProcessException(ex, "Request Status top level error");
                logger.Error(ex);
            }


            return ret;
        }

        /// <summary>
        /// Copies a SQL Server's per-database permission rows into DTOs that can be sent to
        /// clients.
        /// </summary>
        private List<DbPerm> GetDbPermList(SqlServer sqlServer)
        {
            List<DbPerm> ret = new List<DbPerm>();

            // DbPerms is read under its own lock object rather than by locking the table itself.
            // Code that replaces or fills DbPerms has to take the same DbPermsLock for this copy
            // to be consistent.
            lock (sqlServer.DbPermsLock)
            {
                // A null table means no permission check has completed yet. In that case the list
                // is returned empty, not null.
                if (sqlServer.DbPerms != null)
                {
                    foreach (System.Data.DataRow viewDr in sqlServer.DbPerms.Rows)
                    {
                        DbPerm dbPerm = new DbPerm();

                        dbPerm.db = viewDr["db"].ToString();
                        dbPerm.perm = viewDr["perm"].ToString();
                        ret.Add(dbPerm);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns per-drive logical disk counters, or an empty list when they are disabled,
        /// missing or fail to read.
        /// </summary>
        private List<DriveCounters> GetLogicalDriveCounters(SqlServer sqlServer)
        {
            try
            {
                List<DriveCounters> ret = new List<DriveCounters>();

                // Each guard level returns an empty list rather than null when drive counters are
                // switched off or not yet collected, so callers can always enumerate the result.
                if (sqlServer.IncludeDriveCounters)
                    if (sqlServer.PerfmonCounters != null)
                        if (sqlServer.PerfmonCounters.LogicalDrives != null)
                        {
                            // The logical drive collection is locked for the whole copy, so that
                            // refreshing it at the same time cannot change it while it is being
                            // enumerated. The physical drive loop below takes no such lock.
                            lock (sqlServer.PerfmonCounters.LogicalDrives)
                            {
                                // The "_Total" instance is an aggregate across all logical drives.
                                // It is left out so that clients see only real drives and don't
                                // count the same activity twice.
                                foreach (LogicalDriveCounterInfo logicalDriveCounterInfo in sqlServer.PerfmonCounters
                                             .LogicalDrives.Where(x => x.Name != "_Total"))
                                {
                                    DriveCounters driveCounters = new DriveCounters(logicalDriveCounterInfo.Name);
                                    driveCounters.AvgDiskBytesRead = logicalDriveCounterInfo.AvgDiskBytesRead;
                                    driveCounters.AvgDiskBytesWrite = logicalDriveCounterInfo.AvgDiskBytesWrite;
                                    driveCounters.AvgDiskQueueLength = logicalDriveCounterInfo.AvgDiskQueueLength;
                                    driveCounters.AvgDiskSecRead = logicalDriveCounterInfo.AvgDiskSecRead;
                                    driveCounters.AvgDiskSecWrite = logicalDriveCounterInfo.AvgDiskSecWrite;
                                    driveCounters.CurrentDiskQueueLength = logicalDriveCounterInfo.CurrentDiskQueueLength;
                                    driveCounters.DiskBytesReadSec = logicalDriveCounterInfo.DiskBytesReadSec;
                                    driveCounters.DiskBytesWriteSec = logicalDriveCounterInfo.DiskBytesWriteSec;
                                    driveCounters.DiskReadsSec = logicalDriveCounterInfo.DiskReadsSec;
                                    driveCounters.DiskTransfersSec = logicalDriveCounterInfo.DiskTransfersSec;
                                    driveCounters.DiskWritesSec = logicalDriveCounterInfo.DiskWritesSec;
                                    driveCounters.PcDiskReadTime = logicalDriveCounterInfo.PcDiskReadTime;
                                    driveCounters.PcDiskTime = logicalDriveCounterInfo.PcDiskTime;
                                    driveCounters.PcDiskWriteTime = logicalDriveCounterInfo.PcDiskWriteTime;
                                    driveCounters.PcFreeSpace = logicalDriveCounterInfo.PcFreeSpace;
                                    driveCounters.FreeMegabytes = logicalDriveCounterInfo.FreeMegabytes;
                                    driveCounters.PcIdleTime = logicalDriveCounterInfo.PcIdleTime;
                                    ret.Add(driveCounters);
                                }
                            }
                        }

                return ret;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting logical drive counters");
                return new List<DriveCounters>();
            }
        }

        /// <summary>
        /// Returns physical disk counters for each drive. Unlike the logical version, free space
        /// and idle time are not copied here.
        /// </summary>
        private List<DriveCounters> GetPhysicalDriveCounters(SqlServer sqlServer)
        {
            try
            {
                List<DriveCounters> ret = new List<DriveCounters>();

                if (sqlServer.IncludeDriveCounters)
                    if (sqlServer.PerfmonCounters != null)
                        if (sqlServer.PerfmonCounters.PhysicalDrives != null)
                        {
                            string physicalDriveList = "";
                            foreach (PhysicalDriveCounterInfo physicalDriveCounterInfo in sqlServer.PerfmonCounters
                                         .PhysicalDrives)
                            {
                                try
                                {
                                    physicalDriveList += physicalDriveCounterInfo.Name.ToUpper() + ",";
                                    // The name is upper-cased before any length check, so a null
                                    // drive name throws here and is caught by the per-drive
                                    // handler below; that skips only this drive and keeps the rest
                                    // of the list.
                                    string physicalDriveNum = physicalDriveCounterInfo.Name.ToUpper();
                                    // Only four-character names are trimmed, keeping the last two
                                    // characters: a name such as "AB12" becomes "12". Names of any
                                    // other length are left whole.
                                    if (physicalDriveNum.Length == 4)
                                        physicalDriveNum = physicalDriveNum.Substring(2, 2);

                                    DriveCounters driveCounters = new DriveCounters(physicalDriveCounterInfo.Name);
                                    driveCounters.AvgDiskBytesRead = physicalDriveCounterInfo.AvgDiskBytesRead;
                                    driveCounters.AvgDiskBytesWrite = physicalDriveCounterInfo.AvgDiskBytesWrite;
                                    driveCounters.AvgDiskQueueLength = physicalDriveCounterInfo.AvgDiskQueueLength;
                                    driveCounters.AvgDiskSecRead = physicalDriveCounterInfo.AvgDiskSecRead;
                                    driveCounters.AvgDiskSecWrite = physicalDriveCounterInfo.AvgDiskSecWrite;
                                    driveCounters.CurrentDiskQueueLength = physicalDriveCounterInfo.CurrentDiskQueueLength;
                                    driveCounters.DiskBytesReadSec = physicalDriveCounterInfo.DiskBytesReadSec;
                                    driveCounters.DiskBytesWriteSec = physicalDriveCounterInfo.DiskBytesWriteSec;
                                    driveCounters.DiskReadsSec = physicalDriveCounterInfo.DiskReadsSec;
                                    driveCounters.DiskTransfersSec = physicalDriveCounterInfo.DiskTransfersSec;
                                    driveCounters.DiskWritesSec = physicalDriveCounterInfo.DiskWritesSec;
                                    driveCounters.PcDiskReadTime = physicalDriveCounterInfo.PcDiskReadTime;
                                    driveCounters.PcDiskTime = physicalDriveCounterInfo.PcDiskTime;
                                    driveCounters.PcDiskWriteTime = physicalDriveCounterInfo.PcDiskWriteTime;

                                    ret.Add(driveCounters);
                                }
                                catch (Exception ex)
                                {
                                    ProcessException(ex,
                                        "Error substringing physical drive (" + physicalDriveCounterInfo.Name + ")");
                                    // One bad drive entry is logged and skipped rather than
                                    // failing the whole list, so the caller still receives
                                    // counters for every drive that could be read.
                                    continue;
                                }
                            }
                        }

                return ret;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting physical drive counters");
                return new List<DriveCounters>();
            }
        }


        /// <summary>
        /// Runs the permission and property checks again on demand and returns the results by name.
        /// The checks run synchronously on the calling request.
        /// </summary>
        [OperationBehavior]
        public Dictionary<String, bool> RefreshProperties(string serverName)
        {
            this.UseageWcf.AddFeatureUse("RefreshProperties", null, null);
            Console.WriteLine("Requesting RefreshProperties");
            Dictionary<String, bool> dic = new Dictionary<string, bool>();
            try
            {
                SqlServerVM sqlServerVm = GetSqlServerVm(serverName);
                SqlServer sqlServer = sqlServerVm.ServerModel;
                // GetProps has to run before the dictionary is read, because the flags below come
                // from that call.
                sqlServer.GetProps();

                dic.Add("HasViewServerState", sqlServer.HasViewServerState);
                dic.Add("PerfmonServerCountersConnected", sqlServer.PerfmonServerCountersConnected);
                dic.Add("HasReadErrorLog", sqlServer.HasReadErrorLog);
                dic.Add("HasViewAnyDatabase", sqlServer.HasViewAnyDatabase);
                dic.Add("HasViewAnyDefinition", sqlServer.HasViewAnyDefinition);
                dic.Add("HasAlterAnyEventSession", sqlServer.HasAlterAnyEventSession);
                dic.Add("HasAlterTrace", sqlServer.HasAlterTrace);
                dic.Add("HasTraceFlag1222", sqlServer.HasTraceFlag1222);
                dic.Add("HasSysJobs", sqlServer.HasSysJobs);
                dic.Add("DefaultTraceRunning", sqlServer.DefaultTraceRunning);
                // The trace flag text is put into the key itself, with a fixed value of true, so
                // clients must read it by key prefix and not by an exact key name.
                dic.Add("TraceFlagInfo:" + sqlServer.TraceFlagInfo, true);
                dic.Add("HasSsrs", sqlServer.HasSsrs);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            Console.WriteLine("Rerturning RefreshProperties");
            return dic;
        }
    }
}
