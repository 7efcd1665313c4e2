/*
 * Builds a point-in-time status snapshot of one monitored SQL Server by copying state from its
 * view model and server model into a SqlServerStatusResponse. The server is looked up by name; if
 * there is no view model, the response goes back with ServerFound and IsConnected false. Otherwise
 * flags are copied directly, and each shared collection or DataTable is copied into new DTO lists
 * while a lock is held on that collection. Several sections have their own try/catch so one bad
 * section does not stop the rest. The outer catch logs the error and still returns whatever was
 * filled in before the failure.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using System.ServiceModel;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using Newtonsoft.Json;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {

        /// <summary>
        /// Builds the status response for the server named serverName and always returns a response
        /// object, even when the server is unknown or an exception occurs. Callers tell these cases
        /// apart with ServerFound, IsConnected and the error fields, not with null.
        /// </summary>
        SqlServerStatusResponse GenerateSqlServerStatusResponse(string serverName)
        {
            // Called before any lookup, so it runs on every status request, including requests for
            // unknown servers.
            UseageWcf.UpdateAi();

            // The three lists start empty rather than null, so a client reading an early-returned
            // or failed response gets empty collections. The initial UserName is the service's own
            // logon account, and it is replaced only when a server model is found.
            var response = new SqlServerStatusResponse
            {
                Name = serverName,
                UserName = ServiceLogonAccount,
                BasicRequests = new List<BasicRequest>(),
                Requests = new List<Request>(),
                BasicFileIo = new List<BasicFile>()
            };

            // These false defaults are what the client sees if the method returns at the null view
            // model check or throws before the model's own values are copied in.
            SqlServer sqlServer = null;
            response.ServerFound = false;
            response.IsConnected = false;
            // Set before the lookup, so even a not-found response carries this memory figure.
            response.elbeRiaMemoryMb = Helper.GetCurrentMb();

            try
            {
                var sqlServerVm = GetSqlServerVm(serverName);
                // Unknown server name: only Name, UserName and the memory figure are set on the
                // returned response.
                if (sqlServerVm == null) return response;

                sqlServer = sqlServerVm.ServerModel;
                response.IsLicensed = sqlServerVm.IsLicensed;
                response.IsUserInterestedInServer = sqlServerVm.IsUserInterestedInServer();
                // A view model can exist without a server model. In that case RefreshCounter is 0
                // and the large block below is skipped. The snooze time at the end is still
                // reported.
                response.RefreshCounter = sqlServer?.RefreshCounter ?? 0;
                if (sqlServer != null)
                {
                    response.ServerFound = true;
                    // Overwrites the service logon account set at construction with the account
                    // stored on the server model.
                    response.UserName = sqlServer.UserName;
                    response.LoginType = sqlServer.LoginType;
                    response.ErrorMessage = sqlServerVm.ErrorMessage;
                    response.SqlConnectionErrorMessage = sqlServer.SqlConnectionErrorMessage;
                    response.AccessLevel = sqlServer.AccessLevel;
                    response.MyServerPerms = sqlServer.MyServerPerms;
                    response.DisplayName = sqlServer.DisplayName;
                    if (sqlServer.DisplayName == null)
                        logger.Info("wcf null displayname while creating sqlresponse - likely disconnected");
                    response.ServerGroupName = sqlServerVm.ServerGroupName;
                    response.IsConnected = sqlServer.IsConnected;
                    response.ExecuteEveryMinuteQueries = sqlServer.ExecuteEveryMinuteQueries;
                    response.HasViewServerState = sqlServer.HasViewServerState;
                    response.HasSysJobs = sqlServer.HasSysJobs;
                    response.HasSsrs = sqlServer.HasSsrs;
                    response.HasReadErrorLog = sqlServer.HasReadErrorLog;
                    response.HasViewAnyDatabase = sqlServer.HasViewAnyDatabase;
                    response.HasAlterAnyEventSession = sqlServer.HasAlterAnyEventSession;
                    response.HasViewAnyDefinition = sqlServer.HasViewAnyDefinition;
                    response.HasAlterTrace = sqlServer.HasAlterTrace;
                    response.HasAlterAnyConnection = sqlServer.HasAlterAnyConnection;
                    response.HasTraceFlag1222 = sqlServer.HasTraceFlag1222;
                    response.DefaultTraceRunning = sqlServer.DefaultTraceRunning;
                    response.DbReplicaPerfDictionary = sqlServer.DbReplicaPerfDictionary;
                    response.RefreshInterval = sqlServerVm.RefreshIntervalSecs;
                    // Both perfmon flags are reset to false and raised only when a counter object
                    // exists and reports that side as connected. A null PerfmonCounters therefore
                    // reads as disconnected on both.
                    response.PerfmonSqlCountersConnected = false;
                    response.PerfmonServerCountersConnected = false;
                    if (sqlServer.PerfmonCounters != null)
                    {
                        if (sqlServer.PerfmonCounters.SqlCountersConnected)
                            response.PerfmonSqlCountersConnected = true;
                        if (sqlServer.PerfmonCounters.ServerCountersConnected)
                            response.PerfmonServerCountersConnected = true;
                    }

                    // ToDictionary builds a new dictionary, so later changes to the model's
                    // properties dictionary do not show through the response. The point-in-time
                    // counters below are copied the same way.
                    response.ServerProperties = sqlServer.SqlServerPropertiesDictionary.ToDictionary(entry => entry.Key,
                        entry => entry.Value);

                    response.PointInTimeCountersDictionary =
                        sqlServer.PointInTimeCountersDictionary.ToDictionary(entry => entry.Key,
                            entry => entry.Value);

                    // Waits is a DataTable read by column position. Column 0 is the wait type,
                    // column 1 is a percentage parsed from its string form, and columns 2 to 5 are
                    // unboxed straight to long. Those casts succeed only when the stored values
                    // are Int64; any other type throws. The catch then keeps the rows converted
                    // before the failure. For example, if row 3 has an Int32 in column 2, rows 1
                    // and 2 stay in the list.
                    var waits = new List<WaitTotal>();
                    if (sqlServer.IncludeQueryWaits)
                    {
                        try
                        {
                            lock (sqlServer.Waits)
                            {
                                foreach (DataRow row in sqlServer.Waits.Rows)
                                {
                                    var waitTotal = new WaitTotal
                                    {
                                        WaitType = (string)row[0],
                                        PcOfAllWaitTypes = float.Parse(row[1].ToString()),
                                        WaitTime = (long)row[2],
                                        SignalWaitTime = (long)row[3],
                                        MaxWaitTime = (long)row[4],
                                        WaitingTasksCount = (long)row[5]
                                    };
                                    waits.Add(waitTotal);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ProcessException(e, "sqlServer.Waits.Rows");
                        }
                    }
                    // Assigned even when IncludeQueryWaits is off, so Waits is never null here,
                    // only possibly empty.
                    response.Waits = waits;

                    // The current waits go through the same IncludeQueryWaits gate, but only the
                    // wait type and wait time are carried over, as Details and TotalWaits.
                    var currentWaits = new List<Wait>();
                    if (sqlServer.IncludeQueryWaits)
                    {
                        try
                        {
                            lock (sqlServer.ListCurrentWaits)
                            {
                                foreach (var wait in sqlServer.ListCurrentWaits)
                                {
                                    var request = new Wait();
                                    request.Details = wait.WaitType;
                                    request.TotalWaits = wait.WaitTime;
                                    currentWaits.Add(request);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ProcessException(e, "sqlServer.ListCurrentWaits");
                        }
                    }

                    // Sorted ascending, so the longest wait comes last. Wait times 30, 5 and 12
                    // are returned as 5, 12, 30.
                    response.CurrentWaits = currentWaits.OrderBy(x => x.TotalWaits).ToList();

                    var sqlServerCounters = new List<PCntr>();
                    // ToList takes a copy under the lock. The database counters appended next
                    // therefore go into this local list and never into the model's
                    // ServerPerfCountersList.
                    lock (sqlServer.ServerPerfCountersList)
                    {
                        sqlServerCounters = sqlServer.ServerPerfCountersList.ToList();
                    }

                    // Database-level counters come from one of two places. When perfmon SQL
                    // counters are connected, they are built from the perfmon arrays. Otherwise
                    // the model's DatabasePerfCountersList is used. The two sources are never
                    // combined. ServerModel here is the same object as sqlServer.
                    if (sqlServerVm.ServerModel.PerfmonSqlCountersConnected)
                    {
                        var perfmonCounters = sqlServerVm.ServerModel.PerfmonCounters;
                        if (perfmonCounters.DatabaseDataCollectionArray != null)
                        {
                            for (var i = 0; i < perfmonCounters.DatabaseDataCollectionArray.Length; i++)
                            {
                                var instanceDataCollection = perfmonCounters.DatabaseDataCollectionArray[i];
                                // Null entries in the database array are skipped, so one missing
                                // counter collection does not stop the others.
                                if (instanceDataCollection != null)
                                {
                                    foreach (InstanceData instance in instanceDataCollection.Values)
                                    {
                                        var pcntr = new PCntr();
                                        // The object name is the perfmon instance name plus a
                                        // fixed suffix. An instance named INST1 gives
                                        // "INST1:Databases". Counter name, instance name and raw
                                        // value are all trimmed strings, and the numeric raw value
                                        // is turned into text.
                                        pcntr.Obj = sqlServerVm.ServerModel.PerfmonInstanceName + ":Databases";
                                        pcntr.Cntr = instanceDataCollection.CounterName.Trim();
                                        pcntr.Inst = instance.InstanceName.Trim();
                                        pcntr.Val = instance.RawValue.ToString().Trim();
                                        sqlServerCounters.Add(pcntr);
                                    }
                                }
                            }
                        }


                        if (perfmonCounters.AvailabilityReplicaDataCollectionArray != null)
                        {
                            for (var i = 0; i < perfmonCounters.AvailabilityReplicaDataCollectionArray.Length; i++)
                            {
                                var instanceDataCollection = perfmonCounters.AvailabilityReplicaDataCollectionArray[i];
                                // Unlike the database loop above, entries of this array are used
                                // without a null check.
                                foreach (InstanceData instance in instanceDataCollection.Values)
                                {
                                    // The _Total aggregate instance is dropped, so only
                                    // per-replica rows are sent under ":Availability Replica".
                                    if (instance.InstanceName == "_Total")
                                        continue;

                                    var pcntr = new PCntr();

                                    pcntr.Obj = sqlServerVm.ServerModel.PerfmonInstanceName + ":Availability Replica";
                                    pcntr.Cntr = instanceDataCollection.CounterName.Trim();
                                    pcntr.Inst = instance.InstanceName.Trim();
                                    pcntr.Val = instance.RawValue.ToString().Trim();
                                    sqlServerCounters.Add(pcntr);
                                }
                            }
                        }
                    }
                    else
                    {
                        lock (sqlServer.DatabasePerfCountersList)
                        {
                            foreach (var counter in sqlServer.DatabasePerfCountersList)
                            {
                                sqlServerCounters.Add(counter);
                            }
                        }
                    }

                    response.ServerPerfCounters = sqlServerCounters;


                    lock (sqlServer.SessionRequests)
                    {
                        // Full SessionRequest objects are sent only when every-minute queries run
                        // or someone is looking at session details. Otherwise each request is cut
                        // down to six short fields. In the full case BasicRequests stays the empty
                        // list from construction. In the basic case SessionRequests is not
                        // assigned by this method.
                        if (sqlServer.ExecuteEveryMinuteQueries || sqlServer.IsUserInterestedInSessionDetails())
                        {
                            response.SessionRequests = new List<SessionRequest>();
                            foreach (var request in sqlServer.SessionRequests)
                            {
                                response.SessionRequests.Add(request);
                            }
                        }
                        else
                        {
                            response.BasicRequests = new List<BasicRequest>();
                            foreach (var request in sqlServer.SessionRequests)
                            {
                                var br = new BasicRequest
                                {
                                    SId = request.SessionId,
                                    BlId = request.BlockingSpid,
                                    Db = request.DbName,
                                    RId = request.RequestId,
                                    St = request.Status,
                                    Pr = request.Program
                                };
                                response.BasicRequests.Add(br);
                            }
                        }

                    }

                    // Both CPU ring buffers are rebuilt as DateTime/double pairs. Each key goes
                    // through ToString and then DateTime.Parse, so the timestamp has to survive a
                    // round trip through the current culture's date format.
                    var rbCpuList = new List<KeyValuePair<DateTime, double>>();
                    var rbNonCpuList = new List<KeyValuePair<DateTime, double>>();
                    lock (sqlServer.ListRingBufferSqlCpu)
                    {
                        foreach (var item in sqlServer.ListRingBufferSqlCpu)
                        {
                            var newItem = new KeyValuePair<DateTime, double>(
                                DateTime.Parse(item.Key.ToString()), item.Value);

                            rbCpuList.Add(newItem);
                        }
                    }


                    lock (sqlServer.ListRingBufferOtherCpu)
                    {
                        foreach (var item in sqlServer.ListRingBufferOtherCpu)
                        {
                            var newItem = new KeyValuePair<DateTime, double>(
                                DateTime.Parse(item.Key.ToString()), item.Value);

                            rbNonCpuList.Add(newItem);
                        }
                    }

                    response.RingBufferCpu = rbCpuList;
                    response.RingBufferNonCpu = rbNonCpuList;

                    // The activity tables are read by column name. Convert.ToInt64 throws on a
                    // DBNull or non-numeric value, and nothing here catches it. Such a row ends
                    // the whole method in the outer catch, and later sections stay unset.
                    var dbIndexActivity = new List<priteZaCommon.DTO.Sql.DbIndexActivity>();
                    lock (sqlServer.DbIndexActivity)
                    {
                        foreach (DataRow row in sqlServer.DbIndexActivity.Rows)
                        {
                            var dbi = new priteZaCommon.DTO.Sql.DbIndexActivity();
                            dbi.dbname = row["dbname"].ToString();
                            dbi.user_scans = Convert.ToInt64(row["user_scans"]);
                            dbi.user_seeks = Convert.ToInt64(row["user_seeks"]);
                            dbi.user_updates = Convert.ToInt64(row["user_updates"]);
                            dbi.user_lookups = Convert.ToInt64(row["user_lookups"]);
                            dbIndexActivity.Add(dbi);
                        }
                    }

                    response.DbIndexActivity = dbIndexActivity;


                    var dbProcedureActivity = new List<priteZaCommon.DTO.Sql.DbProcedureActivity>();
                    lock (sqlServer.DbProcedureActivity)
                    {
                        foreach (DataRow row in sqlServer.DbProcedureActivity.Rows)
                        {
                            var dbp = new priteZaCommon.DTO.Sql.DbProcedureActivity();
                            dbp.dbname = row["dbname"].ToString();
                            dbp.execution_count = Convert.ToInt64(row["execution_count"]);
                            dbp.physical_reads = Convert.ToInt64(row["physical_reads"]);
                            dbp.logical_reads = Convert.ToInt64(row["logical_reads"]);
                            dbp.logical_writes = Convert.ToInt64(row["logical_writes"]);
                            dbProcedureActivity.Add(dbp);
                        }
                    }

                    response.DbProcedureActivity = dbProcedureActivity;

                    var dbTriggerActivity = new List<priteZaCommon.DTO.Sql.DbTriggerActivity>();
                    lock (sqlServer.DbTriggerActivity)
                    {
                        foreach (DataRow row in sqlServer.DbTriggerActivity.Rows)
                        {
                            var dbt = new priteZaCommon.DTO.Sql.DbTriggerActivity();
                            dbt.dbname = row["dbname"].ToString();
                            // object_id is kept as a string, while the execution and I/O totals
                            // are converted to long.
                            dbt.object_id = row["object_id"].ToString();
                            dbt.execution_count = Convert.ToInt64(row["execution_count"]);
                            dbt.total_physical_reads = Convert.ToInt64(row["total_physical_reads"]);
                            dbt.total_logical_reads = Convert.ToInt64(row["total_logical_reads"]);
                            dbt.total_logical_writes = Convert.ToInt64(row["total_logical_writes"]);
                            dbTriggerActivity.Add(dbt);
                        }
                    }

                    response.DbTriggerActivity = dbTriggerActivity;

                    // IncludeDriveCounters is forced on while the two drive counter getters run
                    // when every-minute queries are enabled, and then put back to its earlier
                    // value. The forcing is visible on the shared model only between these calls.
                    var savedIncludeDriveCounters = sqlServer.IncludeDriveCounters;

                    if (sqlServer.ExecuteEveryMinuteQueries)
                        sqlServer.IncludeDriveCounters = true;

                    response.LogicalDriveCounters = GetLogicalDriveCounters(sqlServer);
                    response.PhysicalDriveCounters = GetPhysicalDriveCounters(sqlServer);
                    sqlServer.IncludeDriveCounters = savedIncludeDriveCounters;

                    // Copied without a lock, unlike most collections in this method.
                    response.FileIo = sqlServer.Files.ToList();
                    response.Cores = new List<CpuCore>();

                    var schedulers = new List<Scheduler>();
                    lock (sqlServer.Schedulers)
                    {
                        foreach (DataRow row in sqlServer.Schedulers.Rows)
                        {
                            // Detached rows, which no longer belong to the table, are skipped.
                            // Every scheduler column is sent as a string, so a DBNull becomes an
                            // empty string rather than failing.
                            if (row.RowState == DataRowState.Detached)
                                continue;

                            var sched = new Scheduler();
                            sched.scheduler_id = row["scheduler_id"].ToString();
                            sched.cpu_id = row["cpu_id"].ToString();
                            sched.status = row["status"].ToString();
                            sched.is_online = row["is_online"].ToString();
                            sched.current_workers_count = row["current_workers_count"].ToString();
                            sched.active_workers_count = row["active_workers_count"].ToString();
                            sched.current_tasks_count = row["current_tasks_count"].ToString();
                            sched.work_queue_count = row["work_queue_count"].ToString();
                            sched.runnable_tasks_count = row["runnable_tasks_count"].ToString();
                            sched.pending_disk_io_count = row["pending_disk_io_count"].ToString();
                            schedulers.Add(sched);
                        }
                    }

                    response.Schedulers = schedulers;
                    response.Processes = new List<priteZaCommon.DTO.ServerProcess>();

                    // The CPU child view model is found by comparing the runtime type name to the
                    // exact string "SqlServerCpuVM". A subclass with another type name would not
                    // match.
                    SqlServerCpuVM s = null;
                    foreach (var vm in sqlServerVm.Children)
                    {
                        if (vm != null)
                        {
                            if (vm.GetType().Name.Equals("SqlServerCpuVM"))
                            {
                                s = (SqlServerCpuVM)vm;

                                // Each matching child overwrites FailedGetWmiData, so if several
                                // matched, the last one decides the flag, while their processes
                                // and cores would all be appended.
                                response.FailedGetWmiData = false;
                                if (s.Processes.FailedWmiConnection)
                                {
                                    response.FailedGetWmiData = true;
                                }

                                // Processes are added only while the child is reading CPU
                                // processes. Cores are added whether or not that is true.
                                if (s.Processes.IsReadingCpuProcesses)
                                    foreach (var process in s.Processes.ListServerProcesses)
                                    {
                                        var sProcess = new priteZaCommon.DTO.ServerProcess();
                                        sProcess.Description = process.Description;
                                        // The memory sizes are converted to long for the DTO.
                                        sProcess.PhysicalMemorySize = (long)process.PhysicalMemorySize;
                                        sProcess.ProcessId = process.ProcessId;
                                        sProcess.ProcessName = process.ProcessName;
                                        sProcess.VirtualMemorySize = (long)process.VirtualMemorySize;
                                        sProcess.CpuPc = process.CpuPc;
                                        response.Processes.Add(sProcess);
                                    }

                                foreach (var core in s.Processes.CpuCoresCollection)
                                {
                                    var newCore = new CpuCore();
                                    newCore.Id = core.Id;
                                    newCore.PcPrivilegedTime = core.PcPrivilegedTime;
                                    newCore.PcProcessorTime = core.PcProcessorTime;
                                    newCore.PcUserTime = core.PcUserTime;
                                    response.Cores.Add(newCore);
                                }
                            }
                        }
                    }

                    var dbProperties = new List<DbProperties>();
                    lock (sqlServer.DbProperties)
                    {
                        foreach (DataRow row in sqlServer.DbProperties.Rows)
                        {
                            // Detached rows are skipped as with schedulers. All database property
                            // columns, including the flag columns, are sent as their string form.
                            if (row.RowState == DataRowState.Detached)
                                continue;
                            var dbp = new DbProperties();

                            dbp.name = row["name"].ToString();
                            dbp.state_desc = row["state_desc"].ToString();
                            dbp.user_access_desc = row["user_access_desc"].ToString();
                            dbp.recovery_model_desc = row["recovery_model_desc"].ToString();
                            dbp.collation_name = row["collation_name"].ToString();
                            dbp.compatibility_level = row["compatibility_level"].ToString();
                            dbp.is_in_standby = row["is_in_standby"].ToString();
                            dbp.is_read_only = row["is_read_only"].ToString();
                            dbp.log_reuse_wait_desc = row["log_reuse_wait_desc"].ToString();
                            dbp.is_auto_shrink_on = row["is_auto_shrink_on"].ToString();
                            dbp.snapshot_isolation_state_desc = row["snapshot_isolation_state_desc"].ToString();
                            dbp.is_auto_create_stats_on = row["is_auto_create_stats_on"].ToString();
                            dbp.is_auto_update_stats_on = row["is_auto_update_stats_on"].ToString();
                            dbp.is_auto_update_stats_async_on = row["is_auto_update_stats_async_on"].ToString();
                            dbp.is_ansi_null_default_on = row["is_ansi_null_default_on"].ToString();
                            dbp.is_ansi_nulls_on = row["is_ansi_nulls_on"].ToString();
                            dbp.is_ansi_padding_on = row["is_ansi_padding_on"].ToString();
                            dbp.is_ansi_warnings_on = row["is_ansi_warnings_on"].ToString();
                            dbp.is_arithabort_on = row["is_arithabort_on"].ToString();
                            dbp.is_concat_null_yields_null_on = row["is_concat_null_yields_null_on"].ToString();
                            dbp.is_numeric_roundabort_on = row["is_numeric_roundabort_on"].ToString();
                            dbp.is_quoted_identifier_on = row["is_quoted_identifier_on"].ToString();
                            dbp.is_fulltext_enabled = row["is_fulltext_enabled"].ToString();
                            dbp.is_published = row["is_published"].ToString();
                            dbp.is_subscribed = row["is_subscribed"].ToString();
                            dbp.is_merge_published = row["is_merge_published"].ToString();
                            dbp.is_distributor = row["is_distributor"].ToString();
                            dbp.is_sync_with_backup = row["is_sync_with_backup"].ToString();
                            dbp.is_broker_enabled = row["is_broker_enabled"].ToString();

                            dbProperties.Add(dbp);
                        }
                    }

                    response.DbProperties = dbProperties;


                    // finish_date is sent as text, so its format is whatever ToString gives for
                    // the stored value.
                    var backups = new List<Backup>();
                    lock (sqlServer.Backups)
                    {
                        foreach (DataRow row in sqlServer.Backups.Rows)
                        {
                            var backup = new Backup();
                            backup.name = row["name"].ToString();
                            backup.finish_date = row["finish_date"].ToString();
                            backups.Add(backup);
                        }
                    }

                    response.Backups = backups;
                    response.DbPerms = GetDbPermList(sqlServer);


                    var serverPermsList = new List<string>();

                    // A null permissions table gives an empty ServerPerms list. Only the first
                    // column of each row is used.
                    if (sqlServer.MyServerPermsTable != null)
                        foreach (DataRow row in sqlServer.MyServerPermsTable.Rows)
                        {
                            serverPermsList.Add(row[0].ToString());
                        }

                    response.ServerPerms = serverPermsList;
                    // Storage has its own try/catch. A bad value logs an error and leaves
                    // DbStorage unassigned, and the rest of the response is still built.
                    try
                    {
                        var dbStorage = new List<DbStorage>();
                        lock (sqlServer.DbStorage)
                        {
                            foreach (DataRow row in sqlServer.DbStorage.Rows)
                            {
                                if (row.RowState == DataRowState.Detached)
                                    continue;
                                var storageRow = new DbStorage();
                                storageRow.dbname = row["dbname"].ToString();
                                storageRow.size = row["size"].ToString();
                                storageRow.unallocated_mb = row["unallocated_mb"].ToString();
                                storageRow.reserved_mb = row["reserved_mb"].ToString();
                                storageRow.data_mb = row["data_mb"].ToString();
                                storageRow.index_mb = row["index_mb"].ToString();
                                storageRow.unused_mb = row["unused_mb"].ToString();
                                dbStorage.Add(storageRow);
                            }
                        }

                        response.DbStorage = dbStorage;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }

                    var traces = new List<priteZaCommon.DTO.Sql.Trace>();
                    lock (sqlServer.Traces)
                    {
                        foreach (DataRow row in sqlServer.Traces.Rows)
                        {
                            var trace = new priteZaCommon.DTO.Sql.Trace();
                            trace.reader_spid = row["reader_spid"].ToString();
                            trace.login_name = row["login_name"].ToString();
                            // start_time is unboxed directly, so a DBNull or non-DateTime value
                            // throws into the outer catch.
                            trace.start_time = (DateTime)row["start_time"];
                            traces.Add(trace);
                        }
                    }

                    response.Traces = traces;

                    // Each trace flag row has its own try/catch, so a row that fails conversion is
                    // logged and skipped while the others are kept. Null columns are simply not
                    // set on the TraceFlag. flag, status and session are converted from their
                    // string form, and global is converted directly.
                    var traceFlags = new List<TraceFlag>();
                    foreach (DataRow row in sqlServer.TraceFlags.Rows)
                    {
                        try
                        {
                            var traceFlag = new TraceFlag();
                            if (DBNull.Value != row["flag"])
                                traceFlag.flag = Convert.ToInt64(row["flag"].ToString());
                            if (DBNull.Value != row["status"])
                                traceFlag.status = Convert.ToInt64(row["status"].ToString());
                            if (DBNull.Value != row["global"])
                                traceFlag.global = Convert.ToInt64(row["global"]);
                            if (DBNull.Value != row["session"])
                                traceFlag.session = Convert.ToInt64(row["session"].ToString());
                            traceFlags.Add(traceFlag);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                        }
                    }

                    response.TraceFlags = traceFlags;

                    var alerts = new List<priteZaCommon.Alert>();
                    // CurrentAlerts is assigned only when an alerter view model exists. Otherwise
                    // the method leaves it unset.
                    if (sqlServerVm.AlerterVm != null)
                    {
                        foreach (var x in sqlServerVm.AlerterVm.Alerts.CurrentDisplayedAlerts)
                        {
                            alerts.Add(x);
                        }

                        response.CurrentAlerts = alerts;
                    }

                    var deadlocks = new List<Deadlock>();
                    if (sqlServerVm.ServerModel != null)
                    {
                        // Deadlocks are gathered only when every-minute queries run. Only those
                        // newer than one minute before local now are sent. At 10:05:30, a deadlock
                        // at 10:04:45 is included and one at 10:04:15 is not.
                        if (sqlServerVm.ServerModel.ExecuteEveryMinuteQueries)
                            lock (sqlServerVm.ServerModel.Deadlocks.ExistingDeadlocks)
                            {
                                foreach (var deadlock in sqlServerVm.ServerModel.Deadlocks.ExistingDeadlocks)
                                {
                                    if (deadlock.Time > DateTime.Now.AddMinutes(-1)) deadlocks.Add(deadlock);
                                }
                            }

                        // The AlwaysOn lists are copied with ToList and no lock, so the response
                        // holds its own lists.
                        response.ListAlwaysOnGroups = sqlServerVm.ServerModel.ListAlwaysOnGroups.ToList();
                        response.ListAlwaysOnReplicas = sqlServerVm.ServerModel.ListAlwaysOnReplicas.ToList();
                        response.ListAlwaysOnDatabases = sqlServerVm.ServerModel.ListAlwaysOnDatabases.ToList();
                    }

                    response.NewDeadlocks = deadlocks;
                    // The hourly baselines are copied into a new dictionary, like the property
                    // dictionaries above.
                    response.CounterHourlyBaselines = sqlServerVm.RACountersDic.ToDictionary(entry => entry.Key,
                        entry => entry.Value);
                }

                // This is outside the server model block, so the snooze end time is reported even
                // when no server model was found.
                if (sqlServerVm.AlerterVm != null)
                {
                    response.AlertsSnoozeTime = sqlServerVm.AlerterVm.SnoozeEndDt;
                }
            }
            catch (Exception e)
            {
                // Any exception not caught by an inner handler ends up here. It is logged and
                // passed to ProcessException, and the partly filled response is still returned.
                logger.Error(e);
                ProcessException(e, "Request Status top level error");
            }

            return response;
        }
    }
}
