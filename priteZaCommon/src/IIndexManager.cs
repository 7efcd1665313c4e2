using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
using NLog;

namespace priteZaCommon
{
    /// <summary>
    /// Index maintenance service; Dispose is part of the contract, so callers owning an instance
    /// should dispose it.
    /// </summary>
    public interface IIndexManager : IDisposable
    {
        /// <summary>
        ///     The working folder that holds the maintenance jobs' logs and states.
        /// </summary>
        string JobsFolder { get; set; }

        /// <summary>
        ///     Gets the index information: the list and state of the indexes on SQL Server and Azure.
        /// </summary>
        /// <returns></returns>
        Task<List<FragmentIndex>> GetIndexSchemas();

        /// <summary>
        /// Returns nothing; results arrive through the events declared below rather than a return
        /// value.
        /// </summary>
        void GetSqlServerIndexes(SqlServer ss);

        Task GetSqlDbSchema(SqlServer ss, string dbName);

        /// <summary>
        /// Server lists are supplied by the caller before index schemas can be gathered for them.
        /// </summary>
        void SetSqlServerList(List<SqlServer> servers);

        void SetAzureServerList(List<AzureServer> azureServers);

        /// <summary>
        /// Got the index and its analysis from SQL Server
        /// </summary>
        event EventHandler<FragmentIndexArgs> OnAnalyzedIndex;

        /// <summary>
        /// Raised as an index moves through processing, separately from whole-job status changes.
        /// </summary>
        event EventHandler<FragmentIndexArgs> OnIndexProcessingStatusChange;
        event EventHandler<IndexJobArgs> OnJobStatusChange;

        /// <summary>
        ///     Job history loaded
        /// </summary>
        event EventHandler<IndexJobArgs> OnLoadedJobHistory;
        /// <summary>
        ///     The event signals the need to update the count of indexes
        /// </summary>
        event EventHandler<TotalIndexesArgs> OnTotalIndexesCountUpdated;

        /// <summary>
        /// Raised when GetSqlDbSchema has loaded a database schema.
        /// </summary>
        event EventHandler<GotDbSchemaArgs> OnGotDbSchema;

    /// <summary>
    ///     Analyze the specified index
    /// </summary>
    /// <param name="index">The index to analyze.</param>
        Task<FragmentIndex> AnalIndex(FragmentIndex index, string JobId);

        /// <summary>
        /// Defragments the specified index
        /// </summary>
        /// <param name="index">The index required for defragmentation.</param>
        /// <param name="defragType">Defrag action type</param>
        Task<FragmentIndex> DefragmentIndex(FragmentIndex index, DefragActionType defragType);

        /// <summary>
        /// Runs defragmentation under the given job state; StopManualDefragIndex takes the same job
        /// id to halt it.
        /// </summary>
        Task<FragmentIndex> ManualDefragIndex(FragmentIndex index, IndexJobState state);
        Task<FragmentIndex> AnalSingleIndex(FragmentIndex index);

        /// <summary>
        /// Stops only the manual defragmentation started for this job id.
        /// </summary>
        void StopManualDefragIndex(string jobId);

        /// <summary>
        /// Request to stop analyzing indexes
        /// </summary>
        void RequestStopAnal(string jobId);

        /// <summary>
        ///     Load Defrag jobs list
        /// </summary>
        List<IndexJob> LoadIndexJobs();

        IndexJob LoadJobHistory(IndexJob job);

        /// <summary>
        /// Reads one execution log file kept for the job under JobsFolder.
        /// </summary>
        string GetJobExecutionLogContent(string jobId, string fileName);

        void DeleteJob(IndexJob job);

        void RunJob(IndexJob job);

        void CancelJob(IndexJob job);

        /// <summary>
        /// Cancels outstanding queries without naming a job.
        /// </summary>
        void CancelQueries();

        void SaveJob(IndexJob job);

        // Request the usage statistics of the specified indexes
        Task<List<IndexUsageStat>> RequestIndexCurrentUsageAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql);

        /// <summary>
        /// Total usage, as opposed to the current usage returned by the method above.
        /// </summary>
        Task<List<IndexUsageStat>> RequestIndexTotalUsageAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql);

        // Request index partitions assigned to the specified indexes
        Task<List<FragmentIndex>> RequestIndexPartitionsListAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql);

        Task<List<IndexMissing>> RequestIndexMissingAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql);

        Task<List<IndexUnused>> RequestIndexUnusedAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql);

        /// <summary>
        /// Keyed by database name with the number of missing indexes found in each.
        /// </summary>
        Task<Dictionary<string, int>> RequestSqlServerMissingIndexDbCounts(SqlServer sqlServer);

        Task<Dictionary<string, int>> RequestSqlServerUnusedIndexDbCounts(SqlServer sqlServer);
    }
}
