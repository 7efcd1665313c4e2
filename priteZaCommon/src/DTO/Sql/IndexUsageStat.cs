/*
 * Carries how one index has been used since its usage counters last started.
 */
using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// Reads, seeks, scans, lookups and updates of one index, from sys.dm_db_index_usage_stats.
    /// </summary>
    public class IndexUsageStat
    {
        /// <summary>
        /// ObjectId and IndexId identify the index within its database; the names are for display.
        /// </summary>
        public int ObjectId { get; set; }
        public int IndexId { get; set; }
        public string Schema { get; set; }
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public string Description { get; set; }
        public long TotalUserOperations { get; set; }
        public long UserSeeks { get; set; }
        public long UserScans { get; set; }
        public long UserLookups { get; set; }
        public long UserUpdates { get; set; }
        /// <summary>
        /// Null when the index has not had that kind of use since its counters started.
        /// </summary>
        public DateTime? LastUserSeek { get; set; }
        public DateTime? LastUserScan { get; set; }
        public DateTime? LastUserLookup { get; set; }
        public DateTime? LastUserUpdate { get; set; }
    }
}
