using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Helpers;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using DTO = priteZaCommon.DTO;

namespace quaviRel;

public partial class WcfService : IWcfService
{
    private List<DriveCounters> GetPhysicalDriveCounters(priteZaCommon.Model.Sql.SqlServer sqlServer)
    {
        try
        {
            var response = new List<DriveCounters>();
            if (sqlServer.IncludeDriveCounters && sqlServer.PerfmonCounters is not null && sqlServer.PerfmonCounters.PhysicalDrives is not null)
            {
                foreach (priteZaCommon.Model.Sql.PhysicalDriveCounterInfo drive in sqlServer.PerfmonCounters.PhysicalDrives)
                {
                    try
                    {
                        string driveName = drive.Name.ToUpper();
                        if (driveName.Length == 4)
                        {
                            driveName = driveName.Substring(2, 2);
                        }
                        var counters = new DriveCounters(drive.Name);
                        counters.AvgDiskBytesRead = drive.AvgDiskBytesRead;
                        counters.AvgDiskBytesWrite = drive.AvgDiskBytesWrite;
                        counters.AvgDiskQueueLength = drive.AvgDiskQueueLength;
                        counters.AvgDiskSecRead = drive.AvgDiskSecRead;
                        counters.AvgDiskSecWrite = drive.AvgDiskSecWrite;
                        counters.CurrentDiskQueueLength = drive.CurrentDiskQueueLength;
                        counters.DiskBytesReadSec = drive.DiskBytesReadSec;
                        counters.DiskBytesWriteSec = drive.DiskBytesWriteSec;
                        counters.DiskReadsSec = drive.DiskReadsSec;
                        counters.DiskTransfersSec = drive.DiskTransfersSec;
                        counters.DiskWritesSec = drive.DiskWritesSec;
                        counters.PcDiskReadTime = drive.PcDiskReadTime;
                        counters.PcDiskTime = drive.PcDiskTime;
                        counters.PcDiskWriteTime = drive.PcDiskWriteTime;
                        response.Add(counters);
                    }
                    catch (Exception exception)
                    {
                        ProcessException(exception, "Error substringing physical drive (" + drive.Name + ")");
                    }
                }
            }
            return response;
        }
        catch (Exception exception)
        {
            logger.Error(exception, "Error getting physical drive counters");
            return new List<DriveCounters>();
        }
    }

    [OperationBehavior]
    public Dictionary<string, bool> RefreshProperties(string serverName)
    {
        UseageWcf.AddFeatureUse("RefreshProperties");
        System.Console.WriteLine("Requesting RefreshProperties");
        var response = new Dictionary<string, bool>();
        try
        {
            var server = GetSqlServerVm(serverName).ServerModel;
            server.GetProps();
            response.Add("HasViewServerState", server.HasViewServerState);
            response.Add("PerfmonServerCountersConnected", server.PerfmonServerCountersConnected);
            response.Add("HasReadErrorLog", server.HasReadErrorLog);
            response.Add("HasViewAnyDatabase", server.HasViewAnyDatabase);
            response.Add("HasViewAnyDefinition", server.HasViewAnyDefinition);
            response.Add("HasAlterAnyEventSession", server.HasAlterAnyEventSession);
            response.Add("HasAlterTrace", server.HasAlterTrace);
            response.Add("HasTraceFlag1222", server.HasTraceFlag1222);
            response.Add("HasSysJobs", server.HasSysJobs);
            response.Add("DefaultTraceRunning", server.DefaultTraceRunning);
            response.Add("TraceFlagInfo:" + server.TraceFlagInfo, true);
            response.Add("HasSsrs", server.HasSsrs);
        }
        catch (Exception exception)
        {
            System.Console.WriteLine(exception);
        }
        System.Console.WriteLine("Rerturning RefreshProperties");
        return response;
    }

    [OperationBehavior]
    public Task<System.Collections.ObjectModel.ObservableCollection<priteZaCommon.Model.DbMetaData>> RequestSqlDbSummaries(string serverName)
    {
        UseageWcf.AddFeatureUse("RequestSqlDbSummaries");
        System.Console.WriteLine("Requesting RequestSqlDbSummaries");
        
        var response = new System.Collections.ObjectModel.ObservableCollection<priteZaCommon.Model.DbMetaData>();
        try
        {
            var serverVm = GetSqlServerVm(serverName);
            // ensure child DBs are requiredsummarydata
            serverVm.ServerModel.SetChildDbsRequireSummaryData();
            var size = serverVm.SqlDbSummaryVm;
            size.UpdateCollections();
            return Task.FromResult(size.DbMetaDataList);
        }
        catch (Exception exception)
        {
            System.Console.WriteLine(exception);
        }
        System.Console.WriteLine("Returning RequestSqlDbSummaries");
        return Task.FromResult(response);
    }

    [OperationBehavior]
    public async Task<List<ServerLicenseState>> RequestServerLicenseStates()
    {
        UseageWcf.AddFeatureUse("RequestServerLicenseStates");
        System.Console.WriteLine("returning RequestServerLicenseStates @ " + DateTime.Now.ToString());

        var response = new List<ServerLicenseState>();
        if (_winService is { ServerVmsList: not null })
        {
            foreach (var tvi in _winService.ServerVmsList)
            {
                var serverVm = tvi as IControllableServerObjectVm;
                ServerLicenseState serverLis = new ServerLicenseState
                {
                    ServerName = serverVm.Name,
                    IsLicensed = serverVm.IsLicensed,
                    InstanceType = serverVm.InstanceType,
                };
                response.Add(serverLis);
            }
        }
        return response;
    }

    [OperationBehavior]
    public SqlServerStatusResponse RequestStatus(SqlServerStatusRequest statusRequest)
    {
        UseageWcf.AddFeatureUse("RequestStatus");
        System.Console.WriteLine("returning RequestStatus @ " + DateTime.Now.ToString());
        return GenerateSqlServerStatusResponse(statusRequest.ServerName);
    }

    [OperationBehavior]
    public async Task<List<SqlServerStatusResponse>> RequestAllCurrentSqlServerStatuses(List<string> winPrincipals = null)
    {
        UseageWcf.AddFeatureUse("RequestAllCurrentStatuses");
        System.Console.WriteLine("returning RequestAllCurrentStatuses (" + _currentSqlStatusResponses.Count + " @ " + DateTime.Now.ToString());
        if (winPrincipals is null || !RequireExplicitGroupMembership())
        {
            return _currentSqlStatusResponses.Select(response => response.Value).ToList();
        }

        List<ServerGroup> userGroups = await TriggerManager.Instance.GetServerGroups(winPrincipals);
        List<string> validGroupName = userGroups.Select(group => group.name).ToList();
        return _currentSqlStatusResponses.Select(response => response.Value).Where(x => validGroupName.Contains(x.ServerGroupName)).ToList();
    }

    [OperationBehavior]
    public async Task<List<AzureServerStatusResponse>> RequestAllCurrentAzureServerStatuses()
    {
        UseageWcf.AddFeatureUse("RequestAllCurrentAzureServerStatuses");
        System.Console.WriteLine("returning RequestAllCurrentAzureServerStatuses (" + _currentAzureServerStatusResponses.Count + " @ " + DateTime.Now.ToString());
        return _currentAzureServerStatusResponses.Select(response => response.Value).ToList();
    }

    [OperationBehavior]
    public async Task<List<AzureDbStatusResponse>> RequestAllCurrentAzureDbStatuses()
    {
        UseageWcf.AddFeatureUse("RequestAllCurrentAzureDbStatuses");
        System.Console.WriteLine("returning RequestAllCurrentAzureDbStatuses (" + _currentAzureDbStatusResponses.Count + " @ " + DateTime.Now.ToString());
        return _currentAzureDbStatusResponses.Select(response => response.Value).ToList();
    }

    [OperationBehavior]
    public async Task<List<priteZaCommon.DTO.Pg.PgServerStatusResponse>> RequestAllCurrentPgServerStatuses()
    {
        UseageWcf.AddFeatureUse("RequestAllCurrentPgServerStatuses");
        System.Console.WriteLine("returning RequestAllCurrentPgServerStatuses (" + _currentPgStatusResponses.Count + " @ " + DateTime.Now.ToString());
        return _currentPgStatusResponses.Select(response => response.Value).ToList();
    }

    [OperationBehavior]
    public async Task<List<priteZaCommon.DTO.MySql.MySqlServerStatusResponse>> RequestAllCurrentMySqlServerStatuses()
    {
        UseageWcf.AddFeatureUse("RequestAllCurrentMySqlStatuses");
        System.Console.WriteLine("returning RequestAllCurrentMySqlStatuses (" + _currentMySqlStatusResponses.Count + " @ " + DateTime.Now.ToString());
        return _currentMySqlStatusResponses.Select(response => response.Value).ToList();
    }

    [OperationBehavior]
    public async Task<ElbeRiaStatus> RequestelbeRiaStatus()
    {
        ElbeRiaStatus.ServerMemoryMb = priteZaCommon.Helper.GetCurrentMb();
        return ElbeRiaStatus;
    }

    [OperationBehavior]
    public List<DTO.Sql.SqlLock> RequestSqlLocks(string server, string db)
    {
        UseageWcf.AddFeatureUse("RequestSqlLocks");
        System.Console.WriteLine("returning sqllocks for " + server + " - " + db);
        var response = new List<DTO.Sql.SqlLock>();
        try
        {
            var dbVm = (priteZaCommon.Vm.Sql.SqlDbLocksVM)GetSqlDbVm(server, db).GetTVIChildVm("SqlDbLocksVM");
            dbVm.Refresh();
            foreach (DataRow row in dbVm.LocksDt.Rows)
            {
                var wcfLock = new DTO.Sql.SqlLock();
                wcfLock.session_id = row[0].ToString();
                wcfLock.login_name = row[1].ToString();
                wcfLock.resource_type = row[2].ToString();
                wcfLock.resource_description = row[3].ToString();
                wcfLock.request_mode = row[4].ToString();
                wcfLock.request_type = row[5].ToString();
                wcfLock.request_status = row[6].ToString();
                wcfLock.request_owner_type = row[7].ToString();
                wcfLock.name = row[8].ToString();
                wcfLock.blocking_session_id = row[9].ToString();
                wcfLock.transaction_begin_time = row[10].ToString();
                wcfLock.trans_duration = row[11].ToString();
                wcfLock.object_name = row[12].ToString();
                wcfLock.index = row[13].ToString();
                wcfLock.host = row[14].ToString();
                wcfLock.program_name = row[15].ToString();
                response.Add(wcfLock);
            }
        }
        catch (Exception exception)
        {
            ProcessException(exception);
        }
        System.Console.WriteLine("returning locks no: " + response.Count);
        return response;
    }

    [OperationBehavior]
    public List<DTO.Sql.File> RequestDbFiles(string server, string db)
    {
        UseageWcf.AddFeatureUse("RequestDbFiles");
        System.Console.WriteLine("\n*** starting DbFiles for " + server + " - " + db + "\n");
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var files = new List<DTO.Sql.File>();
        try
        {
            var dbVm = (priteZaCommon.Vm.Sql.FilesVM)GetSqlDbVm(server, db).GetTVIChildVm("FilesVM");
            dbVm.Files.RefreshData();
            files = dbVm.Files.FileList;
        }
        catch (Exception exception)
        {
            ProcessException(exception);
        }
        System.Console.WriteLine("*** completed dbfiles no: " + files.Count + "; ms: " + timer.ElapsedMilliseconds.ToString("N0") + "\n");
        return files;
    }

    [OperationBehavior]
    public List<ServerProcess> RequestCpuProcesses(string server)
    {
        UseageWcf.AddFeatureUse("RequestCpuProcesses");
        System.Console.WriteLine("returning processes for " + server);
        var timer = new System.Diagnostics.Stopwatch();
        timer.Start();
        var response = new List<ServerProcess>();
        try
        {
            var serverVm = GetSqlServerVm(server);
            if (serverVm is null) return response;
            var cpuVm = (priteZaCommon.Vm.Sql.SqlServerCpuVM)serverVm.GetTVIChildVm("SqlServerCpuVM");
            if (cpuVm is null) return response;

            cpuVm.Processes.SetIncludeCpuData(true);
            cpuVm.Processes.Refresh();

            foreach (priteZaCommon.Model.ServerProcess process in cpuVm.Processes.ListServerProcesses)
            {
                var wcfProcess = new ServerProcess();
                wcfProcess.Description = process.Description;
                wcfProcess.PhysicalMemorySize = (long)process.PhysicalMemorySize;
                wcfProcess.ProcessId = process.ProcessId;
                wcfProcess.ProcessName = process.ProcessName;
                wcfProcess.VirtualMemorySize = (long)process.VirtualMemorySize;
                wcfProcess.CpuPc = process.CpuPc;
                response.Add(wcfProcess);
            }
        }
        catch (Exception exception)
        {
            ProcessException(exception, "RequestCpuProcesses");
        }
        System.Console.WriteLine("Returned cpu processes in (ms):" + timer.ElapsedMilliseconds);
        return response;
    }

    [OperationBehavior]
    public async Task<ServiceResponse<TablesResponse>> RequestTables(string server, string db)
    {
        UseageWcf.AddFeatureUse("RequestTables");
        System.Console.WriteLine("returning tables for " + server + " - " + db);
        return await ServiceResponse<TablesResponse>.CreateServiceResponse(async () =>
        {
            var response = new TablesResponse();
        
            var dbVm = GetSqlDbVm(server, db);
            if (dbVm is null)
            {
                logger.Error("RequestTables dbVm is null: " + server + ", " + db);
                throw new Exception("Db " + db + " not found!");
            }

            var tablesVm = (priteZaCommon.Vm.Sql.TablesVM)dbVm.GetTVIChildVm("TablesVM");
            string refreshResult = await tablesVm.Tables.RefreshData();
            if (!string.IsNullOrEmpty(refreshResult))
            {
                throw new Exception(refreshResult);
            }

            response.Tables = tablesVm.Tables.TableList;
            response.TablesTotalSize = tablesVm.Tables.TablesTotalSize;
            response.Partitions = tablesVm.Tables.TablesPartitionList;
            response.TableSchemas = tablesVm.Tables.TableSchemas;
            logger.Info($"RequestTables returning {response.Tables.Count} tables for {server} - {db}");
            return response;
        });
    }

    [OperationBehavior]
    public async Task<List<DTO.Sql.File>> RequestFiles(string server)
    {
        UseageWcf.AddFeatureUse("RequestFiles");
        System.Console.WriteLine("returning files for " + server);
        List<DTO.Sql.File> response;
        try
        {
            response = GetSqlServerVm(server).ServerModel.Files;
        }
        catch (Exception exception)
        {
            ProcessException(exception);
            response = new List<DTO.Sql.File>();
        }
        return response;
    }

    [OperationBehavior]
    public List<DTO.Sql.MemoryCache> RequestMemoryCaches(string server)
    {
        try
        {
            UseageWcf.AddFeatureUse("RequestMemoryCaches");
            
            var response = new List<DTO.Sql.MemoryCache>();
            var sqlServerVm = GetSqlServerVm(server);
            if (sqlServerVm is not null)
            {
                foreach (var tvi in sqlServerVm.Children)
                {
                    if (tvi.GetType().Name == "SqlServerMemoryVM")
                    {
                        var memoryVm = (priteZaCommon.Vm.Sql.SqlServerMemoryVM)tvi;
                        memoryVm.LoadCachesTableFromSql();
                        foreach (DataRow row in memoryVm.MemoryCaches.Rows)
                        {
                            var memoryCache = new DTO.Sql.MemoryCache();
                            memoryCache.name = row["name"].ToString();
                            memoryCache.pages_mb = row["pages_mb"].ToString();
                            memoryCache.pages_used_mb = row["pages_used_mb"].ToString();
                            memoryCache.entries = row["entries"].ToString();
                            response.Add(memoryCache);
                        }
                    }
                }
            }
            return response;
        }
        catch (Exception exception)
        {
            logger.Error(exception);
            return new List<DTO.Sql.MemoryCache>();
        }
    }

    [OperationBehavior]
    public List<DTO.Sql.MemoryClerk> RequestMemoryClerks(string server)
    {
        try
        {
            UseageWcf.AddFeatureUse("RequestMemoryClerks");
            
            var response = new List<DTO.Sql.MemoryClerk>();
            var sqlServerVm = GetSqlServerVm(server);
            if (sqlServerVm is not null)
            {
                foreach (var tvi in sqlServerVm.Children)
                {
                    if (tvi.GetType().Name == "SqlServerMemoryVM")
                    {
                        var memoryVm = (priteZaCommon.Vm.Sql.SqlServerMemoryVM)tvi;
                        memoryVm.LoadClerksTableFromSql();
                        foreach (DataRow row in memoryVm.MemoryClerks.Rows)
                        {
                            var memoryClerk = new DTO.Sql.MemoryClerk();
                            memoryClerk.type = row["type"].ToString();
                            memoryClerk.name = row["name"].ToString();
                            memoryClerk.pages_mb = row["pages_mb"].ToString();
                            response.Add(memoryClerk);
                        }
                    }
                }
            }
            return response;
        }
        catch (Exception exception)
        {
            logger.Error(exception);
            return new List<DTO.Sql.MemoryClerk>();
        }
    }

    [OperationBehavior]
    public List<DTO.Sql.BufferDescriptor> RequestBuffers(string server)
    {
        UseageWcf.AddFeatureUse("RequestBuffers");
        System.Console.WriteLine("returning buffers for " + server);
        var response = new List<DTO.Sql.BufferDescriptor>();
        try
        {
            var sqlServerVm = GetSqlServerVm(server);
            foreach (var tvi in sqlServerVm.Children)
            {
                if (tvi.GetType().Name == "SqlServerMemoryVM")
                {
                    var memoryVm = (priteZaCommon.Vm.Sql.SqlServerMemoryVM)tvi;
                    DataTable buffers = memoryVm.LoadBuffersTableFromSql();
                    foreach (DataRow row in buffers.Rows)
                    {
                        var buffer = new DTO.Sql.BufferDescriptor();
                        buffer.db_name = row.Field<string>("db_name");
                        buffer.mb = float.Parse(row[1].ToString());
                        buffer.c = row.Field<int>("c");
                        response.Add(buffer);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            ProcessException(exception);
        }
        return response;
    }

    [OperationBehavior]
    public List<DTO.Sql.Deadlock> RequestExistingRingbufferDeadlocks(string server)
    {
        UseageWcf.AddFeatureUse("RequestExistingRingbufferDeadlocks");
        try
        {
            var sqlServerVm = GetSqlServerVm(server);
            if (sqlServerVm is not null)
            {
                return sqlServerVm.ServerModel.Deadlocks.ExistingDeadlocks;
            }
        }
        catch (Exception exception)
        {
            ProcessException(exception);
        }
        return new List<DTO.Sql.Deadlock>();
    }

    [OperationBehavior]
    public List<DTO.Sql.ErrorLog> RequestErrorLogs(string server)
    {
        UseageWcf.AddFeatureUse("RequestErrorLogs");
        System.Console.WriteLine("returning errorlogs for " + server);
        var response = new List<DTO.Sql.ErrorLog>();
        try
        {
            var sqlServerVm = GetSqlServerVm(server);
            foreach (var tvi in sqlServerVm.Children)
            {
                if (tvi.GetType().Name == "ErrorLogVM")
                {
                    var errLogVm = (priteZaCommon.Vm.Sql.ErrorLogVM)tvi;
                    DataTable reader = errLogVm.GetErrorLogsFromSql();
                    foreach (DataRow row in reader.Rows)
                    {
                        var errorLog = new DTO.Sql.ErrorLog();
                        errorLog.Archive = row[0].ToString();
                        errorLog.Date = row[1].ToString();
                        errorLog.SizeBytes = row[2].ToString();
                        response.Add(errorLog);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            ProcessException(exception);
        }
        return response;
    }

}
