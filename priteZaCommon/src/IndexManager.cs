using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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

        /// <summary>
        /// Each job has its folder under JobsFolder, named by its JobId: the job in this file,
        /// and per run the run's state (RunId.json) and its execution log (RunId.log).
        /// </summary>
        private const string JobFileName = "job.json";

        private const int AnalysisTimeoutSecs = 1200;

        private readonly TelemetryClient _telemetry;
        private readonly object _serverListsLock = new object();
        private List<SqlServer> _sqlServers = new List<SqlServer>();
        private List<AzureServer> _azureServers = new List<AzureServer>();
        private List<PgServer> _pgServers = new List<PgServer>();
        private List<MySqlServer> _mySqlServers = new List<MySqlServer>();

        private readonly object _jobFilesLock = new object();

        /// <summary>
        /// The job runs under way, by JobId.
        /// </summary>
        private readonly ConcurrentDictionary<string, IndexJobState> _runningJobs = new ConcurrentDictionary<string, IndexJobState>();

        /// <summary>
        /// The manual defragmentations, by the JobId the client gave them.
        /// </summary>
        private readonly ConcurrentDictionary<string, IndexJobState> _manualDefrags = new ConcurrentDictionary<string, IndexJobState>();

        /// <summary>
        /// The job ids whose analysis RequestStopAnal stopped.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _stoppedAnalyses = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The commands running now, with the job id they run for (empty for none).
        /// </summary>
        private readonly ConcurrentDictionary<SqlCommand, string> _runningCommands = new ConcurrentDictionary<SqlCommand, string>();

        /// <summary>
        /// The index partitions loaded by GetSqlDbSchema, by server and database.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<FragmentIndex>> _dbSchemas = new ConcurrentDictionary<string, List<FragmentIndex>>();

        private readonly Timer _scheduleTimer;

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

            _scheduleTimer = new Timer(state => RunDueJobs(DateTime.Now), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        public string JobsFolder { get; set; }

        public event EventHandler<FragmentIndexArgs> OnAnalyzedIndex;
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

        public void SetAzureServerList(List<AzureServer> azureServers)
        {
            lock (_serverListsLock)
            {
                _azureServers = azureServers == null ? new List<AzureServer>() : new List<AzureServer>(azureServers);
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

        /// <summary>
        /// The connection string to the database of an index: that of the SQL Server named
        /// serverName with dbName as its catalog, or that of the Azure database. Throws when the
        /// manager does not know the server or the database.
        /// </summary>
        private string GetDbConnectionString(string serverName, string dbName, InstanceType instanceType)
        {
            lock (_serverListsLock)
            {
                if (instanceType == InstanceType.AzureSqlDatabase)
                {
                    var azureDb = _azureServers.FirstOrDefault(s => s.Name == serverName)?.ChildAzureDbs.FirstOrDefault(d => d.Name == dbName);
                    if (azureDb == null)
                        throw new InvalidOperationException("The Azure database " + serverName + " - " + dbName + " is not monitored");
                    return azureDb.ConnectionString;
                }

                var sqlServer = _sqlServers.FirstOrDefault(s => s.Name == serverName);
                if (sqlServer == null)
                    throw new InvalidOperationException("The SQL Server " + serverName + " is not monitored");
                return new SqlConnectionStringBuilder(sqlServer.ConnectionString) { InitialCatalog = dbName }.ConnectionString;
            }
        }

        #endregion

        #region running commands

        /// <summary>
        /// Runs sql on its own connection and returns its rows. While it runs the command can be
        /// cancelled by CancelQueries, or by the stop and cancel calls of jobId.
        /// </summary>
        private async Task<DataTable> ExecuteAsync(string connectionString, string sql, string jobId, int timeoutSecs, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeoutSecs })
                {
                    cmd.Parameters.AddRange(parameters);
                    _runningCommands[cmd] = jobId ?? "";
                    try
                    {
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            var dt = new DataTable();
                            dt.Load(reader);
                            return dt;
                        }
                    }
                    finally
                    {
                        string removed;
                        _runningCommands.TryRemove(cmd, out removed);
                    }
                }
            }
        }

        private void CancelCommands(string jobId)
        {
            foreach (var running in _runningCommands.ToList())
            {
                if (jobId == null || running.Value == jobId)
                {
                    try
                    {
                        running.Key.Cancel();
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Cancelling an index command");
                    }
                }
            }
        }

        /// <summary>
        /// [schema].[table] with each part quoted as QUOTENAME does.
        /// </summary>
        private static string QuotedTable(FragmentIndex index)
        {
            return Quote(index.Schema) + "." + Quote(index.TableName);
        }

        private static string Quote(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        #endregion

        #region schemas

        /// <summary>
        /// The index partitions of every database whose schema the manager has loaded.
        /// </summary>
        public Task<List<FragmentIndex>> GetIndexSchemas()
        {
            return Task.FromResult(_dbSchemas.Values.SelectMany(l => l).ToList());
        }

        /// <summary>
        /// Starts collecting the indexes of every database of ss; the results arrive through
        /// OnGotDbSchema and OnTotalIndexesCountUpdated.
        /// </summary>
        public void GetSqlServerIndexes(SqlServer ss)
        {
            Task.Run(async () =>
            {
                try
                {
                    var dbs = await ExecuteAsync(ss.ConnectionString, "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name", null, AnalysisTimeoutSecs);
                    foreach (DataRow row in dbs.Rows)
                    {
                        string dbName = row.Field<string>("name");
                        var cs = new SqlConnectionStringBuilder(ss.ConnectionString) { InitialCatalog = dbName }.ConnectionString;
                        await GetSqlDbSchema(cs, dbName, ss.Name, InstanceType.SqlServer, null);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "GetSqlServerIndexes " + ss.Name);
                }
            });
        }

        /// <summary>
        /// Loads the index partitions of one database through the Indexes model
        /// and raises OnGotDbSchema with them, then OnTotalIndexesCountUpdated. The model reads
        /// with the connection string's own credentials; no caller passes an accessToken. A
        /// failed read throws.
        /// </summary>
        public async Task GetSqlDbSchema(string connectionString, string dbName, string serverName, InstanceType instanceType, string accessToken)
        {
            var indexes = new Indexes(dbName, connectionString);
            Exception error = null;
            indexes.ExceptionEmitted += (s, e) => error = e.Exception;
            var list = (await indexes.PopulateIndexPartitionsList()).ToList();
            if (error != null)
                throw error;

            foreach (var index in list)
            {
                index.ServerName = serverName;
                index.DbName = dbName;
                index.InstanceType = instanceType;
            }

            _dbSchemas[serverName + "|" + dbName] = list;
            OnGotDbSchema?.Invoke(this, new GotDbSchemaArgs { Indexes = list });
            OnTotalIndexesCountUpdated?.Invoke(this, new TotalIndexesArgs { TotalIndexes = _dbSchemas.Values.Sum(l => l.Count) });
        }

        Task IIndexManager.GetSqlDbSchema(SqlServer ss, string dbName)
        {
            return GetSqlDbSchema(ss.ConnectionString, dbName, ss.Name, InstanceType.SqlServer, null);
        }

        #endregion

        #region analysis and defragmentation

        /// <summary>
        /// Reads the fragmentation of one index partition under the job jobId; raises
        /// OnAnalyzedIndex. After RequestStopAnal(jobId) the index is left unread, marked
        /// Stopped.
        /// </summary>
        public async Task<FragmentIndex> AnalSqlServerIndex(FragmentIndex index, string jobId)
        {
            if (jobId != null && _stoppedAnalyses.ContainsKey(jobId))
            {
                SetIndexStatus(index, "Stopped");
                return index;
            }

            SetIndexStatus(index, "Analysing");
            var sql = @"
                SELECT TOP (1) ips.avg_fragmentation_in_percent, ips.page_count
                FROM sys.indexes i
                CROSS APPLY sys.dm_db_index_physical_stats(DB_ID(), i.object_id, i.index_id, @partition, 'LIMITED') ips
                WHERE i.object_id = OBJECT_ID(QUOTENAME(@schema) + '.' + QUOTENAME(@table))
                  AND i.name = @index
                  AND ips.alloc_unit_type_desc = 'IN_ROW_DATA'";
            try
            {
                var cs = GetDbConnectionString(index.ServerName, index.DbName, index.InstanceType);
                var dt = await ExecuteAsync(cs, sql, jobId, AnalysisTimeoutSecs,
                    new SqlParameter("@partition", Math.Max(index.PartitionNum, 1)),
                    new SqlParameter("@schema", index.Schema ?? "dbo"),
                    new SqlParameter("@table", index.TableName ?? ""),
                    new SqlParameter("@index", index.IndexName ?? ""));
                if (dt.Rows.Count == 0)
                    throw new InvalidOperationException("Index " + index.IndexName + " on " + QuotedTable(index) + " not found in " + index.DbName);

                index.AvgFragmentationPc = Convert.ToDouble(dt.Rows[0]["avg_fragmentation_in_percent"]);
                index.PageCount = Convert.ToInt64(dt.Rows[0]["page_count"]);
                index.SizeMb = Math.Round(index.PageCount * 8m / 1024m, 2);
                index.AnalysedTime = DateTime.Now;
                index.ErrorMessage = null;
                SetIndexStatus(index, "Analysed");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Analysing " + index.IndexName + " on " + index.ServerName + " - " + index.DbName);
                index.ErrorMessage = ex.Message;
                SetIndexStatus(index, jobId != null && _stoppedAnalyses.ContainsKey(jobId) ? "Stopped" : "Failed");
            }

            OnAnalyzedIndex?.Invoke(this, new FragmentIndexArgs { Index = index });
            return index;
        }

        Task<FragmentIndex> IIndexManager.AnalIndex(FragmentIndex index, string JobId)
        {
            return AnalSqlServerIndex(index, JobId);
        }

        public Task<FragmentIndex> AnalSingleIndex(FragmentIndex index)
        {
            return AnalSqlServerIndex(index, null);
        }

        public Task<FragmentIndex> DefragmentSqlServerIndex(FragmentIndex index, DefragActionType defragType)
        {
            return Defragment(index, defragType, false, false, null);
        }

        Task<FragmentIndex> IIndexManager.DefragmentIndex(FragmentIndex index, DefragActionType defragType)
        {
            return DefragmentSqlServerIndex(index, defragType);
        }

        /// <summary>
        /// Defragments one index partition under state; StopManualDefragIndex(state.JobId) stops
        /// it.
        /// </summary>
        public async Task<FragmentIndex> ManualDefragSqlServerIndex(FragmentIndex index, IndexJobState state)
        {
            var running = _manualDefrags.GetOrAdd(state.JobId, state);
            if (running.IsCancelRequested)
            {
                SetIndexStatus(index, "Stopped");
                return index;
            }

            try
            {
                running.CurrentIndex = index.IndexName;
                return await Defragment(index, state.DefragAction, false, false, state);
            }
            finally
            {
                running.IndexesDone++;
            }
        }

        Task<FragmentIndex> IIndexManager.ManualDefragIndex(FragmentIndex index, IndexJobState state)
        {
            return ManualDefragSqlServerIndex(index, state);
        }

        /// <summary>
        /// ALTER INDEX ... REORGANIZE or REBUILD on the index's partition (the whole index when it
        /// is not partitioned); online and the statistics update as a job asks. Marks the index
        /// Defragmented, or Failed (Stopped when state was cancelled) with its error.
        /// </summary>
        private async Task<FragmentIndex> Defragment(FragmentIndex index, DefragActionType action, bool online, bool updateStatistics, IndexJobState state)
        {
            var sql = "ALTER INDEX " + Quote(index.IndexName) + " ON " + QuotedTable(index);
            bool partitioned = !string.IsNullOrEmpty(index.PartitionFunction);
            if (action == DefragActionType.Rebuild)
            {
                sql += " REBUILD" + (partitioned ? " PARTITION = " + index.PartitionNum : "") + (online ? " WITH (ONLINE = ON)" : "");
            }
            else
            {
                sql += " REORGANIZE" + (partitioned ? " PARTITION = " + index.PartitionNum : "");
                if (updateStatistics)
                    sql += ";\nUPDATE STATISTICS " + QuotedTable(index) + " " + Quote(index.IndexName);
            }

            SetIndexStatus(index, action == DefragActionType.Rebuild ? "Rebuilding" : "Reorganizing");
            try
            {
                var cs = GetDbConnectionString(index.ServerName, index.DbName, index.InstanceType);
                await ExecuteAsync(cs, sql, state?.JobId, 0);
                index.DefragmentedTime = DateTime.Now;
                index.ErrorMessage = null;
                SetIndexStatus(index, "Defragmented");
            }
            catch (Exception ex)
            {
                logger.Error(ex, sql);
                index.ErrorMessage = ex.Message;
                SetIndexStatus(index, state != null && state.IsCancelRequested ? "Stopped" : "Failed");
            }

            return index;
        }

        private void SetIndexStatus(FragmentIndex index, string status)
        {
            index.Status = status;
            OnIndexProcessingStatusChange?.Invoke(this, new FragmentIndexArgs { Index = index });
        }

        /// <summary>
        /// The action a job takes on an analysed index: none below its MinPageCount; Rebuild at or
        /// above RebuildThresholdPc; Reorganize at or above ReorganizeThresholdPc; else none.
        /// </summary>
        public static DefragActionType? ChooseDefragAction(IndexJob job, FragmentIndex index)
        {
            if (index.PageCount < job.MinPageCount)
                return null;
            if (index.AvgFragmentationPc >= job.RebuildThresholdPc)
                return DefragActionType.Rebuild;
            if (index.AvgFragmentationPc >= job.ReorganizeThresholdPc)
                return DefragActionType.Reorganize;
            return null;
        }

        public void StopManualDefragIndex(string jobId)
        {
            _manualDefrags.GetOrAdd(jobId, new IndexJobState { JobId = jobId }).IsCancelRequested = true;
            CancelCommands(jobId);
        }

        public void RequestStopAnal(string jobId)
        {
            _stoppedAnalyses[jobId] = true;
            CancelCommands(jobId);
        }

        /// <summary>
        /// Cancels the manager's running queries, whatever job they belong to.
        /// </summary>
        public void CancelQueries()
        {
            CancelCommands(null);
        }

        #endregion

        #region jobs

        private string GetJobFolder(string jobId)
        {
            return Path.Combine(JobsFolder, jobId);
        }

        /// <summary>
        /// The saved jobs, each without its history; a job whose file cannot be read is logged and
        /// left out.
        /// </summary>
        public List<IndexJob> LoadIndexJobs()
        {
            var jobs = new List<IndexJob>();
            lock (_jobFilesLock)
            {
                if (!Directory.Exists(JobsFolder))
                    return jobs;
                foreach (var folder in Directory.GetDirectories(JobsFolder))
                {
                    var file = Path.Combine(folder, JobFileName);
                    if (!System.IO.File.Exists(file))
                        continue;
                    try
                    {
                        var job = JsonConvert.DeserializeObject<IndexJob>(System.IO.File.ReadAllText(file));
                        if (_runningJobs.ContainsKey(job.JobId))
                            job.Status = "Running";
                        jobs.Add(job);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Reading the index job " + file);
                    }
                }
            }

            return jobs.OrderBy(j => j.Name).ToList();
        }

        /// <summary>
        /// Returns job with History filled from its saved runs, newest first; raises
        /// OnLoadedJobHistory.
        /// </summary>
        public IndexJob LoadJobHistory(IndexJob job)
        {
            var history = new List<IndexJobState>();
            lock (_jobFilesLock)
            {
                var folder = GetJobFolder(job.JobId);
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.json"))
                    {
                        if (Path.GetFileName(file) == JobFileName)
                            continue;
                        history.Add(JsonConvert.DeserializeObject<IndexJobState>(System.IO.File.ReadAllText(file)));
                    }
                }
            }

            job.History = history.OrderByDescending(h => h.StartTime).ToList();
            OnLoadedJobHistory?.Invoke(this, new IndexJobArgs { Job = job });
            return job;
        }

        /// <summary>
        /// The text of a run's execution log (IndexJobState.LogFileName) of the job jobId.
        /// </summary>
        public string GetJobExecutionLogContent(string jobId, string fileName)
        {
            var file = Path.Combine(GetJobFolder(Path.GetFileName(jobId)), Path.GetFileName(fileName));
            lock (_jobFilesLock)
            {
                return System.IO.File.ReadAllText(file);
            }
        }

        /// <summary>
        /// Writes the job (a new job gets its JobId here) without its history.
        /// </summary>
        public void SaveJob(IndexJob job)
        {
            if (string.IsNullOrEmpty(job.JobId))
                job.JobId = Guid.NewGuid().ToString();

            var saved = JObject.FromObject(job);
            saved.Remove("History");
            lock (_jobFilesLock)
            {
                var folder = GetJobFolder(job.JobId);
                Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(Path.Combine(folder, JobFileName), saved.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// Cancels the job if it runs, and deletes it with its history and logs.
        /// </summary>
        public void DeleteJob(IndexJob job)
        {
            CancelJob(job);
            lock (_jobFilesLock)
            {
                var folder = GetJobFolder(job.JobId);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Starts the job in the background; its progress arrives through OnJobStatusChange. A job
        /// already running is left to run. An unsaved job gets a JobId, under which its run is
        /// kept.
        /// </summary>
        public void RunJob(IndexJob job)
        {
            if (string.IsNullOrEmpty(job.JobId))
                job.JobId = Guid.NewGuid().ToString();

            var now = DateTime.Now;
            var state = new IndexJobState
            {
                JobId = job.JobId,
                RunId = now.ToString("yyyyMMdd-HHmmss-fff"),
                StartTime = now,
                Status = "Running",
                IndexesTotal = job.Indexes.Count
            };
            state.LogFileName = state.RunId + ".log";
            if (!_runningJobs.TryAdd(job.JobId, state))
            {
                logger.Info("Index job " + job.Name + " is already running");
                return;
            }

            Task.Run(() => RunJobAsync(job, state));
        }

        /// <summary>
        /// Analyses each index of the job, then reorganizes or rebuilds it as ChooseDefragAction
        /// says, writing each step to the run's execution log. The run ends Completed, Failed
        /// (some index failed) or Cancelled; its state is saved beside the job, whose Status and
        /// LastRunTime follow it.
        /// </summary>
        private async Task RunJobAsync(IndexJob job, IndexJobState state)
        {
            var logFile = Path.Combine(GetJobFolder(job.JobId), state.LogFileName);
            int failed = 0;
            try
            {
                job.Status = state.Status;
                job.LastRunTime = state.StartTime;
                lock (_jobFilesLock)
                {
                    Directory.CreateDirectory(GetJobFolder(job.JobId));
                }
                WriteJobLog(logFile, "Job " + job.Name + " started on " + job.ServerName + " - " + job.DbName + ", " + job.Indexes.Count + " indexes");
                OnJobStatusChange?.Invoke(this, new IndexJobArgs { Job = job });

                foreach (var index in job.Indexes)
                {
                    if (state.IsCancelRequested)
                        break;

                    if (string.IsNullOrEmpty(index.ServerName))
                    {
                        index.ServerName = job.ServerName;
                        index.DbName = job.DbName;
                        index.InstanceType = job.InstanceType;
                    }
                    state.CurrentIndex = index.IndexName;
                    string name = QuotedTable(index) + "." + Quote(index.IndexName) + " partition " + Math.Max(index.PartitionNum, 1);

                    await AnalSqlServerIndex(index, job.JobId);
                    if (index.Status != "Analysed")
                    {
                        failed++;
                        WriteJobLog(logFile, name + ": analysis failed: " + index.ErrorMessage);
                    }
                    else
                    {
                        var action = ChooseDefragAction(job, index);
                        WriteJobLog(logFile, name + string.Format(": {0:0.##}% fragmented, {1} pages", index.AvgFragmentationPc, index.PageCount));
                        if (action == null)
                        {
                            SetIndexStatus(index, "Skipped");
                            WriteJobLog(logFile, name + ": skipped");
                        }
                        else
                        {
                            WriteJobLog(logFile, name + ": " + action.Value);
                            await Defragment(index, action.Value, job.OnlineRebuild, job.UpdateStatistics, state);
                            if (index.Status == "Defragmented")
                            {
                                WriteJobLog(logFile, name + ": done");
                            }
                            else
                            {
                                failed++;
                                WriteJobLog(logFile, name + ": " + action.Value + " failed: " + index.ErrorMessage);
                            }
                        }
                    }

                    state.IndexesDone++;
                }

                state.Status = state.IsCancelRequested ? "Cancelled" : failed > 0 ? "Failed" : "Completed";
                if (failed > 0)
                    state.ErrorMessage = failed + " of " + job.Indexes.Count + " indexes failed";
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Index job " + job.Name);
                state.Status = "Failed";
                state.ErrorMessage = ex.Message;
            }

            state.EndTime = DateTime.Now;
            state.CurrentIndex = null;
            try
            {
                WriteJobLog(logFile, "Job " + state.Status + (state.ErrorMessage == null ? "" : ": " + state.ErrorMessage));
                lock (_jobFilesLock)
                {
                    System.IO.File.WriteAllText(Path.Combine(GetJobFolder(job.JobId), state.RunId + ".json"), JsonConvert.SerializeObject(state, Formatting.Indented));
                }
                job.Status = state.Status;
                SaveRunOutcome(job);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Saving the run of index job " + job.Name);
            }

            IndexJobState removed;
            _runningJobs.TryRemove(job.JobId, out removed);
            _stoppedAnalyses.TryRemove(job.JobId, out bool stopped);
            OnJobStatusChange?.Invoke(this, new IndexJobArgs { Job = job });
        }

        /// <summary>
        /// Sets the saved job's Status and LastRunTime to those of job, leaving the rest as saved.
        /// </summary>
        private void SaveRunOutcome(IndexJob job)
        {
            lock (_jobFilesLock)
            {
                var file = Path.Combine(GetJobFolder(job.JobId), JobFileName);
                if (!System.IO.File.Exists(file))
                    return;
                var saved = JObject.Parse(System.IO.File.ReadAllText(file));
                saved["Status"] = job.Status;
                saved["LastRunTime"] = job.LastRunTime;
                System.IO.File.WriteAllText(file, saved.ToString(Formatting.Indented));
            }
        }

        private void WriteJobLog(string logFile, string line)
        {
            lock (_jobFilesLock)
            {
                System.IO.File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
        }

        public void CancelJob(IndexJob job)
        {
            IndexJobState state;
            if (_runningJobs.TryGetValue(job.JobId, out state))
                state.IsCancelRequested = true;
            CancelCommands(job.JobId);
        }

        /// <summary>
        /// The scheduling rule, run every minute: each saved job that is enabled and whose
        /// NextRunTime has come is started, and its NextRunTime moves on by RepeatIntervalHours
        /// to the first time after now, or is cleared for a job that runs once (0 hours).
        /// </summary>
        public void RunDueJobs(DateTime now)
        {
            try
            {
                foreach (var job in LoadIndexJobs())
                {
                    if (!job.IsEnabled || !job.NextRunTime.HasValue || job.NextRunTime.Value > now)
                        continue;

                    if (job.RepeatIntervalHours > 0)
                    {
                        var next = job.NextRunTime.Value;
                        while (next <= now)
                            next = next.AddHours(job.RepeatIntervalHours);
                        job.NextRunTime = next;
                    }
                    else
                    {
                        job.NextRunTime = null;
                    }

                    SaveJob(job);
                    RunJob(job);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Running the scheduled index jobs");
            }
        }

        #endregion

        #region index usage of one database

        public Task<List<IndexUsageStat>> RequestIndexCurrentUsageAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            logger.Debug("Current index usage of " + server + " - " + db + " (" + logInstanceType + ")");
            return indexes.RefreshCurrentUsage();
        }

        public Task<List<IndexUsageStat>> RequestIndexTotalUsageAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            logger.Debug("Total index usage of " + server + " - " + db + " (" + logInstanceType + ")");
            return indexes.RefreshTotalUsage();
        }

        public Task<List<FragmentIndex>> RequestIndexPartitionsListAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            logger.Debug("Index partitions of " + server + " - " + db + " (" + logInstanceType + ")");
            return indexes.PopulateIndexPartitionsList();
        }

        public Task<List<IndexMissing>> RequestIndexMissingAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            logger.Debug("Missing indexes of " + server + " - " + db + " (" + logInstanceType + ")");
            return indexes.RefreshMissing();
        }

        public Task<List<IndexUnused>> RequestIndexUnusedAsync(string server, string db, Indexes indexes, InstanceType logInstanceType = InstanceType.Sql)
        {
            logger.Debug("Unused indexes of " + server + " - " + db + " (" + logInstanceType + ")");
            return indexes.RefreshUnused();
        }

        #endregion

        #region server-wide index counts

        /// <summary>
        /// The number of missing indexes in each database of sqlServer, by database name.
        /// </summary>
        public async Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(SqlServer sqlServer)
        {
            var dt = await ExecuteAsync(sqlServer.ConnectionString, @"
                SELECT DB_NAME(mid.database_id) AS db_name, COUNT(*) AS index_count
                FROM sys.dm_db_missing_index_details mid
                WHERE DB_NAME(mid.database_id) IS NOT NULL
                GROUP BY mid.database_id", null, AnalysisTimeoutSecs);
            return dt.Rows.Cast<DataRow>().ToDictionary(r => r.Field<string>("db_name"), r => r.Field<int>("index_count"));
        }

        Task<Dictionary<string, int>> IIndexManager.RequestSqlServerMissingIndexDbCounts(SqlServer sqlServer)
        {
            return GetSqlServerMissingIndexDbCounts(sqlServer);
        }

        /// <summary>
        /// The number of unused indexes in each online user database of sqlServer, by database
        /// name: by the rule of Indexes.RefreshUnused, indexes with a usage row and no seek, scan
        /// or lookup.
        /// </summary>
        public async Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(SqlServer sqlServer)
        {
            var counts = new Dictionary<string, int>();
            var dbs = await ExecuteAsync(sqlServer.ConnectionString, "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name", null, AnalysisTimeoutSecs);
            foreach (DataRow row in dbs.Rows)
            {
                string dbName = row.Field<string>("name");
                var cs = new SqlConnectionStringBuilder(sqlServer.ConnectionString) { InitialCatalog = dbName }.ConnectionString;
                var dt = await ExecuteAsync(cs, @"
                    SELECT COUNT(*) AS index_count
                    FROM sys.indexes i
                    INNER JOIN sys.tables t ON i.object_id = t.object_id
                    INNER JOIN sys.dm_db_index_usage_stats us
                        ON us.index_id = i.index_id AND us.object_id = i.object_id AND us.database_id = DB_ID()
                    WHERE us.user_scans = 0 AND us.user_lookups = 0 AND us.user_seeks = 0
                      AND i.type > 0", null, AnalysisTimeoutSecs);
                counts[dbName] = dt.Rows[0].Field<int>("index_count");
            }

            return counts;
        }

        Task<Dictionary<string, int>> IIndexManager.RequestSqlServerUnusedIndexDbCounts(SqlServer sqlServer)
        {
            return GetSqlServerUnusedIndexDbCounts(sqlServer);
        }

        /// <summary>
        /// The missing indexes of sqlServer summed per table over all its databases, highest
        /// impact first.
        /// </summary>
        public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexSummary(SqlServer sqlServer)
        {
            var dt = await ExecuteAsync(sqlServer.ConnectionString, @"
                SELECT TOP (100)
                    SUM(CONVERT(bigint, (migs.avg_total_user_cost * migs.avg_user_impact) * (migs.user_seeks + migs.user_scans))) AS ImpactFactor,
                    OBJECT_SCHEMA_NAME(mid.object_id, mid.database_id) AS [Schema],
                    OBJECT_NAME(mid.object_id, mid.database_id) AS [Table],
                    mid.statement AS FullTable
                FROM sys.dm_db_missing_index_group_stats AS migs
                    INNER JOIN sys.dm_db_missing_index_groups AS mig ON migs.group_handle = mig.index_group_handle
                    INNER JOIN sys.dm_db_missing_index_details AS mid ON mig.index_handle = mid.index_handle
                GROUP BY mid.database_id, mid.object_id, mid.statement
                ORDER BY ImpactFactor DESC", null, AnalysisTimeoutSecs);
            return dt.Rows.Cast<DataRow>().Select(r => new IndexMissing
            {
                Impact = r.Field<long>("ImpactFactor"),
                Schema = r.Field<string>("Schema"),
                Table = r.Field<string>("Table"),
                FullTable = r.Field<string>("FullTable")
            }).ToList();
        }

        /// <summary>
        /// The single missing indexes of sqlServer with the highest impact, over all its
        /// databases, each with the statement that creates it.
        /// </summary>
        public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(SqlServer sqlServer)
        {
            var dt = await ExecuteAsync(sqlServer.ConnectionString, @"
                SELECT TOP (100)
                    CONVERT(bigint, (migs.avg_total_user_cost * migs.avg_user_impact) * (migs.user_seeks + migs.user_scans)) AS ImpactFactor,
                    OBJECT_SCHEMA_NAME(mid.object_id, mid.database_id) AS [Schema],
                    OBJECT_NAME(mid.object_id, mid.database_id) AS [Table],
                    mid.statement AS FullTable,
                    'CREATE NONCLUSTERED INDEX ix_' + OBJECT_NAME(mid.object_id, mid.database_id) + '_'
                        + REPLACE(REPLACE(REPLACE(ISNULL(mid.equality_columns, '') + ISNULL(mid.inequality_columns, ''), '[', ''), ']', ''), ', ', '_')
                        + ' ON ' + mid.statement
                        + ' ( ' + ISNULL(mid.equality_columns, '')
                        + CASE WHEN mid.inequality_columns IS NULL THEN '' ELSE
                            CASE WHEN mid.equality_columns IS NULL THEN '' ELSE ',' END + mid.inequality_columns END + ' ) '
                        + CASE WHEN mid.included_columns IS NULL THEN '' ELSE 'INCLUDE (' + mid.included_columns + ')' END + ';' AS CreateSql,
                    mid.equality_columns, mid.inequality_columns, mid.included_columns
                FROM sys.dm_db_missing_index_group_stats AS migs
                    INNER JOIN sys.dm_db_missing_index_groups AS mig ON migs.group_handle = mig.index_group_handle
                    INNER JOIN sys.dm_db_missing_index_details AS mid ON mig.index_handle = mid.index_handle
                ORDER BY ImpactFactor DESC", null, AnalysisTimeoutSecs);
            return dt.Rows.Cast<DataRow>().Select(r => new IndexMissing
            {
                Impact = r.Field<long>("ImpactFactor"),
                Schema = r.Field<string>("Schema"),
                Table = r.Field<string>("Table"),
                FullTable = r.Field<string>("FullTable"),
                CreateStatement = r.Field<string>("CreateSql"),
                EqualityColumns = r.Field<string>("equality_columns"),
                InEqualityColumns = r.Field<string>("inequality_columns"),
                IncludedColumns = r.Field<string>("included_columns")
            }).ToList();
        }

        #endregion

        /// <summary>
        /// Stops the schedule and cancels the running queries.
        /// </summary>
        public void Dispose()
        {
            _scheduleTimer.Dispose();
            foreach (var state in _runningJobs.Values)
                state.IsCancelRequested = true;
            CancelQueries();
        }
    }
}
