/*
 * Tests the service's PostgreSQL monitoring against a live test server. Every test shares one
 * Monitored fixture: one service and the i4_mon role it logs in with. Server-side work that the
 * service must observe is done through PgTestServer connections, such as opening sessions, running
 * statements and causing a deadlock. Because the service only sees that work once it samples
 * again, the tests poll its status with WaitFor. A test that changes a shared role, table or
 * extension restores it in a finally block, so later tests still see the fixture as it was
 * created.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using priteZaCommon;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// Monitors the tests' PostgreSQL server through the service, as the login i4_mon: a role
    /// made here with CREATEDB, pg_monitor and its own work_mem. Settings and extensions that a
    /// figure needs (pg_stat_statements preloaded, the logging collector) are read from the
    /// server, and where one is off the operation's error or empty path is what is checked.
    /// </summary>
    public class PgMonitoringTests : IClassFixture<PgMonitoringTests.Monitored>
    {
        /// <summary>
        /// The role name is concatenated into the SQL the fixture and tests run, so it must stay a
        /// plain identifier.
        /// </summary>
        public const string Login = "i4_mon";
        public const string LoginPassword = "i4_mon_pw";

        /// <summary>
        /// xUnit builds this fixture once for the class and passes the same instance to every test,
        /// so its service and role are shared.
        /// </summary>
        private readonly Monitored _m;

        public PgMonitoringTests(Monitored monitored)
        {
            _m = monitored;
        }

        /// <summary>
        /// One service with the server added through RequestConnectPgServer as i4_mon.
        /// </summary>
        public class Monitored : IDisposable
        {
            public readonly WcfService Service;
            public readonly string Name = PgTestServer.Name();

            /// <summary>
            /// The role is dropped first, so a role left behind by an earlier run cannot make
            /// CREATE ROLE fail. The work_mem is set on the role, so the settings test can find it
            /// reported with source "user".
            /// </summary>
            public Monitored()
            {
                PgTestServer.Exec("DROP ROLE IF EXISTS " + Login);
                PgTestServer.Exec("CREATE ROLE " + Login + " LOGIN CREATEDB PASSWORD '" + LoginPassword + "' IN ROLE pg_monitor");
                PgTestServer.Exec("ALTER ROLE " + Login + " SET work_mem = '7MB'");
                Service = TestService.Start(2);
                // The connect call answers an empty string on success and an error message
                // otherwise. Throwing here fails every test in the class at once, instead of
                // letting each fail on its own.
                string result = Service.RequestConnectPgServer(Name, Login, LoginPassword).Result;
                if (result != "")
                    throw new InvalidOperationException(result);
            }

            /// <summary>
            /// The service's entry for the server is stopped before the role it logs in with is
            /// dropped.
            /// </summary>
            public void Dispose()
            {
                PgTestServer.Stop(Service, Name);
                PgTestServer.Exec("DROP ROLE IF EXISTS " + Login);
            }
        }

        /// <summary>
        /// The scalar is cast to bool, so the SQL passed in must return one boolean value; anything
        /// else throws an InvalidCastException.
        /// </summary>
        private static bool ServerSays(string sql)
        {
            using (var conn = PgTestServer.Open())
                return (bool)PgTestServer.Scalar(conn, sql);
        }

        [Fact]
        public void The_status_carries_the_servers_version_settings_role_and_the_session_the_test_opened()
        {
            using (var probe = PgTestServer.Open(applicationName: "i4_probe"))
            {
                int pid = (int)PgTestServer.Scalar(probe, "SELECT pg_backend_pid()");
                // The session is only reported after the service samples again, so the status is
                // polled until the probe's pid appears.
                Assert.True(PgTestServer.WaitFor(() => PgTestServer.Status(_m.Service, _m.Name).PgStatActivityList.Any(a => a.Pid == pid)));
                var status = PgTestServer.Status(_m.Service, _m.Name);

                var session = status.PgStatActivityList.Single(a => a.Pid == pid);
                Assert.Equal("i4_probe", session.ApplicationName);
                Assert.Equal("priteza", session.UserName);
                // The query reported for a session is the last one it ran, which here is the pid
                // lookup.
                Assert.Equal("SELECT pg_backend_pid()", session.Query);
                Assert.Equal(PgTestServer.Scalar(probe, "SHOW server_version"), status.Properties.ServerVersion);
                Assert.Equal("7MB", status.Properties.WorkMem);
                Assert.Equal("postgres", status.Properties.MaintenanceDb);
                Assert.Equal(Login, status.PgRoleDto.RoleName);
                Assert.Contains(status.PgStatDatabaseList, d => d.DatName == "postgres");
                // At least one connection is counted because the probe is still open.
                Assert.True(status.Metrics.Connections >= 1);
                Assert.True(status.IsConnected);
                Assert.Null(status.ErrorMessage);
            }
        }

        [Fact]
        public void The_settings_show_the_setting_the_login_was_given()
        {
            var workMem = _m.Service.GetPgSettingsAsync(_m.Name).Result.Single(s => s.Name == "work_mem");
            // The role was given '7MB', and the server reports it in kB: 7 × 1024 = 7168.
            Assert.Equal("7168", workMem.Setting);
            Assert.Equal("kB", workMem.Unit);
            Assert.Equal("user", workMem.Source);
        }

        [Fact]
        public void The_permissions_are_those_of_the_role_created()
        {
            var role = _m.Service.GetPgServerPerms(_m.Name).Result;
            Assert.Equal(Login, role.RoleName);
            Assert.False(role.IsSuperuser);
            Assert.True(role.CanCreateDb);
            Assert.False(role.CanCreateRole);
            Assert.Contains("pg_monitor", role.MemberOf);
            Assert.True(role.HasPgMonitor);
            Assert.True(role.HasPgReadAllStats);
            Assert.False(role.HasPgReadServerFiles);
        }

        [Fact]
        public void The_session_detail_explains_the_query_of_a_session_and_runs_nothing_that_writes()
        {
            // The probe runs a statement naming i4_x so that its text can be found in the activity
            // list.
            using (var probe = PgTestServer.Open())
            {
                int pid = (int)PgTestServer.Scalar(probe, "SELECT pg_backend_pid()");
                PgTestServer.Scalar(probe, "SELECT relname FROM pg_class WHERE relname = 'i4_x'");
                Assert.True(PgTestServer.WaitFor(() => PgTestServer.Status(_m.Service, _m.Name).PgStatActivityList.Any(a => a.Pid == pid && a.Query.Contains("i4_x"))));
            }
            // The query text is read back from the service rather than written out, so the explain
            // request gets exactly the text the service reported.
            string query = PgTestServer.Status(_m.Service, _m.Name).PgStatActivityList.First(a => a.Query.Contains("'i4_x'")).Query;
            var detail = _m.Service.GetPgSessionDetail(_m.Name, query).Result;
            Assert.Equal(query, detail.Query);
            Assert.Contains("pg_class", detail.Plan);

            // The table is owned by i4_mon, so the DROP below would succeed if the session detail
            // executed it. A null plan and a table that still exists show the second statement was
            // not run.
            PgTestServer.Exec("DROP TABLE IF EXISTS i4_keep; CREATE TABLE i4_keep (id int)");
            PgTestServer.Exec("ALTER TABLE i4_keep OWNER TO " + Login);
            try
            {
                detail = _m.Service.GetPgSessionDetail(_m.Name, "SELECT 1; DROP TABLE i4_keep").Result;
                Assert.Null(detail.Plan);
                Assert.True(ServerSays("SELECT to_regclass('i4_keep') IS NOT NULL"));
            }
            finally
            {
                // The table must be gone before the fixture drops i4_mon, because a role that
                // still owns objects cannot be dropped.
                PgTestServer.Exec("DROP TABLE IF EXISTS i4_keep");
            }
        }

        [Fact]
        public void The_statement_analysis_lists_a_statement_run_when_pg_stat_statements_is_loaded()
        {
            // Spaces are stripped and the setting is split on commas, so 'auto_explain,
            // pg_stat_statements' still matches.
            bool loaded = ServerSays("SELECT 'pg_stat_statements' = ANY(string_to_array(replace(current_setting('shared_preload_libraries'), ' ', ''), ','))");
            // The extension is created only when the library is preloaded and the extension is
            // absent. The finally block then drops it only if it was created here.
            bool created = loaded && !ServerSays("SELECT EXISTS (SELECT FROM pg_extension WHERE extname = 'pg_stat_statements')");
            if (created)
                PgTestServer.Exec("CREATE EXTENSION pg_stat_statements");
            try
            {
                // The analysis shows the 100 statements of most time: start the count afresh.
                if (loaded)
                    PgTestServer.Exec("SELECT pg_stat_statements_reset()");
                using (var conn = PgTestServer.Open())
                    PgTestServer.Scalar(conn, "SELECT count(*) AS i4_statement FROM pg_class");
                var statements = _m.Service.GetPgServerStatementAnalysis(_m.Name).Result;
                if (loaded)
                    Assert.Contains(statements, s => s.Query.Contains("i4_statement") && s.UserName == "priteza" && s.Calls >= 1);
                else
                    Assert.Null(statements);
            }
            finally
            {
                if (created)
                    PgTestServer.Exec("DROP EXTENSION pg_stat_statements");
            }
        }

        /// <summary>
        /// The health-check test keeps the probe inside an open transaction while the checks run.
        /// </summary>
        [Fact]
        public void The_health_checks_report_a_session_left_idle_in_transaction()
        {
            using (var probe = PgTestServer.Open())
            {
                // BEGIN with no COMMIT leaves the probe's session idle in transaction until the
                // connection is disposed.
                PgTestServer.Scalar(probe, "BEGIN; SELECT 1");
                int pid = (int)PgTestServer.Scalar(probe, "SELECT pg_backend_pid()");
                var checks = _m.Service.RequestPgServerHealthChecks(_m.Name).Result;
                var idle = checks.Single(c => c.Name == "Sessions idle in transaction");
                Assert.False(idle.Passed);
                // The trailing space keeps pid 12 from matching a detail that reads "pid 123".
                Assert.Contains("pid " + pid + " ", idle.Details);
                // Sort orders must run 1, 2, …, Count in the order the checks are returned.
                Assert.Equal(Enumerable.Range(1, checks.Count), checks.Select(c => c.SortOrder));
            }
        }

        /// <summary>
        /// The log is read as the superuser priteza (pg_read_file); the server is added for it.
        /// </summary>
        [Fact]
        public void The_log_shows_an_error_and_a_deadlock_caused_here_when_the_logging_collector_runs()
        {
            // A second server entry is added under this name with the superuser login, because
            // i4_mon cannot read the log file.
            string name = PgTestServer.Name("localhost");
            var service = _m.Service;
            bool collecting = ServerSays("SELECT current_setting('logging_collector')::bool");
            var monitorSettings = service.GetPgLogSettings(_m.Name).Result;
            // Under i4_mon the log settings still report the collector, but not the current file.
            Assert.Equal(collecting ? "on" : "off", monitorSettings.LoggingCollector);
            Assert.False(monitorSettings.CanReadLogFile);
            Assert.Null(monitorSettings.CurrentLogFile);
            Assert.Equal("", service.RequestConnectPgServer(name, "priteza", "priteza").Result);
            try
            {
                Assert.Equal(collecting, service.GetPgLogSettings(name).Result.CurrentLogFile != null);
                using (var conn = PgTestServer.Open())
                    Assert.Throws<PostgresException>(() => PgTestServer.Scalar(conn, "SELECT 1/0 AS i4_log_error"));
                CauseDeadlock();

                var entries = service.GetPgLogEntries(name, 60).Result;
                var deadlocks = service.GetPgDeadlocks(name).Result;
                if (collecting)
                {
                    Assert.Contains(entries, e => e.Level == "ERROR" && e.Message == "division by zero" && e.Details.Contains("i4_log_error"));
                    Assert.Contains(deadlocks, d => d.Detail.Contains("UPDATE i4_dl") && d.Statement.StartsWith("UPDATE i4_dl"));
                }
                else
                {
                    // When the collector is off, the log entries come back null while the
                    // deadlocks come back as an empty list.
                    Assert.Null(entries);
                    Assert.Empty(deadlocks);
                }
            }
            finally
            {
                // The extra server entry is removed even when an assertion fails, so it does not
                // stay in the shared service.
                service.RequestDisconnectServer(name, InstanceType.PostgreSql);
                PgTestServer.Exec("DROP TABLE IF EXISTS i4_dl");
            }
        }

        /// <summary>
        /// Each transaction locks one row and then asks for the other's, so the server's deadlock
        /// detection must abort one of them with SQLSTATE 40P01.
        /// </summary>
        private static void CauseDeadlock()
        {
            PgTestServer.Exec("DROP TABLE IF EXISTS i4_dl; CREATE TABLE i4_dl (id int PRIMARY KEY, v int); INSERT INTO i4_dl VALUES (1, 0), (2, 0)");
            using (var a = PgTestServer.Open())
            using (var b = PgTestServer.Open())
            {
                PgTestServer.Scalar(a, "BEGIN; UPDATE i4_dl SET v = 1 WHERE id = 1");
                PgTestServer.Scalar(b, "BEGIN; UPDATE i4_dl SET v = 2 WHERE id = 2");
                var first = Task.Run(() => PgTestServer.Scalar(a, "UPDATE i4_dl SET v = 1 WHERE id = 2"));
                // The pause lets a's update start waiting on row 2 before b asks for row 1, so the
                // lock cycle forms in that order.
                System.Threading.Thread.Sleep(500);
                var second = Task.Run(() => PgTestServer.Scalar(b, "UPDATE i4_dl SET v = 2 WHERE id = 1"));
                // Task.WaitAll wraps a failed task's exception in an AggregateException. The
                // aborted transaction releases its locks, so the other update can then finish.
                var failed = Assert.ThrowsAny<AggregateException>(() => Task.WaitAll(first, second));
                Assert.Contains(failed.InnerExceptions, e => e is PostgresException && ((PostgresException)e).SqlState == "40P01");
            }
        }

        [Fact]
        public void A_query_the_login_may_not_run_is_logged_and_the_sample_goes_on()
        {
            // The extension is created only if absent and dropped afterwards only if it was
            // created here.
            bool created = !ServerSays("SELECT EXISTS (SELECT FROM pg_extension WHERE extname = 'pg_buffercache')");
            if (created)
                PgTestServer.Exec("CREATE EXTENSION pg_buffercache");
            // Revoking pg_monitor denies the login the pg_buffercache query. The grant in the
            // finally block restores it, because the other tests share this role.
            PgTestServer.Exec("REVOKE pg_monitor FROM " + Login);
            try
            {
                // The null-conditional makes a null error list compare as false, so polling goes
                // on until at least one error is logged.
                Assert.True(PgTestServer.WaitFor(() => PgTestServer.Status(_m.Service, _m.Name).LoggedSqlErrors?.Count > 0));
                var status = PgTestServer.Status(_m.Service, _m.Name);
                // Single also checks that pg_buffercache was the only query that failed. The rest
                // of the sample, such as the activity list, is still filled in.
                var error = status.LoggedSqlErrors.Single();
                Assert.Equal("pg_buffercache", error.Query);
                Assert.Contains("permission denied", error.Message);
                Assert.True(status.IsConnected);
                Assert.Null(status.ErrorMessage);
                Assert.Null(status.PgBufferCacheSummary);
                Assert.NotEmpty(status.PgStatActivityList);
            }
            finally
            {
                PgTestServer.Exec("GRANT pg_monitor TO " + Login);
                if (created)
                    PgTestServer.Exec("DROP EXTENSION pg_buffercache");
            }
        }

        /// <summary>
        /// Each operation is called with a server name the service does not know.
        /// </summary>
        [Fact]
        public void An_unknown_server_takes_each_operations_error_path()
        {
            var service = _m.Service;
            const string unknown = "i4-no-such-server";
            Assert.Null(service.GetPgSettingsAsync(unknown).Result);
            // The permissions call still answers an object, with a null role name, rather than
            // null.
            Assert.Null(service.GetPgServerPerms(unknown).Result.RoleName);
            Assert.Null(service.GetPgServerStatementAnalysis(unknown).Result);
            Assert.Null(service.GetPgLogSettings(unknown).Result);
            Assert.Null(service.GetPgLogEntries(unknown).Result);
            Assert.Empty(service.GetPgDeadlocks(unknown).Result);
            Assert.Empty(service.RequestPgServerHealthChecks(unknown).Result);
            Assert.Null(service.GetPgSessionDetail(unknown, "SELECT 1").Result.Plan);
            // The OS login test answers an empty string for an unknown server.
            Assert.Equal("", service.TestPgOSLogin(unknown, "user", Convert.ToBase64String(new byte[] { 65 })).Result);
        }
    }
}
