using System;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// Server-wide figures of the PostgreSQL server's last sample; the per-second rates compare it
    /// with the sample before (null on the first).
    /// </summary>
    public class PgMetrics
    {
        public DateTime SampleTime { get; set; }
        public DateTime ServerStartTime { get; set; }
        public int Connections { get; set; }
        public int ActiveSessions { get; set; }
        public int IdleInTransactionSessions { get; set; }
        public int BlockedSessions { get; set; }
        public long Deadlocks { get; set; }
        public double? CacheHitPc { get; set; }
        public double? CommitsPerSec { get; set; }
        public double? RollbacksPerSec { get; set; }
        public double? BlocksReadPerSec { get; set; }
    }
}
