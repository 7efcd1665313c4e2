using System;

namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// Server-wide metrics of the MySQL or MariaDB server from its last sample. The rates are
    /// per second since the previous sample, 0 in the first.
    /// </summary>
    public class MySqlMetrics
    {
        public DateTime SampleTime { get; set; }
        public long UptimeSecs { get; set; }
        public long ThreadsConnected { get; set; }
        public long ThreadsRunning { get; set; }
        public double QueriesPerSec { get; set; }
        public double SlowQueriesPerSec { get; set; }
        public double BytesReceivedPerSec { get; set; }
        public double BytesSentPerSec { get; set; }

        /// <summary>
        /// The share of InnoDB buffer pool read requests since the previous sample that did not
        /// read from disk, in percent; 100 when there were none.
        /// </summary>
        public double BufferPoolHitPc { get; set; }
    }
}
