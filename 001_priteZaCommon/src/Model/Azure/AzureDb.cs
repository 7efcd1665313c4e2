using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// One database of an Azure SQL logical server and what was last read from it. Its instance
    /// name is "server::db" (TVIHelper.AzInstanceSeparator).
    /// </summary>
    public class AzureDb
    {
        public string Name { get; set; }

        /// <summary>
        /// "server::db".
        /// </summary>
        public string FullyQualifiedDbName { get; set; }

        /// <summary>
        /// The name under which the clients know this database: "server::db".
        /// </summary>
        public string InstanceName { get; set; }

        public string ConnectionString { get; set; }
        public AzureServer ParentAzureServer { get; set; }
        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }
        public string SqlConnectionErrorMessage { get; set; }

        public string ServiceTier { get; set; }
        public string ServiceObjective { get; set; }
        public string ElasticPoolName { get; set; }
        public int DtuLimit { get; set; }
        public int CoreCount { get; set; }
        public double AzureAllocatedStorageMb { get; set; }
        public double AzureStorageMb { get; set; }
        public long LogFilesUsedSizeKb { get; set; }

        public bool HasViewDatabaseState { get; set; }
        public bool HasViewDefinition { get; set; }
        public bool HasAlterEventSession { get; set; }
        public bool HasKillDatabaseConnection { get; set; }

        /// <summary>
        /// sys.databases state_desc.
        /// </summary>
        public string PropStateDesc { get; set; }

        /// <summary>
        /// sys.databases user_access_desc.
        /// </summary>
        public string AccessLevel { get; set; }

        public string Collation { get; set; }
        public int CompatibilityLevel { get; set; }

        /// <summary>
        /// sys.databases snapshot_isolation_state_desc.
        /// </summary>
        public string SnapshotIsolation { get; set; }

        /// <summary>
        /// sys.databases log_reuse_wait_desc.
        /// </summary>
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

        /// <summary>
        /// True on the samples that also run the once-a-minute queries.
        /// </summary>
        public bool ExecuteEveryMinuteQueries { get; set; }

        public bool IncludeQueryFullQueryText { get; set; }

        /// <summary>
        /// The latest resource counters of the database (sys.dm_db_resource_stats), by counter name.
        /// </summary>
        public Dictionary<string, double> PointInTimeCountersDictionary { get; set; } = new Dictionary<string, double>();

        public List<WaitTotal> ListTotalWaits { get; set; } = new List<WaitTotal>();
        public List<WaitChange> ListCurrentWaits { get; set; } = new List<WaitChange>();
        public List<SessionRequest> SessionRequests { get; set; } = new List<SessionRequest>();

        /// <summary>
        /// The database's row of sys.databases, read by column name.
        /// </summary>
        public DataTable DbProperties { get; set; } = new DataTable();

        /// <summary>
        /// Space used and reserved by the database (dbname, size, unallocated_mb, reserved_mb,
        /// data_mb, index_mb, unused_mb); locked while it is read or replaced.
        /// </summary>
        public DataTable DbStorage { get; set; } = new DataTable();

        public ExEvents ExEvents { get; set; }

        /// <summary>
        /// Null until GetProps has read the query store state.
        /// </summary>
        public QueryStore QueryStore { get; set; }

        public AzureDbSessionActivity SqlSessionActivity { get; set; }

        public Task RefreshSessionsAsync(bool includeText)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Kills one session and returns the outcome as text.
        /// </summary>
        public Task<string> KillSession(int spid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The database-level permissions of the login, by permission name.
        /// </summary>
        public Task<Dictionary<string, bool>> GetPermissions()
        {
            throw new NotImplementedException();
        }

        public Task<List<Deadlock>> GetDeadLocks(int count)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs a query and returns its first value as text.
        /// </summary>
        public Task<string> ExecuteScalarQuery(string sql, int timeoutSecs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the database properties, including the query store state into QueryStore.
        /// </summary>
        public void GetProps()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Makes the next sample read everything again.
        /// </summary>
        public void MarkAsNeedsRefreshing()
        {
            throw new NotImplementedException();
        }
    }
}
