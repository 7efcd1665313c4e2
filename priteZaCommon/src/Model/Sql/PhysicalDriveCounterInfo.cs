/*
 * A plain holder for the last sample of one disk's PhysicalDisk counter values, with one double
 * per counter and the disk's instance name in Name. It has no behaviour of its own, so every value
 * is exactly what the code that fills it assigned.
 */
namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The last sample of the PhysicalDisk perfmon counters of one disk of a server machine.
    /// </summary>
    public class PhysicalDriveCounterInfo
    {
        public string Name { get; set; }
        public double AvgDiskBytesRead { get; set; }
        public double AvgDiskBytesWrite { get; set; }
        public double AvgDiskQueueLength { get; set; }
        public double AvgDiskSecRead { get; set; }
        public double AvgDiskSecWrite { get; set; }
        public double CurrentDiskQueueLength { get; set; }
        public double DiskBytesReadSec { get; set; }
        public double DiskBytesWriteSec { get; set; }
        public double DiskReadsSec { get; set; }
        public double DiskTransfersSec { get; set; }
        public double DiskWritesSec { get; set; }
        public double PcDiskReadTime { get; set; }
        public double PcDiskTime { get; set; }
        public double PcDiskWriteTime { get; set; }
    }
}
