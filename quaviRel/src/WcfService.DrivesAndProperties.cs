/*
 * Turns monitored SQL Server state into values returned to callers of the service. A helper copies
 * per-physical-drive perfmon readings into DriveCounters objects, and a service operation reloads
 * a server's properties and reports its permission and feature flags by name. Both work from the
 * SqlServer model reached through the server's view model. Failures are logged or written to the
 * console rather than thrown, so callers get an empty or partial collection instead of an
 * exception.
 */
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
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using NLog;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {

        /// <summary>
        /// Returns one DriveCounters per convertible entry in the server's
        /// PerfmonCounters.PhysicalDrives. It returns an empty list when drive counters are not
        /// included or when either the counters or the drive list is null.
        /// </summary>
        private List<DriveCounters> GetPhysicalDriveCounters(SqlServer sqlServer)
        {
            try
            {
                List<DriveCounters> ret = new List<DriveCounters>();

                // The nested checks run in this order so each null test guards the member access
                // of the next one.
                if (sqlServer.IncludeDriveCounters)
                    if (sqlServer.PerfmonCounters != null)
                        if (sqlServer.PerfmonCounters.PhysicalDrives != null)
                        {
                            foreach (PhysicalDriveCounterInfo physicalDriveCounterInfo in sqlServer.PerfmonCounters
                                         .PhysicalDrives)
                            {
                                // This inner try isolates each drive: a failure on one is reported
                                // through ProcessException and the loop moves on, so the list
                                // holds only drives whose values were copied fully.
                                try
                                {
                                    // A null Name throws here, which sends that drive to the
                                    // per-drive catch.
                                    string physicalDriveNum = physicalDriveCounterInfo.Name.ToUpper();
                                    if (physicalDriveNum.Length == 4)
                                        physicalDriveNum = physicalDriveNum.Substring(2, 2);

                                    // The new counter object is named with the drive's Name
                                    // exactly as given, not the upper-cased copy.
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
                                    continue;
                                }
                            }
                        }

                return ret;
            }
            catch (Exception ex)
            {
                // Any failure outside the per-drive handling discards the drives already gathered
                // and yields an empty list.
                logger.Error(ex, "Error getting physical drive counters");
                return new List<DriveCounters>();
            }
        }


        /// <summary>
        /// Reloads the named server's properties and returns its flags keyed by property name, so a
        /// client can see which permissions and features are available.
        /// </summary>
        [OperationBehavior]
        public Dictionary<String, bool> RefreshProperties(string serverName)
        {
            UseageWcf.AddFeatureUse("RefreshProperties");
            Console.WriteLine("Requesting RefreshProperties");
            Dictionary<String, bool> dic = new Dictionary<string, bool>();
            try
            {
                SqlServerVM sqlServerVm = GetSqlServerVm(serverName);
                SqlServer sqlServer = sqlServerVm.ServerModel;
                // GetProps has to run before the flags are read, otherwise the dictionary reports
                // whatever values the model last held.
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
                // The trace flag text travels inside the key, with the value set to true; for
                // example, TraceFlagInfo "X" produces the key "TraceFlagInfo:X". The prefix keeps
                // this key distinct from the fixed names above, so Add does not hit a duplicate.
                dic.Add("TraceFlagInfo:" + sqlServer.TraceFlagInfo, true);
                dic.Add("HasSsrs", sqlServer.HasSsrs);
            }
            catch (Exception ex)
            {
                // The error is only written to the console. Entries added before the failure stay
                // in place, so the caller may receive a partial or empty dictionary.
                Console.WriteLine(ex);
            }

            Console.WriteLine("Rerturning RefreshProperties");
            return dic;
        }
    }
}
