/*
 * Reads SQL Server Agent job data from msdb with three queries that share one seconds expression:
 * the latest job outcomes, every job schedule with its next run, and, on request, the steps of a
 * single run. RefreshJobHistory and RefreshJobSchedule each build a new list from the returned
 * DataTable and assign it only after every row is mapped. PopulateJobSteps takes a run from
 * AgentJobExecutionList and uses its JobId and InstanceId to find the step rows of that run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model.Agent
{
    /// <summary>
    /// The SQL Server Agent of one server: the history and the coming runs of its jobs, read from
    /// msdb. Run durations are kept by msdb as HHMMSS numbers.
    /// </summary>
    public class SqlAgent
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Splits the HHMMSS integer into its digit pairs and converts it to seconds, e.g. 12345
        /// gives 1*3600 + 23*60 + 45 = 5025.
        /// </summary>
        private const string Duration = "(h.run_duration / 10000) * 3600 + (h.run_duration / 100 % 100) * 60 + h.run_duration % 100";

        /// <summary>
        /// Rows with step_id 0 are the job outcome rows, one per run; agent_datetime joins msdb's
        /// separate integer date and time columns into one datetime.
        /// </summary>
        private const string HistorySql = @"
SELECT TOP (1000) j.job_id, j.name, h.instance_id, msdb.dbo.agent_datetime(h.run_date, h.run_time) AS run_datetime,
       " + Duration + @" AS duration_seconds, h.run_status, h.message
FROM msdb.dbo.sysjobhistory h
JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id
WHERE h.step_id = 0
ORDER BY h.instance_id DESC";

        /// <summary>
        /// The steps of one run are the job's step rows logged after the previous run's outcome
        /// row and before this run's.
        /// </summary>
        private const string StepsSql = @"
SELECT h.step_id, h.step_name, h.run_status, msdb.dbo.agent_datetime(h.run_date, h.run_time) AS run_datetime,
       " + Duration + @" AS duration_seconds, h.message
FROM msdb.dbo.sysjobhistory h
WHERE h.job_id = @jobId AND h.step_id > 0 AND h.instance_id < @instanceId
  AND h.instance_id > ISNULL((SELECT MAX(p.instance_id) FROM msdb.dbo.sysjobhistory p
                              WHERE p.job_id = @jobId AND p.step_id = 0 AND p.instance_id < @instanceId), 0)
ORDER BY h.instance_id";

        /// <summary>
        /// A schedule counts as enabled only when both the job and the schedule are enabled,
        /// through the bitwise AND of the two flags; a next_run_date of 0 gives a NULL next_run,
        /// and SQL Server sorts those NULLs first.
        /// </summary>
        private const string ScheduleSql = @"
SELECT j.job_id, j.name, s.name AS schedule_name, CAST(j.enabled & s.enabled AS bit) AS enabled,
       CASE WHEN js.next_run_date > 0 THEN msdb.dbo.agent_datetime(js.next_run_date, js.next_run_time) END AS next_run
FROM msdb.dbo.sysjobschedules js
JOIN msdb.dbo.sysjobs j ON j.job_id = js.job_id
JOIN msdb.dbo.sysschedules s ON s.schedule_id = js.schedule_id
ORDER BY next_run";

        private readonly SqlServer _server;

        public SqlAgent(SqlServer server)
        {
            _server = server;
            AgentJobExecutionList = new List<AgentJobExecution>();
            AgentJobScheduledExecutionList = new List<AgentJobScheduledExecution>();
        }

        public List<AgentJobExecution> AgentJobExecutionList { get; set; }
        public List<AgentJobScheduledExecution> AgentJobScheduledExecutionList { get; set; }

        /// <summary>
        /// Falls back to 10 seconds when the server's QueryTimeoutSeconds is zero or negative.
        /// </summary>
        private int Timeout
        {
            get { return _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10; }
        }

        /// <summary>
        /// Reads AgentJobExecutionList again: the last 1000 job runs, newest first.
        /// </summary>
        public async Task RefreshJobHistory()
        {
            var table = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, HistorySql, Timeout);
            // A NULL message becomes null through the as cast; the InstanceId kept here is what
            // PopulateJobSteps later uses to bound the run's steps.
            AgentJobExecutionList = table.Rows.Cast<DataRow>().Select(r => new AgentJobExecution
            {
                JobId = (Guid)r["job_id"],
                JobName = r["name"].ToString(),
                InstanceId = Convert.ToInt32(r["instance_id"]),
                RunDateTime = (DateTime)r["run_datetime"],
                DurationSeconds = Convert.ToInt32(r["duration_seconds"]),
                RunStatus = Convert.ToInt32(r["run_status"]),
                Message = r["message"] as string
            }).ToList();
        }

        /// <summary>
        /// Reads AgentJobScheduledExecutionList again: each job schedule with its next run.
        /// </summary>
        public async Task RefreshJobSchedule()
        {
            var table = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, ScheduleSql, Timeout);
            // A NULL next_run from the CASE in ScheduleSql becomes a null NextRunDateTime.
            AgentJobScheduledExecutionList = table.Rows.Cast<DataRow>().Select(r => new AgentJobScheduledExecution
            {
                JobId = (Guid)r["job_id"],
                JobName = r["name"].ToString(),
                ScheduleName = r["schedule_name"].ToString(),
                Enabled = (bool)r["enabled"],
                NextRunDateTime = r["next_run"] == DBNull.Value ? (DateTime?)null : (DateTime)r["next_run"]
            }).ToList();
        }

        /// <summary>
        /// Reads the steps of one job run into it.
        /// </summary>
        public void PopulateJobSteps(AgentJobExecution job)
        {
            // Runs synchronously, unlike the two refreshes; the steps it finds lie after the job's
            // previous outcome row, or after instance 0 when there is none, and before this run's
            // own outcome row.
            var table = SqlDataAccess.GetDataTable(_server.ConnectionString, StepsSql, Timeout,
                new SqlParameter("@jobId", job.JobId), new SqlParameter("@instanceId", job.InstanceId));
            job.Steps = table.Rows.Cast<DataRow>().Select(r => new AgentJobStep
            {
                StepId = Convert.ToInt32(r["step_id"]),
                StepName = r["step_name"].ToString(),
                RunStatus = Convert.ToInt32(r["run_status"]),
                RunDateTime = (DateTime)r["run_datetime"],
                DurationSeconds = Convert.ToInt32(r["duration_seconds"]),
                Message = r["message"] as string
            }).ToList();
        }
    }
}
