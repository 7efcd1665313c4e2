/*
 * Collects Windows performance counters from one machine in two independent halves. The first
 * takes per-drive counters for every LogicalDisk and PhysicalDisk instance; the second takes raw
 * snapshots of the SQL instance's Databases and Availability Replica objects. Refresh is meant to
 * be called repeatedly: drive rates come from PerformanceCounter objects cached in _driveCounters,
 * so each value covers the time since the previous Refresh. The SQL half needs SqlCategoryPrefix
 * set by the caller first, and each half reports its outcome through its own Connected flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The perfmon counters read from the machine of a monitored SQL Server: its drives, and the
    /// per-database and availability replica counters of its SQL instance.
    /// </summary>
    public class PerfmonCounterSet
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _machineName;

        /// <summary>
        /// The rate counters of each drive, kept between refreshes since a rate needs two reads.
        /// </summary>
        private readonly Dictionary<string, PerformanceCounter> _driveCounters = new Dictionary<string, PerformanceCounter>();

        /// <summary>
        /// Only the machine name is stored; no counter is created until the first Refresh.
        /// </summary>
        public PerfmonCounterSet(string machineName)
        {
            _machineName = machineName;
            LogicalDrives = new List<LogicalDriveCounterInfo>();
            PhysicalDrives = new List<PhysicalDriveCounterInfo>();
        }

        public bool ServerCountersConnected { get; set; }
        public bool SqlCountersConnected { get; set; }
        public List<LogicalDriveCounterInfo> LogicalDrives { get; set; }
        public List<PhysicalDriveCounterInfo> PhysicalDrives { get; set; }

        /// <summary>
        /// The perfmon object prefix of the SQL instance: "SQLServer" for a default instance,
        /// "MSSQL$NAME" for a named one.
        /// </summary>
        public string SqlCategoryPrefix { get; set; }

        /// <summary>
        /// The "Databases" category of the SQL instance, one collection per counter. Null until
        /// read.
        /// </summary>
        public InstanceDataCollection[] DatabaseDataCollectionArray { get; set; }

        /// <summary>
        /// The "Availability Replica" category of the SQL instance, one collection per counter.
        /// Null until read.
        /// </summary>
        public InstanceDataCollection[] AvailabilityReplicaDataCollectionArray { get; set; }

        /// <summary>
        /// Reads every counter again. The machine's and the SQL instance's counters are read
        /// apart: a failure leaves that side not connected and is logged.
        /// </summary>
        public void Refresh()
        {
            try
            {
                // New readings are gathered into local lists first, so an exception part way
                // through leaves the published lists as they were.
                var logical = new List<LogicalDriveCounterInfo>();
                // The instance names include _Total alongside the drives, so the aggregate appears
                // as one more entry.
                foreach (var drive in Instances("LogicalDisk"))
                {
                    logical.Add(new LogicalDriveCounterInfo
                    {
                        Name = drive,
                        AvgDiskBytesRead = Next("LogicalDisk", "Avg. Disk Bytes/Read", drive),
                        AvgDiskBytesWrite = Next("LogicalDisk", "Avg. Disk Bytes/Write", drive),
                        AvgDiskQueueLength = Next("LogicalDisk", "Avg. Disk Queue Length", drive),
                        AvgDiskSecRead = Next("LogicalDisk", "Avg. Disk sec/Read", drive),
                        AvgDiskSecWrite = Next("LogicalDisk", "Avg. Disk sec/Write", drive),
                        CurrentDiskQueueLength = Next("LogicalDisk", "Current Disk Queue Length", drive),
                        DiskBytesReadSec = Next("LogicalDisk", "Disk Read Bytes/sec", drive),
                        DiskBytesWriteSec = Next("LogicalDisk", "Disk Write Bytes/sec", drive),
                        DiskReadsSec = Next("LogicalDisk", "Disk Reads/sec", drive),
                        DiskTransfersSec = Next("LogicalDisk", "Disk Transfers/sec", drive),
                        DiskWritesSec = Next("LogicalDisk", "Disk Writes/sec", drive),
                        PcDiskReadTime = Next("LogicalDisk", "% Disk Read Time", drive),
                        PcDiskTime = Next("LogicalDisk", "% Disk Time", drive),
                        PcDiskWriteTime = Next("LogicalDisk", "% Disk Write Time", drive),
                        PcFreeSpace = Next("LogicalDisk", "% Free Space", drive),
                        FreeMegabytes = Next("LogicalDisk", "Free Megabytes", drive),
                        PcIdleTime = Next("LogicalDisk", "% Idle Time", drive)
                    });
                }
                var physical = new List<PhysicalDriveCounterInfo>();
                foreach (var disk in Instances("PhysicalDisk"))
                {
                    physical.Add(new PhysicalDriveCounterInfo
                    {
                        Name = disk,
                        AvgDiskBytesRead = Next("PhysicalDisk", "Avg. Disk Bytes/Read", disk),
                        AvgDiskBytesWrite = Next("PhysicalDisk", "Avg. Disk Bytes/Write", disk),
                        AvgDiskQueueLength = Next("PhysicalDisk", "Avg. Disk Queue Length", disk),
                        AvgDiskSecRead = Next("PhysicalDisk", "Avg. Disk sec/Read", disk),
                        AvgDiskSecWrite = Next("PhysicalDisk", "Avg. Disk sec/Write", disk),
                        CurrentDiskQueueLength = Next("PhysicalDisk", "Current Disk Queue Length", disk),
                        DiskBytesReadSec = Next("PhysicalDisk", "Disk Read Bytes/sec", disk),
                        DiskBytesWriteSec = Next("PhysicalDisk", "Disk Write Bytes/sec", disk),
                        DiskReadsSec = Next("PhysicalDisk", "Disk Reads/sec", disk),
                        DiskTransfersSec = Next("PhysicalDisk", "Disk Transfers/sec", disk),
                        DiskWritesSec = Next("PhysicalDisk", "Disk Writes/sec", disk),
                        PcDiskReadTime = Next("PhysicalDisk", "% Disk Read Time", disk),
                        PcDiskTime = Next("PhysicalDisk", "% Disk Time", disk),
                        PcDiskWriteTime = Next("PhysicalDisk", "% Disk Write Time", disk)
                    });
                }
                // The published list objects are kept and only their contents are swapped, under a
                // lock on each list. A reader that locks the same list sees either the old set or
                // the new one, never a mix.
                lock (LogicalDrives)
                {
                    LogicalDrives.Clear();
                    LogicalDrives.AddRange(logical);
                }
                lock (PhysicalDrives)
                {
                    PhysicalDrives.Clear();
                    PhysicalDrives.AddRange(physical);
                }
                ServerCountersConnected = true;
            }
            catch (Exception ex)
            {
                // The drive lists keep their last contents; only this flag shows that they are
                // stale.
                ServerCountersConnected = false;
                logger.Warn("Perfmon drive counters of " + _machineName + " not read: " + ex.Message);
            }

            try
            {
                // Thrown inside the try, so an unknown prefix ends the same way as an unreachable
                // instance: not connected, and logged.
                if (string.IsNullOrEmpty(SqlCategoryPrefix))
                    throw new InvalidOperationException("the perfmon name of the SQL instance is not known yet");
                // The category name joins the prefix and the object with a colon, as in
                // SQLServer:Databases or MSSQL$NAME:Databases.
                DatabaseDataCollectionArray = ReadCategory(SqlCategoryPrefix + ":Databases");
                var replicaCategory = SqlCategoryPrefix + ":Availability Replica";
                // A machine without that category gets null instead of a failure, so the Databases
                // counters alone still count as connected.
                AvailabilityReplicaDataCollectionArray = PerformanceCounterCategory.Exists(replicaCategory, _machineName)
                    ? ReadCategory(replicaCategory)
                    : null;
                SqlCountersConnected = true;
            }
            catch (Exception ex)
            {
                SqlCountersConnected = false;
                logger.Warn("Perfmon SQL counters of " + _machineName + " not read: " + ex.Message);
            }
        }

        /// <summary>
        /// Sorted by name so that the drive lists come out in the same order from one refresh to
        /// the next.
        /// </summary>
        private IEnumerable<string> Instances(string category)
        {
            return new PerformanceCounterCategory(category, _machineName).GetInstanceNames().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// The key joins category, counter and instance, so each drive's counter is created once
        /// and then reused. For calculated counters such as Disk Reads/sec, NextValue returns 0 on
        /// its first call and afterwards the rate since the previous call, so a newly seen drive
        /// shows zeros on its first refresh.
        /// </summary>
        private double Next(string category, string counter, string instance)
        {
            var key = category + "|" + counter + "|" + instance;
            PerformanceCounter performanceCounter;
            if (!_driveCounters.TryGetValue(key, out performanceCounter))
            {
                performanceCounter = new PerformanceCounter(category, counter, instance, _machineName);
                _driveCounters[key] = performanceCounter;
            }
            return performanceCounter.NextValue();
        }

        /// <summary>
        /// ReadCategory takes one snapshot of raw values for every counter and instance, keyed by
        /// counter name. The values are copied into an array holding one InstanceDataCollection per
        /// counter, each keyed by instance name, and no rates are computed.
        /// </summary>
        private InstanceDataCollection[] ReadCategory(string category)
        {
            var collections = new PerformanceCounterCategory(category, _machineName).ReadCategory();
            var array = new InstanceDataCollection[collections.Count];
            collections.Values.CopyTo(array, 0);
            return array;
        }
    }
}
