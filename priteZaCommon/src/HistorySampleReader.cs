/*
 * Takes one snapshot of a monitored PostgreSQL, MySQL/MariaDB or SQL Server instance and returns
 * it as a HistorySample. Each Read method opens its own connection and runs its queries one after
 * another on it, giving every command the same timeout. It disposes the connection before
 * returning. Sessions always go into Connections and server-wide numbers into Figures, keyed by
 * name; only the SQL Server reader also fills ExePlans and FileIos. Any failed query propagates to
 * the caller, so a partly filled sample is never returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace priteZaCommon
{
    /// <summary>
    /// Reads from a monitored server what its history keeps of a sample: the server's figures and
    /// its user sessions, and for SQL Server the plans of requests running longer than the
    /// threshold and the I/O of the database files.
    /// </summary>
    public static class HistorySampleReader
    {
        /// <summary>
        /// One row per client backend except this reader's own. BlockedBySessionId takes the first
        /// blocking pid, or 0 when nothing blocks. The || concatenation yields NULL when either
        /// wait field is NULL, so WaitType is null for a session that is not waiting. ElapsedMs is
        /// counted only while the state is 'active'; for example, a query started 2.5 s ago gives
        /// 2500.
        /// </summary>
        private const string PgSessionsSql =
            "SELECT pid AS SessionId, usename AS LoginName, COALESCE(client_hostname, host(client_addr)) AS HostName," +
            " application_name AS ProgramName, datname AS DatabaseName, state AS Status," +
            " COALESCE((pg_blocking_pids(pid))[1], 0) AS BlockedBySessionId," +
            " wait_event_type || ':' || wait_event AS WaitType," +
            " CASE WHEN state = 'active' THEN (EXTRACT(EPOCH FROM clock_timestamp() - query_start) * 1000)::bigint ELSE 0 END AS ElapsedMs," +
            " query AS QueryText" +
            " FROM pg_stat_activity WHERE backend_type = 'client backend' AND pid <> pg_backend_pid()";

        private const string PgFiguresSql =
            "SELECT SUM(numbackends)::float8 AS numbackends, SUM(xact_commit)::float8 AS xact_commit," +
            " SUM(xact_rollback)::float8 AS xact_rollback, SUM(blks_read)::float8 AS blks_read, SUM(blks_hit)::float8 AS blks_hit," +
            " SUM(tup_returned)::float8 AS tup_returned, SUM(tup_fetched)::float8 AS tup_fetched," +
            " SUM(tup_inserted)::float8 AS tup_inserted, SUM(tup_updated)::float8 AS tup_updated," +
            " SUM(tup_deleted)::float8 AS tup_deleted, SUM(conflicts)::float8 AS conflicts, SUM(temp_bytes)::float8 AS temp_bytes," +
            " SUM(deadlocks)::float8 AS deadlocks FROM pg_stat_database";

        /// <summary>
        /// TIME is in whole seconds, so 7 becomes 7000 ms, and sleeping connections report 0. No
        /// ProgramName or BlockedBySessionId column is selected, so those keep their defaults until
        /// the lock-wait pass fills the blocker.
        /// </summary>
        private const string MySqlSessionsSql =
            "SELECT CAST(ID AS SIGNED) AS SessionId, USER AS LoginName, HOST AS HostName, DB AS DatabaseName, COMMAND AS Status," +
            " STATE AS WaitType, CASE WHEN COMMAND = 'Sleep' THEN 0 ELSE CAST(TIME AS SIGNED) * 1000 END AS ElapsedMs, INFO AS QueryText" +
            " FROM information_schema.PROCESSLIST WHERE ID <> CONNECTION_ID()";

        /// <summary>
        /// The columns are unnamed because Dapper maps them onto the (Waiting, Blocking) tuple by
        /// position.
        /// </summary>
        private const string MySqlLockWaitsSql = "SELECT CAST(waiting_pid AS SIGNED), CAST(blocking_pid AS SIGNED) FROM sys.innodb_lock_waits";

        /// <summary>
        /// The status variables the history keeps of a MySQL or MariaDB server.
        /// </summary>
        private static readonly string[] MySqlStatusNames =
        {
            "Threads_connected", "Threads_running", "Questions", "Com_select", "Com_insert", "Com_update", "Com_delete",
            "Slow_queries", "Innodb_rows_read", "Innodb_rows_inserted", "Innodb_rows_updated", "Innodb_rows_deleted",
            "Innodb_row_lock_waits", "Bytes_received", "Bytes_sent", "Created_tmp_disk_tables", "Aborted_connects"
        };

        private const string SqlSessionsSql =
            "SELECT s.session_id AS SessionId, s.login_name AS LoginName, s.host_name AS HostName, s.program_name AS ProgramName," +
            " DB_NAME(COALESCE(r.database_id, s.database_id)) AS DatabaseName, COALESCE(r.status, s.status) AS Status," +
            " COALESCE(r.blocking_session_id, 0) AS BlockedBySessionId, r.wait_type AS WaitType, COALESCE(r.wait_time, 0) AS WaitMs," +
            " COALESCE(r.cpu_time, s.cpu_time) AS CpuMs, COALESCE(r.reads, s.reads) AS Reads, COALESCE(r.writes, s.writes) AS Writes," +
            " COALESCE(r.total_elapsed_time, 0) AS ElapsedMs, t.text AS QueryText" +
            " FROM sys.dm_exec_sessions s LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id" +
            " OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t" +
            " WHERE s.is_user_process = 1 AND s.session_id <> @@SPID";

        /// <summary>
        /// The LIKE prefixes match both default and named instance object names. Counters ending in
        /// /sec are cumulative totals in cntr_value, so a rate needs two samples. RTRIM removes the
        /// padding on counter_name so that the keys compare cleanly.
        /// </summary>
        private const string SqlFiguresSql =
            "SELECT RTRIM(counter_name) AS Name, CAST(cntr_value AS float) AS Value FROM sys.dm_os_performance_counters" +
            " WHERE (object_name LIKE '%:General Statistics%' AND counter_name IN ('User Connections', 'Processes blocked'))" +
            " OR (object_name LIKE '%:SQL Statistics%' AND counter_name IN ('Batch Requests/sec', 'SQL Compilations/sec', 'SQL Re-Compilations/sec'))" +
            " OR (object_name LIKE '%:Buffer Manager%' AND counter_name = 'Page life expectancy')" +
            " OR (object_name LIKE '%:Locks%' AND instance_name = '_Total' AND counter_name IN ('Lock Waits/sec', 'Number of Deadlocks/sec'))";

        /// <summary>
        /// total_elapsed_time is in milliseconds; ElapsedSeconds divides by 1000.0, so 12345 ms
        /// becomes 12.345. The OUTER APPLYs keep a request even when its text or plan is
        /// unavailable, in which case those columns are null.
        /// </summary>
        private const string SqlExePlansSql =
            "SELECT r.session_id AS SessionId, DB_NAME(r.database_id) AS DatabaseName, s.login_name AS LoginName," +
            " r.total_elapsed_time / 1000.0 AS ElapsedSeconds, t.text AS QueryText, CAST(p.query_plan AS nvarchar(max)) AS ExePlan" +
            " FROM sys.dm_exec_requests r JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id" +
            " OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t OUTER APPLY sys.dm_exec_query_plan(r.plan_handle) p" +
            " WHERE s.is_user_process = 1 AND r.session_id <> @@SPID AND r.total_elapsed_time >= @thresholdMs";

        /// <summary>
        /// Drive is the physical path up to and including its first colon, for example
        /// 'D:\data\x.mdf' gives 'D:'. A path without a colon gives an empty string, because
        /// CHARINDEX returns 0.
        /// </summary>
        private const string SqlFileIoSql =
            "SELECT LEFT(m.physical_name, CHARINDEX(':', m.physical_name)) AS Drive, f.database_id AS DbId, f.file_id AS Id," +
            " f.num_of_reads AS NumOfReads, f.num_of_writes AS NumOfWrites, f.io_stall_read_ms AS IoReadStallMs," +
            " f.io_stall_write_ms AS IoWriteStallMs" +
            " FROM sys.dm_io_virtual_file_stats(NULL, NULL) f" +
            " JOIN sys.master_files m ON m.database_id = f.database_id AND m.file_id = f.file_id";

        public static async Task<HistorySample> ReadPgAsync(string connectionString, int timeoutSecs)
        {
            var sample = new HistorySample();
            using (var conn = new NpgsqlConnection(connectionString))
            {
                await conn.OpenAsync();
                // Sessions are read first, then figures, on the same open connection.
                sample.Connections = (await conn.QueryAsync<HistoryConnection>(PgSessionsSql, commandTimeout: timeoutSecs)).ToList();
                // Dapper's untyped row implements IDictionary, so each column alias becomes a
                // Figures key.
                var row = (IDictionary<string, object>)await conn.QuerySingleAsync(PgFiguresSql, commandTimeout: timeoutSecs);
                foreach (var figure in row)
                    sample.Figures[figure.Key] = Convert.ToDouble(figure.Value);
            }
            return sample;
        }

        public static async Task<HistorySample> ReadMySqlAsync(string connectionString, int timeoutSecs)
        {
            var sample = new HistorySample();
            using (var conn = new MySqlConnection(connectionString))
            {
                await conn.OpenAsync();
                sample.Connections = (await conn.QueryAsync<HistoryConnection>(MySqlSessionsSql, commandTimeout: timeoutSecs)).ToList();
                // A waiting pid can be blocked by several pids; grouping keeps only the first
                // blocker, so ToDictionary never meets a duplicate key.
                var blockers = (await conn.QueryAsync<(long Waiting, long Blocking)>(MySqlLockWaitsSql, commandTimeout: timeoutSecs))
                    .GroupBy(w => w.Waiting).ToDictionary(g => g.Key, g => g.First().Blocking);
                foreach (var c in sample.Connections)
                {
                    long blocking;
                    // Connections with no entry keep whatever BlockedBySessionId they already had.
                    if (blockers.TryGetValue(c.SessionId, out blocking))
                        c.BlockedBySessionId = (int)blocking;
                }
                // SHOW GLOBAL STATUS returns name and value as text columns, which map onto the
                // tuple by position.
                var status = await conn.QueryAsync<(string Name, string Value)>("SHOW GLOBAL STATUS", commandTimeout: timeoutSecs);
                foreach (var s in status.Where(s => MySqlStatusNames.Contains(s.Name)))
                    sample.Figures[s.Name] = double.Parse(s.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return sample;
        }

        public static async Task<HistorySample> ReadSqlServerAsync(string connectionString, int timeoutSecs, int exePlanThresholdSeconds)
        {
            var sample = new HistorySample();
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                sample.Connections = (await conn.QueryAsync<HistoryConnection>(SqlSessionsSql, commandTimeout: timeoutSecs)).ToList();
                foreach (var f in await conn.QueryAsync<HistoryFigure>(SqlFiguresSql, commandTimeout: timeoutSecs))
                    sample.Figures[f.Name] = f.Value;
                sample.ExePlans = (await conn.QueryAsync<SessionExePlan>(SqlExePlansSql,
                    new { thresholdMs = exePlanThresholdSeconds * 1000 }, commandTimeout: timeoutSecs)).ToList();
                sample.FileIos = (await conn.QueryAsync<HistoryFileIo>(SqlFileIoSql, commandTimeout: timeoutSecs)).ToList();
            }
            return sample;
        }
    }
}
