/*
 * Carries one database's cumulative PostgreSQL statistics as plain properties. The counts only
 * grow until a reset, so rates come from the difference between two snapshots.
 */
using System;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One database's row of pg_stat_database (counters since its statistics were reset).
    /// </summary>
    public class PgStatDatabase
    {
        public string DatName { get; set; }
        public int NumBackends { get; set; }
        public long XactCommit { get; set; }
        public long XactRollback { get; set; }
        public long BlksRead { get; set; }
        public long BlksHit { get; set; }
        public long TupReturned { get; set; }
        public long TupFetched { get; set; }
        public long TupInserted { get; set; }
        public long TupUpdated { get; set; }
        public long TupDeleted { get; set; }
        public long Conflicts { get; set; }
        public long TempFiles { get; set; }
        public long TempBytes { get; set; }
        public long Deadlocks { get; set; }
        /// <summary>
        /// Time spent reading and writing blocks, in milliseconds. These stay zero unless the
        /// server times I/O.
        /// </summary>
        public double BlkReadTime { get; set; }
        public double BlkWriteTime { get; set; }
        /// <summary>
        /// Null when the statistics were never reset.
        /// </summary>
        public DateTime? StatsReset { get; set; }
    }
}
