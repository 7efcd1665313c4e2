using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The perfmon counters read from the machine of a monitored SQL Server: its drives, and the
    /// per-database and availability replica counters of its SQL instance.
    /// </summary>
    public class PerfmonCounterSet
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public PerfmonCounterSet()
        {
            LogicalDrives = new List<LogicalDriveCounterInfo>();
            PhysicalDrives = new List<PhysicalDriveCounterInfo>();
        }

        public bool ServerCountersConnected { get; set; }
        public bool SqlCountersConnected { get; set; }
        public List<LogicalDriveCounterInfo> LogicalDrives { get; set; }
        public List<PhysicalDriveCounterInfo> PhysicalDrives { get; set; }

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
        /// Reads every counter again.
        /// </summary>
        public void Refresh()
        {
            throw new NotImplementedException();
        }
    }
}
