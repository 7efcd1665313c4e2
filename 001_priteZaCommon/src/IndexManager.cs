using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// Index analysis, defragmentation and saved maintenance jobs over the monitored servers. Jobs
    /// and their execution logs are kept under JobsFolder. The service calls the SQL Server
    /// names (AnalSqlServerIndex, GetSqlServerMissingIndexDbCounts, ...); the IIndexManager names
    /// are explicit implementations that forward to them, so each job has one body.
    /// </summary>
    public class IndexManager : IIndexManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly TelemetryClient _telemetry;
        private readonly object _serverListsLock = new object();
        private List<SqlServer> _sqlServers = new List<SqlServer>();
        private List<AzureServer> _azureServers = new List<AzureServer>();
        private List<PgServer> _pgServers = new List<PgServer>();
        private List<MySqlServer> _mySqlServers = new List<MySqlServer>();

        /// <summary>
        /// Creates jobsFolder if it is missing; a failure there is logged, and the folder is tried
        /// again when a job is first saved.
        /// </summary>
        public IndexManager(string jobsFolder, TelemetryClient telemetry)
        {
            JobsFolder = jobsFolder;
            _telemetry = telemetry;
            try
            {
                Directory.CreateDirectory(jobsFolder);
                logger.Info("Index jobs folder: " + jobsFolder);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Could not create the index jobs folder " + jobsFolder);
            }
        }

        public string JobsFolder { get; set; }

        public event EventHandler<FragmentIndexArgs> OnAnalyzedIndexIndex;
        public event EventHandler<FragmentIndexArgs> OnIndexProcessingStatusChange;
        public event EventHandler<IndexJobArgs> OnJobStatusChange;
        public event EventHandler<IndexJobArgs> OnLoadedJobHistory;
        public event EventHandler<TotalIndexesArgs> OnTotalIndexesCountUpdated;
        public event EventHandler<GotDbSchemaArgs> OnGotDbSchema;

        #region server lists

        /// <summary>
        /// Replaces the SQL Servers the manager can reach; null means none.
        /// </summary>
        public void SetSqlServerList(List<SqlServer> servers)
        {
            lock (_serverListsLock)
            {
                _sqlServers = servers == null ? new List<SqlServer>() : new List<SqlServer>(servers);
            }
        }

        public void SetAzureServerList(List<AzureServer> azlist)
        {
            lock (_serverListsLock)
            {
                _azureServers = azlist == null ? new List<AzureServer>() : new List<AzureServer>(azlist);
            }
        }

        public void SetPgServerList(List<PgServer> servers)
        {
            lock (_serverListsLock)
            {
                _pgServers = servers == null ? new List<PgServer>() : new List<PgServer>(servers);
            }
        }

        public void SetMySqlServerList(List<MySqlServer> servers)
        {
            lock (_serverListsLock)
            {
                _mySqlServers = servers == null ? new List<MySqlServer>() : new List<MySqlServer>(servers);
            }
        }

        #endregion

        #region schemas

        /// <summary>
        /// The index partitions of every database of the known servers.
        /// </summary>
        public Task<List<FragmentIndex>> GetIndexSchemas()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Starts collecting the indexes of every database of ss; the results arrive through
        /// OnGotDbSchema and OnTotalIndexesCountUpdated.
        /// </summary>
        public void GetSqlServerIndexes(SqlServer ss)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Loads the index partitions of one database and raises OnGotDbSchema with them.
        /// accessToken, when given, is set on the connection (Azure AD); null uses the
        /// connection string's own credentials.
        /// </summary>
        public Task GetSqlDbSchema(string connectionString, string dbName, string serverName, InstanceType instanceType, string accessToken)
        {
            throw new NotImplementedException();
        }

        Task IIndexManager.GetSqlDbSchema(SqlServer ss, string dbName)
        {
            return GetSqlDbSchema(ss.ConnectionString, dbName, ss.Name, InstanceType.SqlServer, null);
        }

        #endregion

        #region analysis and defragmentation

        /// <summary>
        /// Reads the fragmentation of one index partition under the job jobId; raises
        /// OnAnalyzedIndexIndex.
        /// </summary>
        public Task<FragmentIndex> AnalSqlServerIndex(FragmentIndex index, string jobId)
        {
            throw new NotImplementedException();
        }

        Task<FragmentIndex> IIndexManager.AnalIndex(FragmentIndex index, string JobId)
        {
            return AnalSqlServerIndex(index, JobId);
        }

        public Task<FragmentIndex> AnalSingleIndex(FragmentIndex index)
        {
            throw new NotImplementedException();
        }

        public Task<FragmentIndex> DefragmentSqlServerIndex(FragmentIndex index, DefragActionType defragType)
        {
            throw new NotImplementedException();
        }

        Task<FragmentIndex> IIndexManager.DefragmentIndex(FragmentIndex index, DefragActionType defragType)
        {
            return DefragmentSqlServerIndex(index, defragType);
        }

        /// <summary>
        /// Defragments one index partition under state; StopManualDefragIndex(state.JobId) stops
        /// it.
        /// </summary>
        public Task<FragmentIndex> ManualDefragSqlServerIndex(FragmentIndex index, IndexJobState state)
        {
            throw new NotImplementedException();
        }

        Task<FragmentIndex> IIndexManager.ManualDefragIndex(FragmentIndex index, IndexJobState state)
        {
            return ManualDefragSqlServerIndex(index, state);
        }

        public void StopManualDefragIndex(string jobId)
        {
            throw new NotImplementedException();
        }

        public void RequestStopAnal(string jobId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Cancels the manager's running queries, whatever job they belong to.
        /// </summary>
        public void CancelQueries()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region jobs

        public List<IndexJob> LoadIndexJobs()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns job with History filled from its saved runs; raises OnLoadedJobHistory.
        /// </summary>
        public IndexJob LoadJobHistory(IndexJob job)
        {
            throw new NotImplementedException();
        }

        public string GetJobExecutionLogContent(string jobId, string fileName)
        {
            throw new NotImplementedException();
        }

        public void SaveJob(IndexJob job)
        {
            throw new NotImplementedException();
        }

        public void DeleteJob(IndexJob job)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Starts the job in the background; its progress arrives through OnJobStatusChange.
        /// </summary>
        public void RunJob(IndexJob job)
        {
            throw new NotImplementedException();
        }

        public void CancelJob(IndexJob job)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region index usage of one database

        public Task<List<IndexUsageStat>> RequestIndexCurrentUsageAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            throw new NotImplementedException();
        }

        public Task<List<IndexUsageStat>> RequestIndexTotalUsageAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            throw new NotImplementedException();
        }

        public Task<List<FragmentIndex>> RequestIndexPartitionsListAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            throw new NotImplementedException();
        }

        public Task<List<IndexMissing>> RequestIndexMissingAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            throw new NotImplementedException();
        }

        public Task<List<IndexUnused>> RequestIndexUnusedAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region server-wide index counts

        /// <summary>
        /// The number of missing indexes in each database of sqlServer, by database name.
        /// </summary>
        public Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }

        Task<Dictionary<string, int>> IIndexManager.RequestSqlServerMissingIndexDbCounts(SqlServer sqlServer)
        {
            return GetSqlServerMissingIndexDbCounts(sqlServer);
        }

        /// <summary>
        /// The number of unused indexes in each database of sqlServer, by database name.
        /// </summary>
        public Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }

        Task<Dictionary<string, int>> IIndexManager.RequestSqlServerUnusedIndexDbCounts(SqlServer sqlServer)
        {
            return GetSqlServerUnusedIndexDbCounts(sqlServer);
        }

        /// <summary>
        /// The missing indexes of sqlServer summed per table over all its databases, highest
        /// impact first.
        /// </summary>
        public Task<List<IndexMissing>> GetSqlServerTopMissingIndexSummary(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The single missing indexes of sqlServer with the highest impact, over all its
        /// databases.
        /// </summary>
        public Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }

        #endregion

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
