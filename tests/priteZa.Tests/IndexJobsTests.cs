/*
 * Drives index maintenance through the service and through an IndexManager with no reachable SQL
 * Server, so every index analysis fails and the tests check what happens around that failure.
 * NewJob builds jobs with fixed thresholds over one table, with each index on partition 1. Runs
 * are asynchronous, so WaitForRun polls whichever history loader it is given until a run appears.
 * Jobs are saved, reloaded, run, and then checked through their history, execution log, events and
 * next run time. Each test that builds an IndexManager gives it a fresh temporary folder and
 * deletes that folder in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// Index maintenance: saved jobs with their history and execution logs, the schedule, the
    /// choice between reorganise and rebuild, stopping, and the index manager's events. No SQL
    /// Server runs here: a job's indexes are on a server the service does not monitor, or on
    /// one that is absent (127.0.0.1,1), whose connection fails.
    /// </summary>
    public class IndexJobsTests
    {
        /// <summary>
        /// Used both as a server name in conf.xml and as a job's server, so the service knows about
        /// it but can never connect to it.
        /// </summary>
        private const string AbsentServer = "127.0.0.1,1";

        /// <summary>
        /// Thresholds of 10 and 30 match the boundaries the Theory below exercises. Each name
        /// becomes one index on partition 1, so the number of names is the job's index count, which
        /// the message "2 of 2 indexes failed" reports.
        /// </summary>
        private static IndexJob NewJob(string name, string server, params string[] indexNames)
        {
            return new IndexJob
            {
                Name = name,
                ServerName = server,
                InstanceType = InstanceType.SqlServer,
                DbName = "i8_db",
                ReorganizeThresholdPc = 10,
                RebuildThresholdPc = 30,
                Indexes = indexNames.Select(n => new FragmentIndex { Schema = "dbo", TableName = "i8_table", IndexName = n, PartitionNum = 1 }).ToList()
            };
        }

        /// <summary>
        /// Polls the job's history until a run has ended.
        /// </summary>
        private static IndexJobState WaitForRun(Func<IndexJob, IndexJob> loadHistory, IndexJob job)
        {
            // Sixty seconds bounds the wait, so a run that never records history turns into a
            // TimeoutException rather than a hang.
            var until = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < until)
            {
                // Returns the first entry the loader lists. The first test asserts EndTime on that
                // entry, so an entry exists only once its run has ended. Each test runs a job
                // once, so there is never more than one entry to choose from.
                var run = loadHistory(job).History.FirstOrDefault();
                if (run != null)
                    return run;
                Thread.Sleep(200);
            }
            throw new TimeoutException("The run of " + job.Name + " did not end");
        }

        /// <summary>
        /// Starts the service with one connection and a SQL Server in conf.xml that is stopped by
        /// the user (so never sampled) and absent, and waits until the service has loaded it.
        /// </summary>
        private static WcfService StartWithAbsentSqlServer()
        {
            TestService.ResetDataFolder();
            // StoppedByUser="true" keeps the service from ever sampling this server, but the
            // server is still loaded and listed.
            File.WriteAllText(Path.Combine(TestPaths.DataFolder, "conf.xml"),
                "<Servers><Server Type=\"sql\" Name=\"" + AbsentServer + "\" Guid=\"" + Guid.NewGuid() + "\" Username=\"sa\" Hash=\"\" " +
                "RefreshInterval=\"5\" QueryTimeoutSeconds=\"5\" RetryConnectionMinutes=\"1\" WriteToLog=\"false\" " +
                "BackgroundSamplingIntervalMinutes=\"5\" StoppedByUser=\"true\" /></Servers>");
            // The service reads conf.xml from the data folder reset above, so the file must be
            // written before the service is constructed.
            var service = new WcfService(1);
            var until = DateTime.Now.AddSeconds(30);
            // Loading happens in the background. The server's appearance among the license states
            // is the sign that it was read, polled every 200 ms for up to 30 seconds.
            while (!service.RequestServerLicenseStates().Result.Any(s => s.ServerName == AbsentServer))
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("The service did not load " + AbsentServer);
                Thread.Sleep(200);
            }
            return service;
        }

        [Fact]
        public void A_saved_job_is_listed_run_with_its_history_and_log_and_deleted_through_the_service()
        {
            var service = TestService.Start(0);
            try
            {
                // i8_unmonitored appears in no conf.xml, so the run fails on it with a "not
                // monitored" message rather than a connection error.
                var job = NewJob("i8 nightly", "i8_unmonitored", "ix_a");
                service.SaveJob(job);

                var saved = service.LoadIndexJobs().Single();
                Assert.Equal("i8 nightly", saved.Name);
                Assert.Equal("ix_a", saved.Indexes.Single().IndexName);
                // A freshly saved job has no runs, which also stops WaitForRun from returning
                // before this job's run.
                Assert.Empty(saved.History);

                service.RunJob(saved);
                var run = WaitForRun(service.LoadJobHistory, saved);
                Assert.Equal("Failed", run.Status);
                // IndexesDone counts the failed index as well, so a run over one index ends at 1
                // even though nothing was defragmented.
                Assert.Equal(1, run.IndexesDone);
                Assert.NotNull(run.EndTime);
                var log = service.GetIndexJobExecutionLogContent(saved.JobId, run.LogFileName);
                Assert.Contains("i8_unmonitored is not monitored", log);

                var listed = service.LoadIndexJobs().Single();
                Assert.Equal("Failed", listed.Status);
                // Listing the job again reflects the run: its Status and LastRunTime equal the
                // run's status and start time.
                Assert.Equal(run.StartTime, listed.LastRunTime);

                // Deleting removes the job along with its history and its log, so the log lookup
                // afterwards returns null instead of throwing.
                service.DeleteJob(listed);
                Assert.Empty(service.LoadIndexJobs());
                Assert.Empty(service.LoadJobHistory(listed).History);
                Assert.Null(service.GetIndexJobExecutionLogContent(saved.JobId, run.LogFileName));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task Each_index_of_a_job_on_an_absent_server_fails_on_its_connection_and_is_logged()
        {
            var service = StartWithAbsentSqlServer();
            try
            {
                // A single analysis on a server the service knows but cannot reach fails on the
                // connection, shown by its error lacking the "not monitored" text.
                var index = await service.AnalIndex(new FragmentIndex { ServerName = AbsentServer, DbName = "i8_db", Schema = "dbo", TableName = "t", IndexName = "ix" }, "i8-anal");
                Assert.Equal("Failed", index.Status);
                Assert.DoesNotContain("not monitored", index.ErrorMessage);

                var job = NewJob("i8 absent", AbsentServer, "ix_a", "ix_b");
                service.SaveJob(job);
                service.RunIndexJob(job);
                var run = WaitForRun(service.LoadJobHistory, job);

                Assert.Equal("Failed", run.Status);
                // Both indexes fail, so the count reads 2 of 2. Each failure gets its own log line
                // naming the index as [schema].[table].[index] with its partition.
                Assert.Equal("2 of 2 indexes failed", run.ErrorMessage);
                var log = service.GetIndexJobExecutionLogContent(job.JobId, run.LogFileName);
                Assert.Contains("[dbo].[i8_table].[ix_a] partition 1: analysis failed: ", log);
                Assert.Contains("[dbo].[i8_table].[ix_b] partition 1: analysis failed: ", log);
                Assert.DoesNotContain("not monitored", log);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task A_stopped_analysis_or_manual_defragmentation_leaves_its_later_indexes_untouched()
        {
            var service = TestService.Start(0);
            try
            {
                // The stop is requested before any analysis starts and is keyed by run id. The
                // analysis under that id then ends Stopped with no error, while one under another
                // id still runs and fails.
                service.RequestStopAnal("i8-anal");
                var analysed = await service.AnalIndex(new FragmentIndex { ServerName = "i8_unmonitored", IndexName = "ix" }, "i8-anal");
                Assert.Equal("Stopped", analysed.Status);
                Assert.Null(analysed.ErrorMessage);

                var other = await service.AnalIndex(new FragmentIndex { ServerName = "i8_unmonitored", IndexName = "ix" }, "i8-other");
                Assert.Equal("Failed", other.Status);

                // Both defragmentations share this state and so its JobId. The first fails
                // normally; only after StopManualDefragIndex does the second end Stopped, before
                // any work, leaving DefragmentedTime null.
                var state = new IndexJobState { JobId = "i8-defrag", DefragAction = DefragActionType.Rebuild };
                var first = await service.ManualDefragIndex(new FragmentIndex { ServerName = "i8_unmonitored", IndexName = "ix1" }, state);
                Assert.Equal("Failed", first.Status);
                service.StopManualDefragIndex("i8-defrag");
                var second = await service.ManualDefragIndex(new FragmentIndex { ServerName = "i8_unmonitored", IndexName = "ix2" }, state);
                Assert.Equal("Stopped", second.Status);
                Assert.Null(second.DefragmentedTime);
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Worked cases with reorganise at 10 %, rebuild at 30 % and a 1000-page minimum. At 500
        /// pages even 50 % is skipped. At 1000 pages, 30.0 rebuilds, 29.9 falls back to reorganise,
        /// 10.0 still reorganises and 9.9 is skipped, so both thresholds are inclusive.
        /// </summary>
        [Theory]
        [InlineData(500, 50.0, null)]
        [InlineData(1000, 50.0, DefragActionType.Rebuild)]
        [InlineData(1000, 30.0, DefragActionType.Rebuild)]
        [InlineData(1000, 29.9, DefragActionType.Reorganize)]
        [InlineData(1000, 10.0, DefragActionType.Reorganize)]
        [InlineData(1000, 9.9, null)]
        public void A_job_rebuilds_reorganises_or_skips_an_index_by_its_fragmentation_and_size(long pages, double fragmentationPc, DefragActionType? expected)
        {
            var job = new IndexJob { ReorganizeThresholdPc = 10, RebuildThresholdPc = 30, MinPageCount = 1000 };
            var index = new FragmentIndex { PageCount = pages, AvgFragmentationPc = fragmentationPc };
            Assert.Equal(expected, IndexManager.ChooseDefragAction(job, index));
        }

        [Fact]
        public void Due_enabled_jobs_run_on_their_schedule_and_move_to_their_next_time()
        {
            // A unique temporary folder keeps this manager's saved jobs apart from other tests.
            var folder = Path.Combine(Path.GetTempPath(), "i8_jobs_" + Guid.NewGuid());
            var manager = new IndexManager(folder, null);
            try
            {
                var now = new DateTime(2030, 1, 10, 12, 0, 0);
                var repeating = NewJob("i8 repeating", "i8_unmonitored", "ix");
                repeating.IsEnabled = true;
                repeating.RepeatIntervalHours = 24;
                // Fifty hours overdue with a 24-hour interval: the next time moves forward in
                // whole intervals until it passes now, -50 + 24 + 24 + 24 = +22 hours. That is the
                // value asserted below, not now plus 24.
                repeating.NextRunTime = now.AddHours(-50);
                var once = NewJob("i8 once", "i8_unmonitored", "ix");
                once.IsEnabled = true;
                // A job due exactly at now counts as due. With no repeat interval, the run clears
                // NextRunTime.
                once.NextRunTime = now;
                var disabled = NewJob("i8 disabled", "i8_unmonitored", "ix");
                // IsEnabled is never set on this job. It keeps its overdue time and gains no
                // history, so the job is not run.
                disabled.NextRunTime = now.AddHours(-1);
                var later = NewJob("i8 later", "i8_unmonitored", "ix");
                later.IsEnabled = true;
                // One minute after now is not yet due.
                later.NextRunTime = now.AddMinutes(1);
                foreach (var job in new[] { repeating, once, disabled, later })
                    manager.SaveJob(job);

                manager.RunDueJobs(now);

                // The two due jobs run in the background, so their history must exist before the
                // schedule is read back.
                WaitForRun(manager.LoadJobHistory, repeating);
                WaitForRun(manager.LoadJobHistory, once);
                var jobs = manager.LoadIndexJobs().ToDictionary(j => j.Name);
                Assert.Equal(now.AddHours(22), jobs["i8 repeating"].NextRunTime);
                Assert.Null(jobs["i8 once"].NextRunTime);
                Assert.Equal(now.AddHours(-1), jobs["i8 disabled"].NextRunTime);
                Assert.Equal(now.AddMinutes(1), jobs["i8 later"].NextRunTime);
                Assert.Empty(manager.LoadJobHistory(disabled).History);
                Assert.Empty(manager.LoadJobHistory(later).History);
            }
            finally
            {
                manager.Dispose();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void A_run_raises_the_job_and_index_events_in_order()
        {
            var folder = Path.Combine(Path.GetTempPath(), "i8_jobs_" + Guid.NewGuid());
            var manager = new IndexManager(folder, null);
            // The handlers can fire from the run's thread, so every add takes the list's lock.
            var events = new List<string>();
            var ended = new ManualResetEventSlim();
            manager.OnJobStatusChange += (s, e) =>
            {
                lock (events) events.Add("job " + e.Job.Status);
                // Any status other than Running means the run has finished, which releases the
                // wait below.
                if (e.Job.Status != "Running")
                    ended.Set();
            };
            manager.OnIndexProcessingStatusChange += (s, e) => { lock (events) events.Add(e.Index.IndexName + " " + e.Index.Status); };
            manager.OnAnalyzedIndex += (s, e) => { lock (events) events.Add("analysed " + e.Index.IndexName); };
            IndexJob loaded = null;
            manager.OnLoadedJobHistory += (s, e) => loaded = e.Job;
            try
            {
                var job = NewJob("i8 events", "i8_unmonitored", "ix_a", "ix_b");
                // The job is never saved; RunJob takes it directly.
                manager.RunJob(job);
                Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));

                // For each index, in the job's order: Analysing, then its failed status, then the
                // analysed event. All of this sits between the job's Running status and its final
                // status.
                Assert.Equal(new[]
                {
                    "job Running",
                    "ix_a Analysing", "ix_a Failed", "analysed ix_a",
                    "ix_b Analysing", "ix_b Failed", "analysed ix_b",
                    "job Failed"
                }, events);
                // OnLoadedJobHistory receives the same object that was passed in, now holding its
                // history, not a copy.
                manager.LoadJobHistory(job);
                Assert.Same(job, loaded);
                Assert.Equal("Failed", loaded.History.Single().Status);
            }
            finally
            {
                manager.Dispose();
                Directory.Delete(folder, true);
            }
        }
    }
}
