/*
 * Carries these settings as plain strings, with no parsing or logic, so any numeric use must first
 * split the unit off the text.
 */
namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// Settings of a PostgreSQL server, each as SHOW reports it (text, with its unit where it has
    /// one, e.g. "128MB"). The model keeps one and the status response carries a copy.
    /// </summary>
    public class PgServerPropertiesDto
    {
        public string AutoVacuum { get; set; }
        public string AutoVacuumMaxWorkers { get; set; }
        /// <summary>
        /// A fraction of a table's rows, e.g. "0.2": autovacuum vacuums a table once its dead rows
        /// exceed threshold plus this fraction times its rows, so 50 + 0.2 × 1000 = 250.
        /// </summary>
        public string AutoVacuumVacuumScaleFactor { get; set; }
        public string AutoVacuumVacuumThreshold { get; set; }
        public string AutoVacuumWorkMem { get; set; }
        public string CheckpointTimeout { get; set; }
        public string ClientEncoding { get; set; }
        public string ClusterName { get; set; }
        public string DeadlockTimeout { get; set; }
        public string EffectiveCacheSize { get; set; }
        public string LockTimeout { get; set; }
        public string LogTimezone { get; set; }
        public string MaintenanceDb { get; set; }
        public string MaintenanceWorkMem { get; set; }
        public string MaxConnections { get; set; }
        public string MaxWalSize { get; set; }
        public string Port { get; set; }
        public string ServerEncoding { get; set; }
        public string ServerVersion { get; set; }
        public string SharedBuffers { get; set; }
        /// <summary>
        /// A comma-separated list of library names, empty when none are preloaded.
        /// </summary>
        public string SharedPreloadLibraries { get; set; }
        /// <summary>
        /// "on" or "off", as SHOW prints booleans.
        /// </summary>
        public string Ssl { get; set; }
        /// <summary>
        /// "0" means no limit, as it does for LockTimeout.
        /// </summary>
        public string StatementTimeout { get; set; }
        public string SynchronousCommit { get; set; }
        public string TempBuffers { get; set; }
        public string TrackActivityQuerySize { get; set; }
        public string TransactionIsolation { get; set; }
        public string WalBuffers { get; set; }
        public string WalCompression { get; set; }
        public string WorkMem { get; set; }
    }
}
