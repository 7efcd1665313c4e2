/*
 * Holds one Azure SQL database's sample as plain settable properties with no logic of its own.
 * They run in groups: the database's identity and connection outcome, its service tier and storage
 * figures, permission flags, database options, and then the sampled counters, waits, requests,
 * files, deadlocks and alerts.
 */
using System.Collections.Generic;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The state of one monitored Azure SQL database, as the service last built it and sends it to
    /// the clients.
    /// </summary>
    public class AzureDbStatusResponse : ServerResponse
    {
        public string ServerName { get; set; }
        public string DbName { get; set; }
        public string UserName { get; set; }
        public bool ServerFound { get; set; }
        public bool IsLicensed { get; set; }
        public string SqlConnectionErrorMessage { get; set; }

        /// <summary>
        /// Seconds between samples, the parent server's.
        /// </summary>
        public int RefreshInterval { get; set; }

        /// <summary>
        /// Memory used by the service process, in MB.
        /// </summary>
        public string elbeRiaMemoryMb { get; set; }

        /// <summary>
        /// Tier, objective and pool name are text. DtuLimit and CoreCount are ints, so a value that
        /// was never set reads as 0.
        /// </summary>
        public string ServiceTier { get; set; }
        public string ServiceObjective { get; set; }
        public string ElasticPoolName { get; set; }
        public int DtuLimit { get; set; }
        public int CoreCount { get; set; }
        public double AzureAllocatedStorageMb { get; set; }
        public double AzureStorageMb { get; set; }
        public long LogFilesUsedSizeKb { get; set; }

        /// <summary>
        /// One flag per permission. An unset flag reads false by the bool default, just like a
        /// permission that is missing.
        /// </summary>
        public bool HasViewDatabaseState { get; set; }
        public bool HasViewDefinition { get; set; }
        public bool HasAlterEventSession { get; set; }
        public bool HasKillDatabaseConnection { get; set; }
        public bool HasViewServerPerformanceState { get; set; }

        /// <summary>
        /// Database options and states. Each bool defaults to false, so an option that was never
        /// read looks the same as one that is off.
        /// </summary>
        public string PropStateDesc { get; set; }
        public string AccessLevel { get; set; }
        public string Collation { get; set; }
        public int CompatibilityLevel { get; set; }
        public string SnapshotIsolation { get; set; }
        public string LogReuseWait { get; set; }
        public bool AutoCreateStats { get; set; }
        public bool AutoUpdateStats { get; set; }
        public bool AutoUpdateStatsAsync { get; set; }
        public bool AnsiNullDefault { get; set; }
        public bool AnsiNulls { get; set; }
        public bool AnsiPadding { get; set; }
        public bool AnsiWarnings { get; set; }
        public bool ArithAbort { get; set; }
        public bool ConcatNullYieldsNull { get; set; }
        public bool NumericRoundAbort { get; set; }
        public bool QuotedIdentifier { get; set; }
        public bool FulltextEnabled { get; set; }
        public bool Published { get; set; }
        public bool Subscribed { get; set; }
        public bool MergePublished { get; set; }
        public bool Distributor { get; set; }
        public bool SyncWithBackup { get; set; }
        public bool BrokerEnabled { get; set; }
        public bool ReadOnly { get; set; }

        public bool ExecuteEveryMinuteQueries { get; set; }
        /// <summary>
        /// This dictionary and the wait lists have no initializer, so each stays null until the
        /// service assigns it. A reader must check for null before enumerating.
        /// </summary>
        public Dictionary<string, double> PointInTimeCountersDictionary { get; set; }
        public List<WaitTotal> Waits { get; set; }
        public List<WaitChange> CurrentWaits { get; set; }

        /// <summary>
        /// Filled instead of BasicRequests on every-minute samples or when full query text is on.
        /// </summary>
        public List<SessionRequest> SessionRequests { get; set; }

        /// <summary>
        /// The short form of the session requests, sent on the other samples.
        /// </summary>
        public List<BasicRequest> BasicRequests { get; set; }

        /// <summary>
        /// These lists also start null. New ones are never created here, so a sample that leaves
        /// one unset sends null rather than an empty list.
        /// </summary>
        public List<BasicFile> BasicFileIo { get; set; }
        public List<Deadlock> NewDeadlocks { get; set; }
        public List<ServerProcess> Processes { get; set; }
        public List<Request> Requests { get; set; }
        public List<DbProperties> DbProperties { get; set; }
        public List<DbStorage> DbStorage { get; set; }
        /// <summary>
        /// Unlike CurrentAlerts in MySqlServerStatusResponse, this starts as null, not as an empty
        /// list.
        /// </summary>
        public List<Alert> CurrentAlerts { get; set; }
    }
}
