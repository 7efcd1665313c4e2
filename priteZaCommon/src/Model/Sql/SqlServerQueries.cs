/*
 * Holds the T-SQL that samples a SQL Server: server properties and permissions, sessions, waits,
 * memory, I/O, schedulers, per-database settings, storage and activity, Always On state, traces,
 * deadlocks, Agent jobs and a batch of best practice checks. Callers bind the named parameters
 * (@db, @spid) and fill the {0} placeholder of Sessions with StatementText or BatchText. Bpa's
 * result sets line up by position with BpaCheckNames. Batches that create a temp table also fill,
 * select and drop it, so each is sent whole.
 */
namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The SQL that samples a SQL Server, against its own catalog views and DMVs.
    /// </summary>
    internal static class SqlServerQueries
    {
        /// <summary>
        /// Two result sets: the server permissions of the login, then one row of properties.
        /// Needs no permission beyond the login itself.
        /// </summary>
        public const string Props = @"
SELECT permission_name FROM sys.fn_my_permissions(NULL, 'SERVER') ORDER BY permission_name;
SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)) AS ServerName,
       CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(256)) AS MachineName,
       CAST(SERVERPROPERTY('InstanceName') AS nvarchar(256)) AS InstanceName,
       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS ProductVersion,
       CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)) AS ProductLevel,
       CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition,
       CAST(SERVERPROPERTY('Collation') AS nvarchar(128)) AS Collation,
       CAST(SERVERPROPERTY('IsClustered') AS nvarchar(10)) AS IsClustered,
       CAST(SERVERPROPERTY('IsHadrEnabled') AS nvarchar(10)) AS IsHadrEnabled,
       CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS nvarchar(10)) AS IsIntegratedSecurityOnly,
       @@VERSION AS Version,
       SUSER_SNAME() AS LoginName,
       CAST(IS_SRVROLEMEMBER('sysadmin') AS nvarchar(10)) AS IsSysAdmin,
       CAST(IS_SRVROLEMEMBER('securityadmin') AS nvarchar(10)) AS IsSecurityAdmin,
       CAST(ISNULL(HAS_PERMS_BY_NAME('msdb.dbo.sysjobs', 'OBJECT', 'SELECT'), 0) AS nvarchar(10)) AS HasSysJobs,
       CAST((SELECT COUNT(*) FROM sys.databases WHERE name = N'ReportServer') AS nvarchar(10)) AS HasSsrs,
       (SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = N'max server memory (MB)') AS MaxServerMb,
       (SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = N'min server memory (MB)') AS MinServerMb;";

        /// <summary>
        /// physical_memory_kb / 1024 is integer division, so the fraction is dropped: 16,777,215 KB
        /// reports as 16383 MB.
        /// </summary>
        public const string SysInfo = "SELECT cpu_count, physical_memory_kb / 1024 AS physical_mb FROM sys.dm_os_sys_info";

        /// <summary>
        /// A count, so one row always comes back: 0 when no running default trace exists, rather
        /// than an empty set.
        /// </summary>
        public const string DefaultTrace = "SELECT COUNT(*) FROM sys.traces WHERE is_default = 1 AND status = 1";

        /// <summary>
        /// DBCC output can only be captured through INSERT ... EXEC, so it lands in #tf before the
        /// SELECT. The four #tf columns must match the four TRACESTATUS returns, in order. -1 asks
        /// for the globally enabled flags.
        /// </summary>
        public const string TraceFlags = @"
CREATE TABLE #tf (flag int, status int, global int, session int);
INSERT #tf EXEC ('DBCC TRACESTATUS(-1) WITH NO_INFOMSGS');
SELECT flag, status, global, session FROM #tf;
DROP TABLE #tf;";

        /// <summary>
        /// Builds and runs one batch over every database the login can reach, since a
        /// database's permissions can only be read inside it.
        /// </summary>
        public const string DbPerms = @"
CREATE TABLE #p (db sysname, perm nvarchar(128));
DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'USE ' + QUOTENAME(name) + N'; INSERT #p SELECT DB_NAME(), permission_name FROM sys.fn_my_permissions(NULL, ''DATABASE'');'
FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1;
EXEC (@sql);
SELECT db, perm FROM #p ORDER BY db, perm;
DROP TABLE #p;";

        /// <summary>
        /// Counters are returned raw; the per-second ones are cumulative in this DMV, so a rate
        /// needs two samples. RTRIM strips the padding of the fixed-width name columns.
        /// </summary>
        public const string PerfCounters = @"
SELECT RTRIM(object_name) AS obj, RTRIM(counter_name) AS cntr, RTRIM(instance_name) AS inst, cntr_value
FROM sys.dm_os_performance_counters";

        /// <summary>
        /// One row; both memory figures go from KB to MB by integer division, and the @@ packet
        /// counters are cast to bigint.
        /// </summary>
        public const string Memory = @"
SELECT (SELECT available_physical_memory_kb / 1024 FROM sys.dm_os_sys_memory) AS os_available_mb,
       (SELECT physical_memory_in_use_kb / 1024 FROM sys.dm_os_process_memory) AS physical_in_use_mb,
       CAST(@@PACKET_ERRORS AS bigint) AS packet_errors,
       CAST(@@PACK_RECEIVED AS bigint) AS packets_received,
       CAST(@@PACK_SENT AS bigint) AS packets_sent";

        /// <summary>
        /// {0} is the query text column: the current statement, or the whole batch when the full
        /// query text is asked for.
        /// </summary>
        public const string Sessions = @"
SELECT s.session_id, ISNULL(r.request_id, 0) AS request_id,
       CAST(ISNULL(r.blocking_session_id, 0) AS varchar(10)) AS blocking_session_id,
       DB_NAME(ISNULL(r.database_id, s.database_id)) AS db_name,
       ISNULL(r.status, s.status) AS status, s.program_name, s.login_name, r.command,
       {0} AS query_text,
       CONVERT(varchar(130), r.plan_handle, 1) AS plan_handle
FROM sys.dm_exec_sessions s
LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id
OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t
WHERE s.is_user_process = 1 AND s.session_id <> @@SPID
ORDER BY s.session_id";

        /// <summary>
        /// Cuts the running statement out of the batch for Sessions' {0}. Offsets count bytes of
        /// nvarchar text, two per character, so they are halved and SUBSTRING's start gets +1. An
        /// end of -1 means the end of the batch, so DATALENGTH stands in. Example: start 100 and
        /// end 180 give SUBSTRING(text, 51, 41). With no request the offsets are NULL, and so is
        /// the text.
        /// </summary>
        public const string StatementText =
            "SUBSTRING(t.text, r.statement_start_offset / 2 + 1, (CASE WHEN r.statement_end_offset = -1 THEN DATALENGTH(t.text) ELSE r.statement_end_offset END - r.statement_start_offset) / 2 + 1)";

        /// <summary>
        /// The whole batch for Sessions' {0}; t comes from the OUTER APPLY, so a session without a
        /// request gets NULL.
        /// </summary>
        public const string BatchText = "t.text";

        /// <summary>
        /// Columns by position: wait type, percentage, wait ms, signal ms, max ms, task count.
        /// Idle and background waits are left out.
        /// </summary>
        public const string Waits = @"
WITH w AS (
    SELECT wait_type, wait_time_ms, signal_wait_time_ms, max_wait_time_ms, waiting_tasks_count
    FROM sys.dm_os_wait_stats
    WHERE wait_time_ms > 0 AND wait_type NOT LIKE N'%SLEEP%' AND wait_type NOT LIKE N'XE[_]%'
      AND wait_type NOT LIKE N'BROKER[_]%' AND wait_type NOT LIKE N'%IDLE%' AND wait_type NOT LIKE N'%QUEUE%'
      AND wait_type NOT IN (N'WAITFOR', N'CLR_AUTO_EVENT', N'CLR_MANUAL_EVENT', N'REQUEST_FOR_DEADLOCK_SEARCH',
          N'SQLTRACE_BUFFER_FLUSH', N'DISPATCHER_QUEUE_SEMAPHORE', N'HADR_FILESTREAM_IOMGR_IOCOMPLETION',
          N'DIRTY_PAGE_POLL', N'SOS_WORK_DISPATCHER'))
SELECT wait_type, CAST(100.0 * wait_time_ms / SUM(wait_time_ms) OVER () AS decimal(6, 2)) AS pc,
       wait_time_ms, signal_wait_time_ms, max_wait_time_ms, waiting_tasks_count
FROM w ORDER BY wait_time_ms DESC";

        /// <summary>
        /// @db null reads the files of every database.
        /// </summary>
        public const string Files = @"
DECLARE @dbId int = CASE WHEN @db IS NULL THEN NULL ELSE DB_ID(@db) END;
SELECT database_id, file_id, num_of_reads, num_of_writes, io_stall_read_ms, io_stall_write_ms
FROM sys.dm_io_virtual_file_stats(@dbId, NULL)";

        /// <summary>
        /// LIKE N'_:%' keeps only paths that start with one character and a colon, so UNC paths
        /// yield no drive.
        /// </summary>
        public const string Drives = "SELECT DISTINCT UPPER(LEFT(physical_name, 1)) AS drive FROM sys.master_files WHERE physical_name LIKE N'_:%'";

        /// <summary>
        /// scheduler_id below 255 keeps the schedulers that run user work, leaving out the hidden
        /// and internal ones.
        /// </summary>
        public const string Schedulers = @"
SELECT scheduler_id, cpu_id, status, is_online, current_workers_count, active_workers_count, current_tasks_count,
       work_queue_count, runnable_tasks_count, pending_disk_io_count
FROM sys.dm_os_schedulers WHERE scheduler_id < 255";

        /// <summary>
        /// The record's timestamp is in the server's ms_ticks, so its time is now minus the
        /// difference in ms. Example: ms_ticks 5,000,000 and timestamp 4,940,000 place the record
        /// 60 seconds ago. other_cpu is what idle and SQL Server leave: idle 70 and SQL 20 give 10.
        /// The LIKE filter keeps only records with a SystemHealth element.
        /// </summary>
        public const string RingBufferCpu = @"
SELECT TOP (60) DATEADD(ms, -1 * (si.ms_ticks - rb.[timestamp]), GETDATE()) AS event_time,
       rb.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS sql_cpu,
       100 - rb.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int')
           - rb.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS other_cpu
FROM (SELECT [timestamp], CONVERT(xml, record) AS record FROM sys.dm_os_ring_buffers
      WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') rb
CROSS JOIN sys.dm_os_sys_info si
ORDER BY rb.[timestamp] DESC";

        /// <summary>
        /// accessible uses the same test by which DbPerms and DbStorage pick databases, so a caller
        /// can see which databases those batches cover.
        /// </summary>
        public const string Databases = @"
SELECT database_id, name, state_desc, user_access_desc, recovery_model_desc, collation_name, compatibility_level,
       is_in_standby, is_read_only, log_reuse_wait_desc, is_auto_shrink_on, snapshot_isolation_state_desc,
       is_auto_create_stats_on, is_auto_update_stats_on, is_auto_update_stats_async_on, is_ansi_null_default_on,
       is_ansi_nulls_on, is_ansi_padding_on, is_ansi_warnings_on, is_arithabort_on, is_concat_null_yields_null_on,
       is_numeric_roundabort_on, is_quoted_identifier_on, is_fulltext_enabled, is_published, is_subscribed,
       is_merge_published, is_distributor, is_sync_with_backup, is_broker_enabled,
       CAST(CASE WHEN state = 0 AND HAS_DBACCESS(name) = 1 THEN 1 ELSE 0 END AS bit) AS accessible
FROM sys.databases ORDER BY name";

        /// <summary>
        /// This gives each database's latest full backup (type 'D') as style-120 text. The LEFT
        /// JOIN keeps databases that were never backed up, with NULL. database_id 2 (tempdb) is
        /// left out.
        /// </summary>
        public const string Backups = @"
SELECT d.name, CONVERT(varchar(30), MAX(b.backup_finish_date), 120) AS finish_date
FROM sys.databases d
LEFT JOIN msdb.dbo.backupset b ON b.database_name = d.name AND b.type = 'D'
WHERE d.database_id <> 2
GROUP BY d.name";

        /// <summary>
        /// Same pattern as DbPerms: one USE-and-INSERT per reachable database is concatenated and
        /// run by EXEC, with QUOTENAME bracketing each name. Sizes count 8 KB pages, so * 8 /
        /// 1024.0 gives MB: 12,800 pages make 100.00 MB. size spans all files, while unallocated_mb
        /// counts only data files (type 0), less the reserved pages. data_mb takes heap and
        /// clustered pages (index_id below 2); index_mb takes the rest of the used pages.
        /// </summary>
        public const string DbStorage = @"
CREATE TABLE #s (dbname sysname, size decimal(18, 2), unallocated_mb decimal(18, 2), reserved_mb decimal(18, 2),
                 data_mb decimal(18, 2), index_mb decimal(18, 2), unused_mb decimal(18, 2));
DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'USE ' + QUOTENAME(name) + N';
INSERT #s SELECT DB_NAME(),
  (SELECT SUM(CAST(size AS bigint)) FROM sys.database_files) * 8 / 1024.0,
  ((SELECT SUM(CAST(size AS bigint)) FROM sys.database_files WHERE type = 0) - SUM(a.total_pages)) * 8 / 1024.0,
  SUM(a.total_pages) * 8 / 1024.0,
  SUM(CASE WHEN p.index_id < 2 THEN a.data_pages ELSE 0 END) * 8 / 1024.0,
  (SUM(a.used_pages) - SUM(CASE WHEN p.index_id < 2 THEN a.data_pages ELSE 0 END)) * 8 / 1024.0,
  (SUM(a.total_pages) - SUM(a.used_pages)) * 8 / 1024.0
FROM sys.partitions p JOIN sys.allocation_units a ON a.container_id = p.partition_id;'
FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1;
EXEC (@sql);
SELECT dbname, size, unallocated_mb, reserved_mb, data_mb, index_mb, unused_mb FROM #s;
DROP TABLE #s;";

        /// <summary>
        /// Usage counters summed per database. A database with no recorded index use has no row.
        /// </summary>
        public const string DbIndexActivity = @"
SELECT DB_NAME(database_id) AS dbname, SUM(user_scans) AS user_scans, SUM(user_seeks) AS user_seeks,
       SUM(user_updates) AS user_updates, SUM(user_lookups) AS user_lookups
FROM sys.dm_db_index_usage_stats GROUP BY database_id";

        /// <summary>
        /// Totals over the procedures whose stats this DMV still holds, grouped per database.
        /// </summary>
        public const string DbProcedureActivity = @"
SELECT DB_NAME(database_id) AS dbname, SUM(execution_count) AS execution_count, SUM(total_physical_reads) AS physical_reads,
       SUM(total_logical_reads) AS logical_reads, SUM(total_logical_writes) AS logical_writes
FROM sys.dm_exec_procedure_stats GROUP BY database_id";

        /// <summary>
        /// Unlike the procedure totals, this returns one row per trigger, by object_id, ungrouped.
        /// </summary>
        public const string DbTriggerActivity = @"
SELECT DB_NAME(database_id) AS dbname, object_id, execution_count, total_physical_reads, total_logical_reads, total_logical_writes
FROM sys.dm_exec_trigger_stats";

        /// <summary>
        /// Running traces (status 1) with the login that reads each. The LEFT JOIN keeps traces
        /// whose reader_spid matches no session.
        /// </summary>
        public const string Traces = @"
SELECT t.reader_spid, s.login_name, t.start_time
FROM sys.traces t LEFT JOIN sys.dm_exec_sessions s ON s.session_id = t.reader_spid
WHERE t.status = 1";

        /// <summary>
        /// Three result sets, in order: the groups with their primary and health, the replicas with
        /// role and modes, and the databases per replica with their send and redo queues. The first
        /// two use LEFT JOINs to the state DMVs, so groups and replicas without state rows still
        /// appear.
        /// </summary>
        public const string AlwaysOn = @"
SELECT ag.name AS group_name, gs.primary_replica, gs.synchronization_health_desc
FROM sys.availability_groups ag
LEFT JOIN sys.dm_hadr_availability_group_states gs ON gs.group_id = ag.group_id;
SELECT ag.name AS group_name, ar.replica_server_name, rs.role_desc, ar.availability_mode_desc, ar.failover_mode_desc,
       rs.connected_state_desc, rs.synchronization_health_desc
FROM sys.availability_replicas ar
JOIN sys.availability_groups ag ON ag.group_id = ar.group_id
LEFT JOIN sys.dm_hadr_availability_replica_states rs ON rs.replica_id = ar.replica_id;
SELECT ag.name AS group_name, ar.replica_server_name, DB_NAME(drs.database_id) AS database_name,
       drs.synchronization_state_desc, drs.is_suspended, drs.log_send_queue_size, drs.redo_queue_size
FROM sys.dm_hadr_database_replica_states drs
JOIN sys.availability_groups ag ON ag.group_id = drs.group_id
JOIN sys.availability_replicas ar ON ar.replica_id = drs.replica_id;";

        /// <summary>
        /// The system_health ring buffer as one XML string. No row comes back when that session or
        /// target is absent.
        /// </summary>
        public const string SystemHealthRingBuffer = @"
SELECT CAST(t.target_data AS nvarchar(max))
FROM sys.dm_xe_session_targets t
JOIN sys.dm_xe_sessions s ON s.address = t.event_session_address
WHERE s.name = N'system_health' AND t.target_name = N'ring_buffer'";

        /// <summary>
        /// One row per deadlock report found in the system_health event files, each as its XML
        /// text.
        /// </summary>
        public const string SystemHealthFileDeadlocks = @"
SELECT CAST(event_data AS nvarchar(max)) AS event_data
FROM sys.fn_xe_file_target_read_file(N'system_health*.xel', NULL, NULL, NULL)
WHERE object_name = N'xml_deadlock_report'";

        public const string KillSession = @"
DECLARE @kill nvarchar(30) = N'KILL ' + CAST(@spid AS nvarchar(10));
EXEC (@kill);";

        /// <summary>
        /// Rows of sysjobactivity are kept per Agent session, so the newest syssessions row picks
        /// the current run, and a start with no stop means the job is running. The step shown is
        /// the one after the last executed step. With last_executed_step_id NULL, the join finds
        /// step 1, but current_step_id is NULL, since NULL + 1 is NULL.
        /// </summary>
        public const string ActiveJobs = @"
SELECT j.job_id, j.name, a.start_execution_date, a.last_executed_step_id + 1 AS current_step_id, st.step_name
FROM msdb.dbo.sysjobactivity a
JOIN msdb.dbo.sysjobs j ON j.job_id = a.job_id
LEFT JOIN msdb.dbo.sysjobsteps st ON st.job_id = a.job_id AND st.step_id = ISNULL(a.last_executed_step_id, 0) + 1
WHERE a.session_id = (SELECT MAX(session_id) FROM msdb.dbo.syssessions)
  AND a.start_execution_date IS NOT NULL AND a.stop_execution_date IS NULL
ORDER BY a.start_execution_date";

        /// <summary>
        /// The best practice checks, one result set each; each row is a finding. Their names are
        /// in BpaCheckNames, in the same order.
        /// </summary>
        public const string Bpa = @"
SELECT name, compatibility_level FROM sys.databases
WHERE compatibility_level < (SELECT compatibility_level FROM sys.databases WHERE name = N'master') AND database_id > 4;
SELECT name FROM sys.databases WHERE is_auto_shrink_on = 1;
SELECT name FROM sys.databases WHERE is_auto_close_on = 1;
SELECT name, page_verify_option_desc FROM sys.databases WHERE page_verify_option_desc <> N'CHECKSUM' AND database_id <> 2;
SELECT d.name, CONVERT(varchar(30), MAX(b.backup_finish_date), 120) AS last_full_backup
FROM sys.databases d LEFT JOIN msdb.dbo.backupset b ON b.database_name = d.name AND b.type = 'D'
WHERE d.database_id <> 2 AND d.state = 0
GROUP BY d.name HAVING MAX(b.backup_finish_date) IS NULL OR MAX(b.backup_finish_date) < DATEADD(day, -7, GETDATE());
SELECT d.name, b.last_log_backup FROM sys.databases d
OUTER APPLY (SELECT MAX(backup_finish_date) AS last_log_backup FROM msdb.dbo.backupset WHERE database_name = d.name AND type = 'L') b
WHERE d.recovery_model_desc = N'FULL' AND d.state = 0 AND d.database_id <> 3
  AND (b.last_log_backup IS NULL OR b.last_log_backup < DATEADD(day, -1, GETDATE()));
SELECT DB_NAME(database_id) AS database_name, name, growth FROM sys.master_files WHERE is_percent_growth = 1;
SELECT name, value_in_use FROM sys.configurations
WHERE (name = N'max server memory (MB)' AND value_in_use = 2147483647) OR (name = N'priority boost' AND value_in_use = 1)
   OR (name = N'lightweight pooling' AND value_in_use = 1) OR (name = N'cost threshold for parallelism' AND value_in_use = 5);
SELECT DB_NAME(database_id) AS database_name, file_id, page_id, event_type, error_count, last_update_date FROM msdb.dbo.suspect_pages;
SELECT name, state_desc FROM sys.databases WHERE state_desc NOT IN (N'ONLINE', N'OFFLINE');";

        /// <summary>
        /// Titles Bpa's result sets by index: result set n gets element n. Adding or reordering a
        /// SELECT in Bpa needs the same change here, or findings show under the wrong title. The
        /// eighth check matches only the exact values named, such as cost threshold for parallelism
        /// still at 5.
        /// </summary>
        public static readonly string[] BpaCheckNames =
        {
            "Databases below the server's compatibility level", "Databases with auto shrink on",
            "Databases with auto close on", "Databases whose page verify is not CHECKSUM",
            "Databases without a full backup in 7 days", "Full recovery databases without a log backup in a day",
            "Files growing by percent", "Server settings off their best practice",
            "Suspect pages", "Databases neither online nor offline"
        };
    }
}
