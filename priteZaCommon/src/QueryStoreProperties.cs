/*
 * Carries one database's Query Store options and state as plain settable properties, with no logic
 * of its own.
 */
namespace priteZaCommon
{
    /// <summary>
    /// The Query Store settings and state of one database, from
    /// sys.database_query_store_options.
    /// </summary>
    public class QueryStoreProperties
    {
        public string DbName { get; set; }
        public string ActualState { get; set; }
        /// <summary>
        /// DesiredState is what was asked for and ActualState is what SQL Server reports; they
        /// differ when, for example, the store has gone read-only, and ReadOnlyReason then holds
        /// the server's code.
        /// </summary>
        public string DesiredState { get; set; }
        public int ReadOnlyReason { get; set; }
        public long CurrentStorageSizeMb { get; set; }
        public long MaxStorageSizeMb { get; set; }
        public long FlushIntervalSeconds { get; set; }
        public long IntervalLengthMinutes { get; set; }
        public long StaleQueryThresholdDays { get; set; }
        public long MaxPlansPerQuery { get; set; }
        public string QueryCaptureMode { get; set; }
        public string SizeBasedCleanupMode { get; set; }
        public string WaitStatsCaptureMode { get; set; }
    }
}
