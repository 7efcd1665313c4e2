using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using NLog;
using Sql = priteZaCommon.DTO.Sql;
using ServerProcess = priteZaCommon.DTO.ServerProcess;

namespace quaviRel
{
  public partial class WcfService : IWcfService, IDisposable
  {
#region Misc

    /// <summary>
    /// Builds one status snapshot for the named server from the data the collectors have already
    /// gathered; nothing is queried here. A snapshot is always returned: an unknown server gives
    /// ServerFound false and IsConnected false, and any exception is logged and the partly filled
    /// response is still sent.
    /// </summary>
    private SqlServerStatusResponse GenerateSqlServerStatusResponse(string serverName)
    {
      UseageWcf.UpdateAi();

      var ssrr = new SqlServerStatusResponse();
      ssrr.BasicRequests = new List<Sql.BasicRequest>();
      ssrr.Requests = new List<Sql.Request>();
      ssrr.BasicFileIo = new List<Sql.BasicFile>();
      ssrr.Name = serverName;
      // Until the server is found, the service's own logon account is reported; it is replaced by
      // the server's configured user once the model is found.
      ssrr.UserName = ServiceLogonAccount;

      SqlServer sqlServer = null;
      ssrr.ServerFound = false;
      ssrr.IsConnected = false;
      ssrr.elbeRiaMemoryMb = Helper.GetCurrentMb();

      try
      {
        var sqlServerVm = GetSqlServerVm(serverName);
        // An unknown server returns early, so the client sees only the name, the service account
        // and the memory figure.
        if (sqlServerVm == null)
          return ssrr;

        sqlServer = sqlServerVm.ServerModel;
        ssrr.IsLicensed = sqlServerVm.IsLicensed;
        ssrr.IsUserInterestedInServer = sqlServerVm.IsUserInterestedInServer();
        ssrr.RefreshCounter = sqlServerVm.ServerModel.RefreshCounter;

        // IsLicensed, interest and RefreshCounter are taken from the view model above before this
        // check, so they reach the client even when ServerModel is null.
        if (sqlServer != null)
        {
          ssrr.ServerFound = true;
          ssrr.UserName = sqlServer.UserName;
          ssrr.LoginType = sqlServer.LoginType;
          ssrr.ErrorMessage = sqlServerVm.ErrorMessage;
          ssrr.SqlConnectionErrorMessage = sqlServer.SqlConnectionErrorMessage;
          ssrr.AccessLevel = sqlServer.AccessLevel;
          ssrr.MyServerPerms = sqlServer.MyServerPerms;
          ssrr.DisplayName = sqlServer.DisplayName;
          if (sqlServer.DisplayName == null)
            logger.Info("wcf null displayname while creating sqlresponse - likely disconnected");

          ssrr.ServerGroupName = sqlServerVm.ServerGroupName;
          ssrr.IsConnected = sqlServer.IsConnected;
          ssrr.ExecuteEveryMinuteQueries = sqlServer.ExecuteEveryMinuteQueries;

          ssrr.HasViewServerState = sqlServer.HasViewServerState;
          ssrr.HasSysJobs = sqlServer.HasSysJobs;
          ssrr.HasSsrs = sqlServer.HasSsrs;
          ssrr.HasReadErrorLog = sqlServer.HasReadErrorLog;
          ssrr.HasViewAnyDatabase = sqlServer.HasViewAnyDatabase;
          ssrr.HasAlterAnyEventSession = sqlServer.HasAlterAnyEventSession;
          ssrr.HasViewAnyDefinition = sqlServer.HasViewAnyDefinition;
          ssrr.HasAlterTrace = sqlServer.HasAlterTrace;
          ssrr.HasAlterAnyConnection = sqlServer.HasAlterAnyConnection;
          ssrr.HasTraceFlag1222 = sqlServer.HasTraceFlag1222;
          ssrr.DefaultTraceRunning = sqlServer.DefaultTraceRunning;
          ssrr.DbReplicaPerfDictionary = sqlServer.DbReplicaPerfDictionary;
          ssrr.RefreshInterval = sqlServerVm.RefreshIntervalSecs;

          #region PerfmonConnected
          // Both flags start false so a missing PerfmonCounters object reads as not connected
          // rather than leaving earlier values.
          ssrr.PerfmonSqlCountersConnected = false;
          ssrr.PerfmonServerCountersConnected = false;
          if (sqlServer.PerfmonCounters != null)
          {
            if (sqlServer.PerfmonCounters.SqlCountersConnected)
              ssrr.PerfmonSqlCountersConnected = true;

            if (sqlServer.PerfmonCounters.ServerCountersConnected)
              ssrr.PerfmonServerCountersConnected = true;

          }

          #endregion

          #region PerfmonDictionaries
          // Copies are handed out instead of the live dictionaries, so the reply does not change
          // while the collector keeps writing to them.
          ssrr.ServerProperties = sqlServer.SqlServerPropertiesDictionary.ToDictionary(
                  entry => entry.Key,
                  entry => entry.Value);

          ssrr.PointInTimeCountersDictionary = sqlServer.PointInTimeCountersDictionary.ToDictionary(
                  entry => entry.Key,
                  entry => entry.Value);
          #endregion

          #region SqlWaits
          var waits = new List<WaitTotal>();
          if (sqlServer.IncludeQueryWaits)
          {
            try
            {
              // Each shared collection is locked while it is read, because collector threads
              // replace or edit it at the same time.
              lock (sqlServer.Waits)
              {
                foreach (DataRow row in sqlServer.Waits.Rows)
                {
                  var w = new WaitTotal();
                  w.WaitType = (string)row[0];
                  // The percentage column is parsed from its text form, so any numeric column type
                  // is accepted; the other columns are cast straight to long and throw if the
                  // query returns another type.
                  w.PcOfAllWaitTypes = float.Parse(row[1].ToString());
                  w.WaitTime = (long)row[2];
                  w.SignalWaitTime = (long)row[3];
                  w.MaxWaitTime = (long)row[4];
                  w.WaitingTasksCount = (long)row[5];
                  waits.Add(w);
                }
              }
            }
            catch (Exception ex)
            {
              // A bad wait row drops the rest of the wait list but not the response; the rows read
              // so far stay in the list.
              ProcessException(ex, "sqlServer.Waits.Rows");
            }
          }
          ssrr.Waits = waits;
          #endregion

          #region CurrentWaits
          var currentWaitList = new List<Wait>();
          if (sqlServer.IncludeQueryWaits)
          {
            try
            {
              lock (sqlServer.ListCurrentWaits)
              {
                foreach (WaitChange wc in sqlServer.ListCurrentWaits)
                {
                  var wait = new Wait();
                  wait.Details = wc.WaitType;
                  wait.TotalWaits = wc.WaitTime;
                  currentWaitList.Add(wait);
                }
              }
            }
            catch (Exception ex)
            {
              ProcessException(ex, "sqlServer.ListCurrentWaits");
            }
          }
          // Sorted ascending by wait time, so the largest current waits come last.
          ssrr.CurrentWaits = currentWaitList.OrderBy(x => x.TotalWaits).ToList();
          #endregion

          #region RequestAndCounters
          var counters = new List<PCntr>(); // used for either fixedSqlCounters or customQueryCounters - which one is used determined by sqlServer.ExecuteEveryMinuteQueries;
          var customQueryCountersDictionary = new Dictionary<string, List<PCntr>>(); // holds the customQueryCounters (as apposed to the fixedSqlCounters)

          var counterCount = 0;
          // The server-level counters are copied first; the perfmon or every-minute database
          // counters are appended after them into the same list.
          lock (sqlServer.ServerPerfCountersList)
          {
            counters = sqlServer.ServerPerfCountersList.ToList();
            foreach (var item in sqlServer.ServerPerfCountersList)
            {
              // counterCount adds up availability-replica counters from both sources but is not
              // put into the response.
              if (item.Obj.Contains("Availability Replica"))
                counterCount++;
            }
          }

          if (sqlServerVm.ServerModel.PerfmonSqlCountersConnected)
          {
            var counterData = sqlServerVm.ServerModel.PerfmonCounters;

            // there is a 'Databases' counter, so use this to indicate its from perfmon and not stored procedure counters
            if (counterData.DatabaseDataCollectionArray != null)
            {
              // Perfmon database counters get the object name "<instance>:Databases" so the client
              // can tell them apart from the database counters a query returns.
              for (int i = 0; i < counterData.DatabaseDataCollectionArray.Length; i++)
              {
                var dataCollection = counterData.DatabaseDataCollectionArray[i];
                if (dataCollection != null)
                  foreach (InstanceData instanceData in dataCollection.Values)
                  {
                    #region databaseCounter
                    var pCntr = new PCntr();
                    pCntr.Obj = sqlServerVm.ServerModel.PerfmonInstanceName + ":" + "Databases";
                    pCntr.Cntr = dataCollection.CounterName.Trim();
                    pCntr.Inst = instanceData.InstanceName.Trim();
                    pCntr.Val = instanceData.RawValue.ToString().Trim();
                    counters.Add(pCntr);
                    #endregion
                  }
              }
            }

            // Unlike the database array, entries in this array are not null-checked, so a null
            // collection throws and ends the whole response at the outer catch.
            if (counterData.AvailabilityReplicaDataCollectionArray != null)
            {
              for (int j = 0; j < counterData.AvailabilityReplicaDataCollectionArray.Length; j++)
              {
                var dataCollection = counterData.AvailabilityReplicaDataCollectionArray[j];
                foreach (InstanceData instanceData in dataCollection.Values)
                {
                  // The "_Total" instance is skipped so only individual replicas are sent.
                  if (instanceData.InstanceName == "_Total")
                    continue;
                  #region availabilityReplicaCounter
                  var pCntr = new PCntr();
                  pCntr.Obj = sqlServerVm.ServerModel.PerfmonInstanceName + ":" + "Availability Replica";
                  pCntr.Cntr = dataCollection.CounterName.Trim();
                  pCntr.Inst = instanceData.InstanceName.Trim();
                  pCntr.Val = instanceData.RawValue.ToString().Trim();

                  counterCount++;
                  counters.Add(pCntr);
                  #endregion
                }
              }
            }
          }
          else // its a customQuery executed every minute
          {
            lock (sqlServer.DatabasePerfCountersList)
              foreach (var item in sqlServer.DatabasePerfCountersList)
              {
                counters.Add(item);
              }
          }
          ssrr.ServerPerfCounters = counters;

          #endregion


          #region SessionRequests . Sessions . BasicSessionRequests
          lock (sqlServer.SessionRequests)
          {
            // Full session requests are sent only in every-minute mode or when session detail is
            // wanted; otherwise a slim BasicRequest per session keeps the reply small.
            if (sqlServer.ExecuteEveryMinuteQueries ||
                sqlServer.IsUserInterestedInSessionDetails())
            {
              ssrr.SessionRequests = new List<SessionRequest>();
              // reqCount counts requests that have query text but is not put into the response.
              var reqCount = 0;
              foreach (var item in sqlServer.SessionRequests)
              {
                if (item.Query != null && item.Query.Length > 0)
                  reqCount++;
                ssrr.SessionRequests.Add(item);
              }
            }
            else
            {
              ssrr.BasicRequests = new List<Sql.BasicRequest>();
              foreach (var item in sqlServer.SessionRequests)
              {
                var req = new Sql.BasicRequest
                {
                  SId = item.SessionId,
                  BlId = item.BlockingSpid,
                  Db = item.DbName,
                  RId = item.RequestId,
                  St = item.Status,
                  Pr = item.Program,
                };
                ssrr.BasicRequests.Add(req);
              }
            }
          }
          #endregion

          #region CpuData
          var cpuData = new List<KeyValuePair<DateTime, double>>();
          var otherCpu = new List<KeyValuePair<DateTime, double>>();
          lock (sqlServer.ListRingBufferSqlCpu)
            foreach (var item in sqlServer.ListRingBufferSqlCpu)
            {
              // Each timestamp is turned to text and parsed back into a DateTime, which depends on
              // the current culture's date format.
              var kv = new KeyValuePair<DateTime, double>(DateTime.Parse(item.Key.ToString()), item.Value);
              cpuData.Add(kv);
            }

          lock (sqlServer.ListRingBufferOtherCpu)
            foreach (var item in sqlServer.ListRingBufferOtherCpu)
            {
              var kv = new KeyValuePair<DateTime, double>(DateTime.Parse(item.Key.ToString()), item.Value);
              otherCpu.Add(kv);
            }
          ssrr.RingBufferCpu = cpuData;
          ssrr.RingBufferNonCpu = otherCpu;
          #endregion

          #region OtherData
          var dbIndexData = new List<DbIndexActivity>();
          lock (sqlServer.DbIndexActivity)
            foreach (DataRow row in sqlServer.DbIndexActivity.Rows)
            {
              var dbia = new DbIndexActivity();
              dbia.dbname = row["dbname"].ToString();
              dbia.user_scans = Convert.ToInt64(row["user_scans"]);
              dbia.user_seeks = Convert.ToInt64(row["user_seeks"]);
              dbia.user_updates = Convert.ToInt64(row["user_updates"]);
              dbia.user_lookups = Convert.ToInt64(row["user_lookups"]);
              dbIndexData.Add(dbia);
            }
          ssrr.DbIndexActivity = dbIndexData;

          var dbProcData = new List<DbProcedureActivity>();
          lock (sqlServer.DbProcedureActivity)
            foreach (DataRow row in sqlServer.DbProcedureActivity.Rows)
            {
              var newItem = new DbProcedureActivity();
              newItem.dbname = row["dbname"].ToString();
              newItem.execution_count = Convert.ToInt64(row["execution_count"]);
              newItem.physical_reads = Convert.ToInt64(row["physical_reads"]);
              newItem.logical_reads = Convert.ToInt64(row["logical_reads"]);
              newItem.logical_writes = Convert.ToInt64(row["logical_writes"]);
              dbProcData.Add(newItem);
            }
          ssrr.DbProcedureActivity = dbProcData;

          var dbTriggerData = new List<DbTriggerActivity>();
          lock (sqlServer.DbTriggerActivity)
            foreach (DataRow row in sqlServer.DbTriggerActivity.Rows)
            {
              var dta = new DbTriggerActivity();
              dta.dbname = row["dbname"].ToString();
              dta.object_id = row["object_id"].ToString();
              dta.execution_count = Convert.ToInt64(row["execution_count"]);
              dta.total_physical_reads = Convert.ToInt64(row["total_physical_reads"]);
              dta.total_logical_reads = Convert.ToInt64(row["total_logical_reads"]);
              dta.total_logical_writes = Convert.ToInt64(row["total_logical_writes"]);
              dbTriggerData.Add(dta);
            }
          ssrr.DbTriggerActivity = dbTriggerData;
          #endregion

          #region IoDriveData
          var currentlyIncludingDriveLevelIoWait = sqlServer.IncludeDriveCounters;
          // The drive-counter getters below check IncludeDriveCounters, so in every-minute mode it
          // is forced on just for these two calls and restored right after; an exception between
          // here and the restore leaves it forced on, because the outer catch does not put it
          // back.
          if (sqlServer.ExecuteEveryMinuteQueries)
            sqlServer.IncludeDriveCounters = true; // temporary, because the C switch is a sp while the rest are customqeuries. but only need a single call to check to see whether its included or not
          ssrr.LogicalDriveCounters = GetLogicalDriveCounters(sqlServer);
          ssrr.PhysicalDriveCounters = GetPhysicalDriveCounters(sqlServer);
          sqlServer.IncludeDriveCounters = currentlyIncludingDriveLevelIoWait;
          #endregion

          #region FileIo
          var updatedFileIo = new List<Sql.File>();
          // The file list is copied without a lock, unlike the other shared collections.
          var fileIO = sqlServer.Files.ToList();

          var fileIOcount = sqlServer.Files.Count;

          ssrr.FileIo = fileIO;
          #endregion

          #region Cores
          ssrr.Cores = new List<CpuCore>();

          var schedulers = new List<Scheduler>();
          lock (sqlServer.Schedulers)
          {
            foreach (DataRow row in sqlServer.Schedulers.Rows)
            {
              // Detached rows have been removed from their table by a collector and are skipped so
              // deleted entries are not sent.
              if (row.RowState == DataRowState.Detached)
                continue;
              var s = new Scheduler();
              s.scheduler_id = row["scheduler_id"].ToString();
              s.cpu_id = row["cpu_id"].ToString();
              s.status = row["status"].ToString();
              s.is_online = row["is_online"].ToString();
              s.current_workers_count = row["current_workers_count"].ToString();
              s.active_workers_count = row["active_workers_count"].ToString();
              s.current_tasks_count = row["current_tasks_count"].ToString();
              s.work_queue_count = row["work_queue_count"].ToString();
              s.runnable_tasks_count = row["runnable_tasks_count"].ToString();
              s.pending_disk_io_count = row["pending_disk_io_count"].ToString();
              schedulers.Add(s);
            }
          }
          ssrr.Schedulers = schedulers;
          #endregion

          #region ServerProcesses
          ssrr.Processes = new List<ServerProcess>();
          SqlServerCpuVM matchingCpuVm = null;
          foreach (var item in sqlServerVm.Children)
          {
            // Only children whose runtime type name is exactly SqlServerCpuVM are used; a subclass
            // would not match. If there are several, the flags and cores from each are added, so
            // the last one sets FailedGetWmiData.
            if (item == null || item.GetType().Name != "SqlServerCpuVM")
              continue;

            matchingCpuVm = item as SqlServerCpuVM;
            ssrr.FailedGetWmiData = false;
            if (matchingCpuVm.Processes.FailedWmiConnection)
              ssrr.FailedGetWmiData = true;

            // Processes are listed only while CPU processes are being read; cores are always
            // taken.
            if (matchingCpuVm.Processes.IsReadingCpuProcesses)
            {
              var processList = matchingCpuVm.Processes.ListServerProcesses;
              foreach (var item2 in processList)
              {
                var serverProcess = new ServerProcess();
                serverProcess.Description = item2.Description;
                // Memory sizes are cast to long for the DTO.
                serverProcess.PhysicalMemorySize = (long)item2.PhysicalMemorySize;
                serverProcess.ProcessId = item2.ProcessId;
                serverProcess.ProcessName = item2.ProcessName;
                serverProcess.VirtualMemorySize = (long)item2.VirtualMemorySize;
                serverProcess.CpuPc = item2.CpuPc;
                ssrr.Processes.Add(serverProcess);
              }
            }

            var cpuCoresCollection = matchingCpuVm.Processes.CpuCoresCollection;
            foreach (var item3 in cpuCoresCollection)
            {
              var cpu = new CpuCore();
              cpu.Id = item3.Id;
              cpu.PcPrivilegedTime = item3.PcPrivilegedTime;
              cpu.PcProcessorTime = item3.PcProcessorTime;
              cpu.PcUserTime = item3.PcUserTime;
              ssrr.Cores.Add(cpu);
            }
          }
          #endregion

          #region DBStuff

          var dbProperties = new List<DbProperties>();
          lock (sqlServer.DbProperties)
            foreach (DataRow row in sqlServer.DbProperties.Rows)
            {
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
          ssrr.DbProperties = dbProperties;

          var backupsList = new List<Backup>();
          lock (sqlServer.Backups)
            foreach (DataRow row in sqlServer.Backups.Rows)
            {
              var b = new Backup();
              b.name = row["name"].ToString();
              b.finish_date = row["finish_date"].ToString();
              backupsList.Add(b);
            }
          ssrr.Backups = backupsList;
          #endregion

          ssrr.DbPerms = GetDbPermList(sqlServer);

          var serverPerms = new List<string>();
          // A null permissions table gives an empty list instead of null.
          if (sqlServer.MyServerPermsTable != null)
            foreach (DataRow row in sqlServer.MyServerPermsTable.Rows)
            {
              serverPerms.Add(row[0].ToString());
            }

          ssrr.ServerPerms = serverPerms;

          #region dbStorage
          // A storage read failure is logged and DbStorage is left unset, so the rest of the
          // response is kept.
          try
          {
            var storage = new List<DbStorage>();
            lock (sqlServer.DbStorage)
              foreach (DataRow row in sqlServer.DbStorage.Rows)
              {
                if (row.RowState == DataRowState.Detached)
                  continue;

                var temp = new DbStorage();
                temp.dbname = row["dbname"].ToString();
                temp.size = row["size"].ToString();
                temp.unallocated_mb = row["unallocated_mb"].ToString();
                temp.reserved_mb = row["reserved_mb"].ToString();
                temp.data_mb = row["data_mb"].ToString();
                temp.index_mb = row["index_mb"].ToString();
                temp.unused_mb = row["unused_mb"].ToString();
                storage.Add(temp);
              }
            ssrr.DbStorage = storage;
          }
          catch (Exception ex)
          {
            logger.Error(ex);
          }
          #endregion

          #region Traces
          var traces = new List<Sql.Trace>();
          lock (sqlServer.Traces)
            foreach (DataRow row in sqlServer.Traces.Rows)
            {
              var temp = new Sql.Trace();
              temp.reader_spid = row["reader_spid"].ToString();
              temp.login_name = row["login_name"].ToString();
              temp.start_time = (DateTime)row["start_time"];
              traces.Add(temp);
            }
          ssrr.Traces = traces;

          var traceFlags = new List<TraceFlag>();
          // TraceFlags is read without a lock. Each row is wrapped in its own try, so one bad row
          // is logged and skipped; DBNull columns keep the field's default value.
          foreach (DataRow row in sqlServer.TraceFlags.Rows)
          {
            try
            {
              var t = new TraceFlag();
              if (DBNull.Value != row["flag"])
                t.flag = Convert.ToInt64(row["flag"].ToString());
              if (DBNull.Value != row["status"])
                t.status = Convert.ToInt64(row["status"].ToString());
              if (DBNull.Value != row["global"])
                t.global = Convert.ToInt64(row["global"]);
              if (DBNull.Value != row["session"])
                t.session = Convert.ToInt64(row["session"].ToString());
              traceFlags.Add(t);
            }
            catch (Exception ex)
            {
              logger.Error(ex);
            }
          }
          ssrr.TraceFlags = traceFlags;
          #endregion

          var al = new List<Alert>();
          // Without an alerter, CurrentAlerts is never assigned and keeps whatever value the
          // response type gives it by default.
          if (sqlServerVm.AlerterVm != null)
          {
            foreach (var item in sqlServerVm.AlerterVm.Alerts.CurrentDisplayedAlerts)
            {
              al.Add(item);
            }
            ssrr.CurrentAlerts = al;
          }

          var newDeadlocks = new List<Sql.Deadlock>();
          if (sqlServerVm.ServerModel != null)
          {
            // Deadlocks are sent only in every-minute mode, and only those from the last minute,
            // one refresh's worth, so each deadlock normally reaches the client once.
            if (sqlServerVm.ServerModel.ExecuteEveryMinuteQueries)
              lock (sqlServerVm.ServerModel.Deadlocks.ExistingDeadlocks)
              {
                foreach (var x in sqlServerVm.ServerModel.Deadlocks.ExistingDeadlocks)
                {
                  if (x.Time > DateTime.Now.AddMinutes(-1))
                  {
                    newDeadlocks.Add(x);
                  }
                }
              }

            // The AlwaysOn lists are copied with ToList without a lock.
            ssrr.ListAlwaysOnGroups = sqlServerVm.ServerModel.ListAlwaysOnGroups.ToList();
            ssrr.ListAlwaysOnReplicas = sqlServerVm.ServerModel.ListAlwaysOnReplicas.ToList();
            ssrr.ListAlwaysOnDatabases = sqlServerVm.ServerModel.ListAlwaysOnDatabases.ToList();
          }
          ssrr.NewDeadlocks = newDeadlocks;

          ssrr.CounterHourlyBaselines = sqlServerVm.RACountersDic.ToDictionary(
                entry => entry.Key,
                entry => entry.Value);
        }

        // The snooze end time is set outside the found-server block, so it is sent even when
        // ServerModel is null.
        if (sqlServerVm.AlerterVm != null)
        {
          ssrr.AlertsSnoozeTime = sqlServerVm.AlerterVm.SnoozeEndDt;
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex, "Request Status top level error");
      }

      return ssrr;
    }
#endregion
  }
}
