/*
 * Runs six checks against a PostgreSQL server on one connection, in a fixed order, and stores them
 * as HealthChecksList: connections in use, sessions idle in a transaction, long queries,
 * transaction id age, inactive replication slots and pg_stat_statements. Each query's row is read
 * into a value tuple, and Add numbers the checks in the order they are added. The list is assigned
 * only after all queries succeed, so an error keeps the previous results and passes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using priteZaCommon.Model.Pg.PgServer;

namespace priteZaCommon.Vm.Pg
{
    /// <summary>
    /// Child of PgServerVm that runs the health checks of its PostgreSQL server.
    /// </summary>
    public class PgServerHealthCheckVm : TreeViewItemVM
    {
        /// <summary>
        /// Share of max_connections in use above which the connections check fails.
        /// </summary>
        private const double ConnectionsWarnPc = 80;

        /// <summary>
        /// Share of autovacuum_freeze_max_age that the oldest database's transaction id age may
        /// reach before the wraparound check fails.
        /// </summary>
        private const double XidAgeWarnPc = 50;

        /// <summary>
        /// Minutes a query may run before the long-running check lists it.
        /// </summary>
        private const int LongQueryMinutes = 5;

        public PgServerHealthCheckVm(PgServer server)
        {
            Server = server;
        }

        private PgServer Server { get; }

        /// <summary>
        /// The results of the last RefreshHealthChecks.
        /// </summary>
        public List<HealthCheck> HealthChecksList { get; set; } = new List<HealthCheck>();

        /// <summary>
        /// Runs the health checks on the server and puts their results in HealthChecksList.
        /// </summary>
        public async Task RefreshHealthChecks()
        {
            var checks = new List<HealthCheck>();
            using (var conn = new NpgsqlConnection(Server.ConnectionString))
            {
                // ConfigureAwait(false) on each await lets the rest of the method run on a pool
                // thread, so HealthChecksList may be set outside the caller's context.
                await conn.OpenAsync().ConfigureAwait(false);

                // The tuple is filled by column position, which is why the unnamed count column
                // maps here; the same holds for usename in the queries below. Only client backends
                // are counted against max_connections. For example, 85 of 100 gives 85%, which is
                // not below 80, so the check fails.
                var conns = await conn.QuerySingleAsync<(long used, int max)>(
                    "SELECT (SELECT count(*) FROM pg_stat_activity WHERE backend_type = 'client backend'), current_setting('max_connections')::int").ConfigureAwait(false);
                double usedPc = 100.0 * conns.used / conns.max;
                Add(checks, "Connections in use", conns.used + " of max_connections " + conns.max + " (" + usedPc.ToString("0") + "%)", usedPc < ConnectionsWarnPc);

                // The LIKE also matches the aborted form of the idle-in-transaction state.
                // Sessions come oldest first, and their seconds are rounded for display.
                var idle = (await conn.QueryAsync<(int pid, string user, double secs)>(
                    "SELECT pid, usename, extract(epoch FROM now() - state_change)::float8 FROM pg_stat_activity" +
                    " WHERE state LIKE 'idle in transaction%' ORDER BY state_change").ConfigureAwait(false)).ToList();
                Add(checks, "Sessions idle in transaction",
                    idle.Count == 0 ? "None" : string.Join("; ", idle.Select(s => "pid " + s.pid + " (" + s.user + ") idle for " + s.secs.ToString("0") + "s")),
                    idle.Count == 0);

                // This session is excluded through pg_backend_pid, and the five minutes are passed
                // as a parameter to make_interval.
                var longQueries = (await conn.QueryAsync<(int pid, string user, double secs)>(
                    "SELECT pid, usename, extract(epoch FROM now() - query_start)::float8 FROM pg_stat_activity" +
                    " WHERE state = 'active' AND pid <> pg_backend_pid() AND now() - query_start > make_interval(mins => @mins)" +
                    " ORDER BY query_start", new { mins = LongQueryMinutes }).ConfigureAwait(false)).ToList();
                Add(checks, "Queries running over " + LongQueryMinutes + " minutes",
                    longQueries.Count == 0 ? "None" : string.Join("; ", longQueries.Select(s => "pid " + s.pid + " (" + s.user + ") for " + s.secs.ToString("0") + "s")),
                    longQueries.Count == 0);

                // Only the database with the oldest datfrozenxid is read, and LIMIT 1 keeps
                // QuerySingleAsync to one row. For example, an age of 120,000,000 against a
                // setting of 200,000,000 is 60%, which is not below 50, so the check fails.
                var xid = await conn.QuerySingleAsync<(string datname, long age, long max)>(
                    "SELECT datname, age(datfrozenxid)::bigint, current_setting('autovacuum_freeze_max_age')::bigint FROM pg_database" +
                    " ORDER BY age(datfrozenxid) DESC LIMIT 1").ConfigureAwait(false);
                double xidPc = 100.0 * xid.age / xid.max;
                Add(checks, "Transaction id wraparound", "Oldest: " + xid.datname + ", age " + xid.age + " of autovacuum_freeze_max_age " + xid.max + " (" + xidPc.ToString("0") + "%)", xidPc < XidAgeWarnPc);

                var slots = (await conn.QueryAsync<string>("SELECT slot_name FROM pg_replication_slots WHERE NOT active ORDER BY slot_name").ConfigureAwait(false)).ToList();
                Add(checks, "Inactive replication slots", slots.Count == 0 ? "None" : string.Join(", ", slots), slots.Count == 0);

                // The preload setting has its spaces removed and is split on commas before the ANY
                // test. When the setting comes back NULL, replace, string_to_array and ANY all
                // yield NULL, which the nullable bool receives. The check passes only when the
                // extension exists and that result is true.
                var statements = await conn.QuerySingleAsync<(bool installed, bool? preloaded)>(
                    "SELECT EXISTS (SELECT FROM pg_extension WHERE extname = 'pg_stat_statements')," +
                    " 'pg_stat_statements' = ANY(string_to_array(replace(" +
                    "(SELECT setting FROM pg_settings WHERE name = 'shared_preload_libraries'), ' ', ''), ','))").ConfigureAwait(false);
                Add(checks, "pg_stat_statements",
                    (statements.installed ? "Installed" : "Not installed") + "; " +
                    (statements.preloaded == null ? "shared_preload_libraries is not readable by this login" : statements.preloaded.Value ? "preloaded" : "not in shared_preload_libraries"),
                    statements.installed && statements.preloaded == true);
            }
            HealthChecksList = checks;
        }

        /// <summary>
        /// SortOrder is the list's count plus one, so the first check added is 1 and the sixth is
        /// 6; reordering the Add calls reorders the checks.
        /// </summary>
        private static void Add(List<HealthCheck> checks, string name, string result, bool isOk)
        {
            checks.Add(new HealthCheck { Name = name, SortOrder = checks.Count + 1, Details = result, Passed = isOk });
        }
    }
}
