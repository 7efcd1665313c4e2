/*
 * Samples one PostgreSQL server on a single connection. RefreshAsync runs a fixed sequence of
 * catalog and statistics queries, each wrapped by Read, so a query that fails is recorded and the
 * rest still run. It then derives the wait summaries and PgMetrics from what it read. The order of
 * the steps matters: the extension list must come before the buffer cache check, and activity and
 * database statistics before the metrics. The metrics also need the previous sample's totals, kept
 * in _previousTotals. GetPermissions reads only the login's role, on a connection of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Helpers;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>
    /// A monitored PostgreSQL server and what was last read from it. The class shares its name
    /// with its namespace (as the service imports it), so code in priteZaCommon.Model.Pg must
    /// name it PgServer.PgServer.
    /// </summary>
    public class PgServer : Server
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Commits, rollbacks and blocks read over all databases at the last sample, for the rates.
        /// </summary>
        private long[] _previousTotals;

        /// <summary>
        /// The settings read into Properties, by their pg_settings names.
        /// </summary>
        private static readonly Dictionary<string, Action<PgServerPropertiesDto, string>> PropertySettings =
            new Dictionary<string, Action<PgServerPropertiesDto, string>>
            {
                { "autovacuum", (p, v) => p.AutoVacuum = v },
                { "autovacuum_max_workers", (p, v) => p.AutoVacuumMaxWorkers = v },
                { "autovacuum_vacuum_scale_factor", (p, v) => p.AutoVacuumVacuumScaleFactor = v },
                { "autovacuum_vacuum_threshold", (p, v) => p.AutoVacuumVacuumThreshold = v },
                { "autovacuum_work_mem", (p, v) => p.AutoVacuumWorkMem = v },
                { "checkpoint_timeout", (p, v) => p.CheckpointTimeout = v },
                { "client_encoding", (p, v) => p.ClientEncoding = v },
                { "cluster_name", (p, v) => p.ClusterName = v },
                { "deadlock_timeout", (p, v) => p.DeadlockTimeout = v },
                { "effective_cache_size", (p, v) => p.EffectiveCacheSize = v },
                { "lock_timeout", (p, v) => p.LockTimeout = v },
                { "log_timezone", (p, v) => p.LogTimezone = v },
                { "maintenance_work_mem", (p, v) => p.MaintenanceWorkMem = v },
                { "max_connections", (p, v) => p.MaxConnections = v },
                { "max_wal_size", (p, v) => p.MaxWalSize = v },
                { "port", (p, v) => p.Port = v },
                { "server_encoding", (p, v) => p.ServerEncoding = v },
                { "server_version", (p, v) => p.ServerVersion = v },
                { "shared_buffers", (p, v) => p.SharedBuffers = v },
                { "shared_preload_libraries", (p, v) => p.SharedPreloadLibraries = v },
                { "ssl", (p, v) => p.Ssl = v },
                { "statement_timeout", (p, v) => p.StatementTimeout = v },
                { "synchronous_commit", (p, v) => p.SynchronousCommit = v },
                { "temp_buffers", (p, v) => p.TempBuffers = v },
                { "track_activity_query_size", (p, v) => p.TrackActivityQuerySize = v },
                { "default_transaction_isolation", (p, v) => p.TransactionIsolation = v },
                { "wal_buffers", (p, v) => p.WalBuffers = v },
                { "wal_compression", (p, v) => p.WalCompression = v },
                { "work_mem", (p, v) => p.WorkMem = v }
            };

        /// <summary>
        /// current_setting returns the value formatted with its unit, unlike pg_settings.setting:
        /// shared_buffers stored as 16384 with unit 8kB comes back as 128MB. ANY matches each row
        /// against the bound names array, so only keys of PropertySettings are returned and every
        /// returned name has a setter.
        /// </summary>
        private const string PropertiesSql =
            "SELECT name, current_setting(name) AS value FROM pg_settings WHERE name = ANY(@names)";

        /// <summary>
        /// The aliases drop the underscores so that Dapper, whose column matching ignores case, can
        /// map each column onto the PgSettings property of the same name.
        /// </summary>
        private const string SettingsSql =
            "SELECT name, setting, unit, category, short_desc AS shortdesc, context, vartype, source," +
            " boot_val AS bootval, reset_val AS resetval, pending_restart AS pendingrestart" +
            " FROM pg_settings ORDER BY name";

        /// <summary>
        /// pg_backend_pid excludes the monitor's own backend, so its queries are not counted as
        /// sessions. pg_blocking_pids gives the pids this session waits on, and an empty array when
        /// it waits on none; ComputeMetrics counts blocked sessions from that. client_addr is cast
        /// to text so it maps onto a string.
        /// </summary>
        private const string ActivitySql =
            "SELECT pid, datname, usename AS username, application_name AS applicationname," +
            " client_addr::text AS clientaddr, backend_start AS backendstart, xact_start AS xactstart," +
            " query_start AS querystart, state_change AS statechange, wait_event_type AS waiteventtype," +
            " wait_event AS waitevent, state, backend_type AS backendtype, query," +
            " pg_blocking_pids(pid) AS blockedby" +
            " FROM pg_stat_activity WHERE pid <> pg_backend_pid() ORDER BY pid";

        /// <summary>
        /// The row with a null datname holds shared-object statistics, not a database's. It is
        /// dropped so that the sums in ComputeMetrics cover databases only.
        /// </summary>
        private const string StatDatabaseSql =
            "SELECT datname, numbackends, xact_commit AS xactcommit, xact_rollback AS xactrollback," +
            " blks_read AS blksread, blks_hit AS blkshit, tup_returned AS tupreturned, tup_fetched AS tupfetched," +
            " tup_inserted AS tupinserted, tup_updated AS tupupdated, tup_deleted AS tupdeleted, conflicts," +
            " temp_files AS tempfiles, temp_bytes AS tempbytes, deadlocks, blk_read_time AS blkreadtime," +
            " blk_write_time AS blkwritetime, stats_reset AS statsreset" +
            " FROM pg_stat_database WHERE datname IS NOT NULL ORDER BY datname";

        private const string StatIoSql =
            "SELECT backend_type AS backendtype, object, context, reads, writes, extends, hits, evictions, fsyncs" +
            " FROM pg_stat_io";

        /// <summary>
        /// Lag intervals become seconds as float8, and a null interval stays null after extract.
        /// LSNs are cast to text for string properties.
        /// </summary>
        private const string ReplicationSql =
            "SELECT pid, usename AS username, application_name AS applicationname, client_addr::text AS clientaddr," +
            " state, sent_lsn::text AS sentlsn, write_lsn::text AS writelsn, flush_lsn::text AS flushlsn," +
            " replay_lsn::text AS replaylsn, extract(epoch FROM write_lag)::float8 AS writelagsecs," +
            " extract(epoch FROM flush_lag)::float8 AS flushlagsecs, extract(epoch FROM replay_lag)::float8 AS replaylagsecs," +
            " sync_state AS syncstate FROM pg_stat_replication";

        /// <summary>
        /// Aggregates all of pg_buffercache into one row. A buffer with no relfilenode holds no
        /// page and counts as unused, and pinned means at least one backend holds a pin on it.
        /// </summary>
        private const string BufferCacheSql =
            "SELECT count(*) FILTER (WHERE relfilenode IS NOT NULL) AS buffersused," +
            " count(*) FILTER (WHERE relfilenode IS NULL) AS buffersunused," +
            " count(*) FILTER (WHERE isdirty) AS buffersdirty," +
            " count(*) FILTER (WHERE pinning_backends > 0) AS bufferspinned," +
            " avg(usagecount)::float8 AS usagecountavg FROM pg_buffercache";

        private const string ProgressVacuumSql =
            "SELECT pid, datname, relid::bigint AS relid, phase, heap_blks_total AS heapblkstotal," +
            " heap_blks_scanned AS heapblksscanned, heap_blks_vacuumed AS heapblksvacuumed," +
            " index_vacuum_count AS indexvacuumcount FROM pg_stat_progress_vacuum";

        private const string ExtensionsSql = "SELECT extname AS name, extversion AS version FROM pg_extension ORDER BY extname";

        private const string StartTimeSql = "SELECT pg_postmaster_start_time()";

        /// <summary>
        /// Reads the login's own role. pg_has_role with USAGE is true when the login holds the
        /// privileges of the named predefined role, either directly or through inherited
        /// membership.
        /// </summary>
        private const string RoleSql =
            "SELECT rolname AS rolename, rolsuper AS issuperuser, rolcreaterole AS cancreaterole," +
            " rolcreatedb AS cancreatedb, rolcanlogin AS canlogin, rolreplication AS isreplication," +
            " rolbypassrls AS bypassrls, rolconnlimit AS connectionlimit, rolvaliduntil AS validuntil," +
            " pg_has_role(current_user, 'pg_monitor', 'USAGE') AS haspgmonitor," +
            " pg_has_role(current_user, 'pg_read_all_settings', 'USAGE') AS haspgreadallsettings," +
            " pg_has_role(current_user, 'pg_read_all_stats', 'USAGE') AS haspgreadallstats," +
            " pg_has_role(current_user, 'pg_read_server_files', 'USAGE') AS haspgreadserverfiles," +
            " pg_has_role(current_user, 'pg_signal_backend', 'USAGE') AS haspgsignalbackend" +
            " FROM pg_roles WHERE rolname = current_user";

        /// <summary>
        /// Lists by name the roles the login is a direct member of; memberships held through those
        /// roles are not followed.
        /// </summary>
        private const string MemberOfSql =
            "SELECT r.rolname FROM pg_auth_members m JOIN pg_roles r ON r.oid = m.roleid" +
            " WHERE m.member = (SELECT oid FROM pg_roles WHERE rolname = current_user) ORDER BY r.rolname";

        /// <summary>
        /// Builds the connection string once and hands it to the session, log and query helpers,
        /// which open their own connections with it. The host part of name, split from any port, is
        /// where HostOsMetrics collects with the OS login.
        /// </summary>
        public PgServer(string name, string userName, string password, string osUserName, string osPassword,
            int refreshIntervalSecs)
        {
            Name = name;
            DisplayName = name;
            RefreshIntervalSecs = refreshIntervalSecs;
            ConnectionString = PgDataAccess.BuildConnectionString(name, userName, password);

            string host;
            int port;
            PgDataAccess.SplitServerName(name, out host, out port);
            HostOsMetrics = new HostOsMetrics(host, osUserName, osPassword);
            SqlErrorManager = new SqlErrorManager();
            Properties = new PgServerPropertiesDto();
            Sessions = new PgSessions(ConnectionString);
            ServerLog = new PgServerLog(ConnectionString);
            Queries = new PgQueries(ConnectionString);
        }

        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }
        public int RefreshIntervalSecs { get; set; }
        /// <summary>
        /// Command timeout in seconds for every query of RefreshAsync and ReadRole; it does not
        /// govern opening the connection.
        /// </summary>
        public int QueryTimeoutSeconds { get; set; } = 10;

        /// <summary>
        /// Why the last connection attempt failed; null after a successful one.
        /// </summary>
        public string SqlConnectionErrorMessage { get; set; }

        public HostOsMetrics HostOsMetrics { get; set; }
        public SqlErrorManager SqlErrorManager { get; set; }
        public PgServerPropertiesDto Properties { get; set; }
        public PgSessions Sessions { get; set; }
        public PgServerLog ServerLog { get; set; }
        public PgQueries Queries { get; set; }

        public PgRoleDto PgRoleDto { get; set; }
        public List<PgSettings> PgSettingsList { get; set; } = new List<PgSettings>();
        public List<PgStatDatabase> PgStatDatabaseList { get; set; } = new List<PgStatDatabase>();
        public List<PgStatIo> PgStatIoList { get; set; } = new List<PgStatIo>();
        public List<PgStatReplication> PgStatReplicationList { get; set; } = new List<PgStatReplication>();
        public PgBufferCacheSummary PgBufferCacheSummary { get; set; }
        public List<PgStatProgressVacuum> PgStatProgressVacuumList { get; set; } = new List<PgStatProgressVacuum>();
        public List<PgWaitTypeByPid> PgWaitTypeByPidList { get; set; } = new List<PgWaitTypeByPid>();
        public List<PgWait> Waits { get; set; } = new List<PgWait>();
        public PgMetrics Metrics { get; set; }

        /// <summary>
        /// True when the pg_stat_statements extension is installed.
        /// </summary>
        public bool HasPgStatStatements { get; set; }

        /// <summary>
        /// True when the pg_show_plans extension is installed.
        /// </summary>
        public bool HasPgShowPlans { get; set; }

        public List<PgExtension> PgExtensions { get; set; } = new List<PgExtension>();

        /// <summary>
        /// Samples the server once. A connection that cannot open, or breaks, throws (and leaves
        /// IsConnected false); a monitoring query that fails on an open connection is kept in
        /// SqlErrorManager and leaves its figures as they were.
        /// The host's OS metrics are read last, while an OS login is kept.
        /// </summary>
        public async Task RefreshAsync()
        {
            // Holds the errors of this sample only. They reach SqlErrorManager after every query
            // has run, and not at all if the sample throws.
            var errors = new List<LoggedSqlError>();
            NpgsqlConnection conn = new NpgsqlConnection(ConnectionString);
            try
            {
                try
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    IsConnected = false;
                    SqlConnectionErrorMessage = ex.Message;
                    // Rethrown so the caller sees the failure. No query of this sample runs, but
                    // finally still disposes the connection.
                    throw;
                }
                IsConnected = true;
                SqlConnectionErrorMessage = null;

                // Read first because the buffer cache step below checks this list for
                // pg_buffercache.
                await Read(conn, errors, "pg_extension", async c =>
                {
                    PgExtensions = (await c.QueryAsync<PgExtension>(ExtensionsSql, commandTimeout: QueryTimeoutSeconds)).ToList();
                    HasPgStatStatements = PgExtensions.Any(e => e.Name == "pg_stat_statements");
                    HasPgShowPlans = PgExtensions.Any(e => e.Name == "pg_show_plans");
                });
                await Read(conn, errors, "properties", async c =>
                {
                    var rows = await c.QueryAsync<(string name, string value)>(PropertiesSql,
                        new { names = PropertySettings.Keys.ToArray() }, commandTimeout: QueryTimeoutSeconds);
                    // A fresh DTO is filled and swapped in only after every row has been applied,
                    // so a failure leaves the previous Properties whole. A setting the server
                    // lacks keeps its default in the new DTO. MaintenanceDb is the database this
                    // connection opened.
                    var properties = new PgServerPropertiesDto { MaintenanceDb = c.Database };
                    foreach (var row in rows)
                        PropertySettings[row.name](properties, row.value);
                    Properties = properties;
                });
                await Read(conn, errors, "pg_settings", async c =>
                    PgSettingsList = (await c.QueryAsync<PgSettings>(SettingsSql, commandTimeout: QueryTimeoutSeconds)).ToList());
                await Read(conn, errors, "pg_roles", async c => await ReadRole(c));
                await Read(conn, errors, "pg_stat_activity", async c =>
                {
                    var activity = (await c.QueryAsync<PgStatActivity>(ActivitySql, commandTimeout: QueryTimeoutSeconds)).ToList();
                    Sessions.PgStatActivityList = activity;
                    // Only sessions with a wait event are kept. Waits then groups them by type and
                    // event: three sessions on one event and one on another give two entries, with
                    // counts 3 and 1, the larger first.
                    PgWaitTypeByPidList = activity.Where(a => a.WaitEvent != null)
                        .Select(a => new PgWaitTypeByPid { Pid = a.Pid, WaitEventType = a.WaitEventType, WaitEvent = a.WaitEvent, State = a.State, BlockedBy = a.BlockedBy })
                        .ToList();
                    Waits = activity.Where(a => a.WaitEvent != null)
                        .GroupBy(a => new { a.WaitEventType, a.WaitEvent })
                        .Select(g => new PgWait { WaitEventType = g.Key.WaitEventType, WaitEvent = g.Key.WaitEvent, Sessions = g.Count() })
                        .OrderByDescending(w => w.Sessions).ToList();
                });
                await Read(conn, errors, "pg_stat_database", async c =>
                    PgStatDatabaseList = (await c.QueryAsync<PgStatDatabase>(StatDatabaseSql, commandTimeout: QueryTimeoutSeconds)).ToList());
                await Read(conn, errors, "pg_stat_io", async c =>
                {
                    // to_regclass yields null rather than an error for a missing relation. On a
                    // server without pg_stat_io the list is emptied instead of an error being
                    // logged on every sample.
                    bool exists = await c.ExecuteScalarAsync<bool>("SELECT to_regclass('pg_catalog.pg_stat_io') IS NOT NULL", commandTimeout: QueryTimeoutSeconds);
                    PgStatIoList = exists
                        ? (await c.QueryAsync<PgStatIo>(StatIoSql, commandTimeout: QueryTimeoutSeconds)).ToList()
                        : new List<PgStatIo>();
                });
                await Read(conn, errors, "pg_stat_replication", async c =>
                    PgStatReplicationList = (await c.QueryAsync<PgStatReplication>(ReplicationSql, commandTimeout: QueryTimeoutSeconds)).ToList());
                // Relies on PgExtensions from the first step; if that step failed in this sample,
                // the previous sample's list decides.
                await Read(conn, errors, "pg_buffercache", async c =>
                    PgBufferCacheSummary = PgExtensions.Any(e => e.Name == "pg_buffercache")
                        ? await c.QuerySingleAsync<PgBufferCacheSummary>(BufferCacheSql, commandTimeout: QueryTimeoutSeconds)
                        : null);
                await Read(conn, errors, "pg_stat_progress_vacuum", async c =>
                    PgStatProgressVacuumList = (await c.QueryAsync<PgStatProgressVacuum>(ProgressVacuumSql, commandTimeout: QueryTimeoutSeconds)).ToList());
                // Must come after pg_stat_activity and pg_stat_database, whose lists
                // ComputeMetrics reads. If either of those steps failed, that list's previous
                // contents are used.
                await Read(conn, errors, "metrics", async c =>
                    Metrics = ComputeMetrics(await c.ExecuteScalarAsync<DateTime>(StartTimeSql, commandTimeout: QueryTimeoutSeconds)));
            }
            catch (NpgsqlException)
            {
                // Read lets an NpgsqlException through only once the connection is no longer open,
                // so this records whether the connection was lost. The sample's error list is
                // dropped along with the exception.
                IsConnected = conn.State == System.Data.ConnectionState.Open;
                throw;
            }
            finally
            {
                conn.Dispose();
            }
            // Reached only when no exception escaped. A sample that lost its connection therefore
            // neither replaces the stored errors nor refreshes the OS metrics.
            SqlErrorManager.SetSampleErrors(errors);
            await HostOsMetrics.Refresh().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one monitoring query; its failure is noted as a LoggedSqlError.
        /// </summary>
        private static async Task Read(NpgsqlConnection conn, List<LoggedSqlError> errors, string query, Func<NpgsqlConnection, Task> read)
        {
            try
            {
                // The exception filter runs before the stack unwinds. A failure with the
                // connection still open is logged and swallowed so the next query runs. One that
                // leaves the connection broken, or any exception that is not an NpgsqlException,
                // propagates to RefreshAsync.
                await read(conn).ConfigureAwait(false);
            }
            catch (NpgsqlException ex) when (conn.State == System.Data.ConnectionState.Open)
            {
                logger.Warn("PostgreSQL monitoring query " + query + " failed: " + ex.Message);
                errors.Add(new LoggedSqlError { Time = DateTime.Now, Query = query, Message = ex.Message });
            }
        }

        /// <summary>
        /// Counts come from pg_stat_activity. Connections counts client backends only, and the
        /// idle-in-transaction check matches both the plain and the aborted state by prefix. A
        /// session counts as blocked when its blocking pid array is non-empty, and Deadlocks sums
        /// that counter over the databases.
        /// </summary>
        private PgMetrics ComputeMetrics(DateTime serverStartTime)
        {
            var activity = Sessions.PgStatActivityList;
            var metrics = new PgMetrics
            {
                SampleTime = DateTime.Now,
                ServerStartTime = serverStartTime,
                Connections = activity.Count(a => a.BackendType == "client backend"),
                ActiveSessions = activity.Count(a => a.State == "active"),
                IdleInTransactionSessions = activity.Count(a => a.State != null && a.State.StartsWith("idle in transaction")),
                BlockedSessions = activity.Count(a => a.BlockedBy != null && a.BlockedBy.Length > 0),
                Deadlocks = PgStatDatabaseList.Sum(d => d.Deadlocks)
            };
            // Cache hit percentage over all databases: 900 hits and 100 reads give 100 * 900 /
            // 1000 = 90. With no block activity at all, the figure is left unset instead of
            // dividing by zero.
            long hit = PgStatDatabaseList.Sum(d => d.BlksHit);
            long read = PgStatDatabaseList.Sum(d => d.BlksRead);
            if (hit + read > 0)
                metrics.CacheHitPc = 100.0 * hit / (hit + read);

            // Rates need the previous sample's time from Metrics and its totals from
            // _previousTotals, so the first sample has no rates.
            var previous = Metrics;
            if (previous != null && _previousTotals != null)
            {
                // Commits totalling 1200 at the previous sample and 1500 now, 10 seconds apart,
                // give 30 per second. An interval of zero or less leaves the rates unset.
                double secs = (metrics.SampleTime - previous.SampleTime).TotalSeconds;
                if (secs > 0)
                {
                    metrics.CommitsPerSec = (PgStatDatabaseList.Sum(d => d.XactCommit) - _previousTotals[0]) / secs;
                    metrics.RollbacksPerSec = (PgStatDatabaseList.Sum(d => d.XactRollback) - _previousTotals[1]) / secs;
                    metrics.BlocksReadPerSec = (read - _previousTotals[2]) / secs;
                }
            }
            // Kept in the order commits, rollbacks, blocks read, matching the indexes used above.
            _previousTotals = new[] { PgStatDatabaseList.Sum(d => d.XactCommit), PgStatDatabaseList.Sum(d => d.XactRollback), read };
            return metrics;
        }

        private async Task<PgRoleDto> ReadRole(NpgsqlConnection conn)
        {
            // QuerySingleAsync requires exactly one row, and the role query filters on
            // current_user to return the login's own role.
            var role = await conn.QuerySingleAsync<PgRoleDto>(RoleSql, commandTimeout: QueryTimeoutSeconds).ConfigureAwait(false);
            role.MemberOf = (await conn.QueryAsync<string>(MemberOfSql, commandTimeout: QueryTimeoutSeconds).ConfigureAwait(false)).ToList();
            // Stored as a side effect, so both RefreshAsync and GetPermissions keep PgRoleDto
            // current.
            PgRoleDto = role;
            return role;
        }

        /// <summary>
        /// Reads the permissions of the monitoring login's role.
        /// </summary>
        public async Task<PgRoleDto> GetPermissions()
        {
            // Leaves IsConnected and the sample's errors unchanged; a failure to open or read
            // propagates to the caller.
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                return await ReadRole(conn).ConfigureAwait(false);
            }
        }
    }
}
