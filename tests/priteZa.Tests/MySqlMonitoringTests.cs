/*
 * Exercises the MySQL side of the service against a live local server. The constructor recreates
 * i6_db with a two-row InnoDB table and two secondary indexes. Dispose drops that database and the
 * limited login i6_lim, and the constructor calls it first so leftovers from an earlier run are
 * cleared. Most tests go through WithServer, which starts the service, connects the server under a
 * chosen login, runs the body and stops the server again. Sampling is asynchronous, so Status
 * reads the latest figures while NextStatus and Until poll every 200 ms. Other helpers read and
 * write conf.xml in the test data folder and run SQL on fresh, unpooled admin connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using MySqlConnector;
using priteZaCommon;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Vm.MySql;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// MySQL/MariaDB monitoring against the local MariaDB (login priteza/priteza, performance_schema
    /// on), the OS login against the local SSH server (login priteza/priteza), and the RDS CPU
    /// figure against a local CloudWatch listener. Test objects are named i6_*.
    /// </summary>
    public class MySqlMonitoringTests : IDisposable
    {
        private const string Server = "127.0.0.1";
        /// <summary>
        /// Open adds Pooling=false to this string, so every helper call gets its own session.
        /// </summary>
        private const string Admin = "Server=127.0.0.1;Port=3306;User ID=priteza;Password=priteza;AutoEnlist=false";

        public MySqlMonitoringTests()
        {
            // Cleaning up first means a run that ended without reaching Dispose does not make
            // CREATE DATABASE fail.
            Dispose();
            Sql("CREATE DATABASE i6_db");
            // idx_b and idx_c let the unused-index tests use one index and leave the other
            // untouched.
            Sql("CREATE TABLE i6_db.t1 (a INT PRIMARY KEY, b INT, c INT, KEY idx_b (b), KEY idx_c (c)) ENGINE=InnoDB");
            // Two rows, so a full scan sends 2 rows, as the statement test expects, and the
            // deadlock test has two rows to lock crosswise.
            Sql("INSERT INTO i6_db.t1 VALUES (1, 1, 1), (2, 2, 2)");
        }

        public void Dispose()
        {
            Sql("DROP DATABASE IF EXISTS i6_db");
            // Both host forms are dropped, matching the two accounts the permissions test creates.
            Sql("DROP USER IF EXISTS 'i6_lim'@'localhost', 'i6_lim'@'127.0.0.1'");
        }

        [Fact]
        public async Task A_connected_server_refreshes_with_real_figures()
        {
            await WithServer(async svc =>
            {
                using (MySqlConnection mine = Open())
                {
                    // The test's own connection id, looked for later in the session list under the
                    // priteza login.
                    long myId = Scalar<long>(mine, "SELECT CONNECTION_ID()");
                    MySqlServerStatusResponse first = Status(svc);
                    // The first status can come from before this connection existed, so the test
                    // waits for a later sample before checking figures.
                    MySqlServerStatusResponse r = await NextStatus(svc, first.Metrics.SampleTime);

                    Assert.True(r.IsConnected);
                    Assert.Null(r.ErrorMessage);
                    Assert.Equal(Scalar<string>(mine, "SELECT @@version"), r.Properties.Version);
                    Assert.False(r.Properties.IsRds);
                    Assert.Contains(r.StatusVariableList, v => v.Name == "Uptime");
                    Assert.Contains(r.InnoDbMetricList, m => m.Name == "lock_deadlocks");
                    Assert.Equal(1, Assert.Single(r.MySqlSysDatabaseList, d => d.Name == "i6_db").TableCount);
                    Assert.Contains(r.Sessions.SessionList, s => s.Id == myId && s.User == "priteza");
                    // The priteza login holds every permission the service checks.
                    Assert.True(r.PermissionsDic.Values.All(v => v));
                    Assert.True(r.Metrics.ThreadsConnected >= 2);
                    Assert.True(r.Metrics.QueriesPerSec > 0, "the samples' own statements count");
                    Assert.Contains("QueriesPerSec", r.CounterHourlyBaselines.Keys);
                    Assert.Null(priteZaCommon.Helper.TestSerialization(r));
                    // Connecting also writes the server into conf.xml, exactly once and under its
                    // MySql type.
                    Assert.Single(ConfServers(), e => e.Attribute("Name").Value == Server
                        && e.Attribute("Type").Value == InstanceType.MySql.ToString());
                }
            });
        }

        [Fact]
        public async Task A_wrong_password_and_an_unknown_server_take_the_error_paths()
        {
            var svc = TestService.Start(2);
            try
            {
                // A failed connection returns error text starting with the marker, and adds
                // nothing to the statuses or to conf.xml.
                string err = await svc.RequestConnectMySqlServer(Server, "priteza", "wrong");
                Assert.StartsWith("*COULD NOT CONNECT*", err);
                Assert.Contains("Access denied", err);
                Assert.Empty(await svc.RequestAllCurrentMySqlServerStatuses());
                Assert.Empty(ConfServers());

                // Every per-server call on a name that was never connected returns an empty
                // string, an empty list or null rather than throwing. GetMySqlSessionDetail hands
                // back the very session it was given.
                const string nosuch = "i6-nosuch";
                Assert.Equal("", await svc.KillMySqlSession(nosuch, new List<int> { 1 }));
                Assert.Null(await svc.GetMySqlUnusedIndexes(nosuch));
                Assert.Empty(await svc.GetMySqlServerPerms(nosuch));
                Assert.Empty(await svc.GetMySqlDeadlocks(nosuch));
                Assert.Equal("", await svc.GetMySqlInnoDbStatus(nosuch));
                Assert.Null(await svc.GetMySqlServerStatementAnalysis(nosuch));
                Assert.Null(await svc.GetMySqlIoGlobalByFileByLatencies(nosuch));
                Assert.Empty(await svc.GetMySqlServerMemGlobalByCurrentBytes(nosuch));
                Assert.Empty(await svc.RequestMySqlServerHealthChecks(nosuch));
                Assert.Equal("", await svc.TestMySqlOSLogin(nosuch, "priteza", Base64("priteza")));
                var asked = new MySqlSession { Id = 1 };
                Assert.Same(asked, await svc.GetMySqlSessionDetail(nosuch, asked));
            }
            finally
            {
                svc.Dispose();
            }
        }

        [Fact]
        public async Task A_session_shows_its_plan_and_is_killed()
        {
            await WithServer(async svc =>
            {
                using (MySqlConnection victim = Open())
                {
                    long id = Scalar<long>(victim, "SELECT CONNECTION_ID()");
                    // SLEEP runs once per row of t1, so this lasts about two minutes. It is not
                    // awaited, so the session stays busy while the test works.
                    Task sleeping = new MySqlCommand("SELECT SLEEP(60) FROM i6_db.t1", victim).ExecuteNonQueryAsync();
                    // Polls the process list on a fresh connection until the victim shows the
                    // sleeping statement, so the plan request sees it running.
                    await Until(() => Scalar<long>(Open(), "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE ID = " + id + " AND INFO LIKE 'SELECT SLEEP%'") == 1);

                    MySqlSession detail = await svc.GetMySqlSessionDetail(Server, new MySqlSession { Id = id });
                    Assert.Contains("t1", detail.QueryPlan);

                    // After the kill, the pending sleep command fails on the client side.
                    Assert.Equal("Session " + id + " killed. ", await svc.KillMySqlSession(Server, new List<int> { (int)id }));
                    await Assert.ThrowsAnyAsync<Exception>(() => sleeping);
                    // Waiting until the server drops the thread makes the second kill meet an id
                    // that no longer exists.
                    await Until(() => Scalar<long>(Open(), "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE ID = " + id) == 0);

                    // A second kill returns the "not killed" text carrying the server's own error.
                    string again = await svc.KillMySqlSession(Server, new List<int> { (int)id });
                    Assert.StartsWith("Session " + id + " not killed: ", again);
                    Assert.Contains("Unknown thread id", again);
                }
            });
        }

        [Fact]
        public async Task Unused_indexes_are_those_no_statement_used()
        {
            // Forcing idx_c gives it a recorded use before the service reads the statistics, while
            // idx_b stays unused.
            using (MySqlConnection c = Open())
                Scalar<long>(c, "SELECT COUNT(*) FROM i6_db.t1 FORCE INDEX (idx_c) WHERE c = 2");
            await WithServer(async svc =>
            {
                List<MySqlIndex> unused = await svc.GetMySqlUnusedIndexes(Server);
                Assert.Contains(unused, i => i.ObjectSchema == "i6_db" && i.ObjectName == "t1" && i.IndexName == "idx_b");
                Assert.DoesNotContain(unused, i => i.ObjectSchema == "i6_db" && i.IndexName == "idx_c");
                Assert.DoesNotContain(unused, i => i.ObjectSchema == "i6_db" && i.IndexName == "PRIMARY");
            });
        }

        [Fact]
        public async Task The_health_checks_and_permissions_report_the_logins_grants()
        {
            await WithServer(async svc =>
            {
                List<HealthCheck> checks = await svc.RequestMySqlServerHealthChecks(Server);
                // With the full admin login, checks 1 to 3 pass, and check 4 fails on the unused
                // idx_b, which its details name as schema.table.index.
                Assert.Equal(new[] { 1, 2, 3, 4 }, checks.Select(h => h.SortOrder));
                Assert.True(checks.Take(3).All(h => h.Passed));
                Assert.False(checks[3].Passed);
                Assert.Contains("i6_db.t1.idx_b", checks[3].Details);
            });

            // The limited login is created for both host forms; Dispose drops the same pair.
            foreach (string host in new[] { "localhost", "127.0.0.1" })
            {
                Sql("CREATE USER 'i6_lim'@'" + host + "' IDENTIFIED BY 'i6-pw'");
                // Only PROCESS and performance_schema reads are granted, so Super and SelectSys
                // are reported missing.
                Sql("GRANT PROCESS ON *.* TO 'i6_lim'@'" + host + "'");
                Sql("GRANT SELECT ON performance_schema.* TO 'i6_lim'@'" + host + "'");
            }
            await WithServer(async svc =>
            {
                Dictionary<MySqlPermissionType, bool> perms = await svc.GetMySqlServerPerms(Server);
                Assert.True(perms[MySqlPermissionType.Process]);
                Assert.False(perms[MySqlPermissionType.Super]);
                Assert.True(perms[MySqlPermissionType.SelectPerformanceSchema]);
                Assert.False(perms[MySqlPermissionType.SelectSys]);

                List<HealthCheck> checks = await svc.RequestMySqlServerHealthChecks(Server);
                HealthCheck login = Assert.Single(checks, h => h.SortOrder == 3);
                Assert.False(login.Passed);
                // The missing permissions are listed in this order, comma-separated after
                // "Missing: ".
                Assert.Equal("Missing: Super, SelectSys", login.Details);
                Assert.False(Assert.Single(checks, h => h.SortOrder == 2).Passed);
                // With these grants, check 2 fails and check 4 is left out of the list altogether.
                Assert.DoesNotContain(checks, h => h.SortOrder == 4);
            }, "i6_lim", "i6-pw");
        }

        [Fact]
        public async Task The_statement_and_sys_views_return_what_the_server_holds()
        {
            // finally switches these consumers off again, whatever the test's outcome.
            Sql("UPDATE performance_schema.setup_consumers SET ENABLED = 'YES' WHERE NAME IN ('events_waits_current', 'events_waits_history_long')");
            try
            {
                // An Aria table, whose file I/O later appears in the latest file I/O list under
                // i6_db/t2.
                Sql("CREATE TABLE i6_db.t2 (a INT) ENGINE=Aria");
                // A per-run alias makes the statement text unique, so exactly one analysis row
                // matches, with 1 execution and the 2 rows of t1.
                string alias = "i6x" + DateTime.Now.Ticks % 1000000;
                using (MySqlConnection c = Open())
                    Sql(c, "SELECT c AS " + alias + " FROM i6_db.t1");
                await WithServer(async svc =>
                {
                    MySqlStatementAnalysis statement = Assert.Single(await svc.GetMySqlServerStatementAnalysis(Server),
                        s => s.Query.Contains(alias));
                    Assert.Equal(1UL, statement.ExecCount);
                    Assert.Equal(2UL, statement.RowsSent);

                    Assert.Contains(await svc.GetMySqlIoGlobalByFileByLatencies(Server), f => f.file.Contains("i6_db/t1.ibd"));
                    Assert.Contains(await svc.GetMySqlIoGlobalByWaitByLatencies(Server), w => w.event_name == "innodb/innodb_data_file");
                    // The table's own file I/O, then the history kept as it stands, as the service's
                    // samples would soon push it out of events_waits_history_long.
                    Sql("INSERT INTO i6_db.t2 VALUES (1); FLUSH TABLES i6_db.t2");
                    Sql("UPDATE performance_schema.setup_consumers SET ENABLED = 'NO' WHERE NAME = 'events_waits_history_long'");
                    var ios = await svc.GetMySqlLatestFileIos(Server);
                    Assert.Contains(ios, f => f.file.Contains("i6_db/t2"));
                    // The service's list must hold exactly as many entries as the frozen view does
                    // at this moment.
                    using (MySqlConnection c = Open())
                        Assert.Equal(Scalar<long>(c, "SELECT COUNT(*) FROM sys.latest_file_io"), ios.Count);

                    using (MySqlConnection c = Open())
                    {
                        // Each memory list is checked against a value read straight from sys: the
                        // top event, the priteza user and the first host other than background
                        // must all appear in the service's results.
                        string top = Scalar<string>(c, "SELECT event_name FROM sys.memory_global_by_current_bytes LIMIT 1");
                        Assert.Contains(await svc.GetMySqlServerMemGlobalByCurrentBytes(Server), m => m.event_name == top);
                        string user = Scalar<string>(c, "SELECT user FROM sys.memory_by_user_by_current_bytes WHERE user = 'priteza'");
                        Assert.Contains(await svc.GetMySqlServerMemByUserByCurrentBytes(Server), m => m.user == user);
                        string host = Scalar<string>(c, "SELECT host FROM sys.memory_by_host_by_current_bytes WHERE host <> 'background' LIMIT 1");
                        Assert.Contains(await svc.GetMySqlServerMemByHostByCurrentBytes(Server), m => m.host == host);
                    }
                });
            }
            finally
            {
                Sql("UPDATE performance_schema.setup_consumers SET ENABLED = 'NO' WHERE NAME IN ('events_waits_current', 'events_waits_history_long')");
            }
        }

        [Fact]
        public async Task A_deadlock_is_gathered_once_by_the_samples()
        {
            await WithServer(async svc =>
            {
                // One second of slack, so a deadlock detected right at the start still counts as
                // this test's.
                DateTime start = DateTime.Now.AddSeconds(-1);
                using (MySqlConnection a = Open())
                using (MySqlConnection b = Open())
                {
                    // Each connection locks one row inside its own open transaction.
                    Sql(a, "BEGIN; UPDATE i6_db.t1 SET c = 10 WHERE a = 1");
                    Sql(b, "BEGIN; UPDATE i6_db.t1 SET c = 20 WHERE a = 2");
                    // Connection a then waits for b's row on another thread. Half a second later,
                    // b asks for a's row, closing the cycle, so the server ends one of them with a
                    // deadlock error.
                    Task<Exception> first = Task.Run(() => Record.Exception(() => Sql(a, "UPDATE i6_db.t1 SET c = 11 WHERE a = 2")));
                    await Task.Delay(500);
                    Exception second = Record.Exception(() => Sql(b, "UPDATE i6_db.t1 SET c = 21 WHERE a = 1"));
                    // Whichever connection was chosen as the victim carries the message.
                    Assert.Contains("Deadlock", ((await first) ?? second).Message);
                }

                string status = await svc.GetMySqlInnoDbStatus(Server);
                Assert.Contains("LATEST DETECTED DEADLOCK", status);

                // Two samples after the deadlock make sure the service has gathered it. Single
                // then shows the later sample did not add it a second time.
                MySqlServerStatusResponse r = await NextStatus(svc, Status(svc).Metrics.SampleTime);
                await NextStatus(svc, r.Metrics.SampleTime);
                List<MySqlDeadlock> deadlocks = await svc.GetMySqlDeadlocks(Server);
                MySqlDeadlock deadlock = Assert.Single(deadlocks, d => d.DetectedTime >= start);
                Assert.Contains("`i6_db`.`t1`", deadlock.Report);
                // The stored report is the same text as the deadlock section of the InnoDB status.
                Assert.Contains(deadlock.Report, status);
            });
        }

        [Fact]
        public async Task The_OS_login_is_tried_kept_and_read_for_the_hosts_cpu()
        {
            await WithServer(async svc =>
            {
                // The password is sent in base64. A failed login leaves OSUserName empty in
                // conf.xml.
                string failed = await svc.TestMySqlOSLogin(Server, "priteza", Base64("wrong"));
                Assert.Contains("failed", failed);
                Assert.Equal("", ConfServers().Single().Attribute("OSUserName").Value);

                string ok = await svc.TestMySqlOSLogin(Server, "priteza", Base64("priteza"));
                Assert.Contains("successful", ok);
                XElement saved = ConfServers().Single();
                Assert.Equal("priteza", saved.Attribute("OSUserName").Value);
                // With the same arguments this file passes to ProtectPw, UnprotectPw returns the
                // plain password, so the stored OSHash is the protected form, not the base64 sent.
                Assert.Equal("priteza", priteZaCommon.Helper.UnprotectPw(saved.Attribute("OSHash").Value, "12345678", "12345678"));

                // A non-zero CPU figure shows the service has read the host over the saved login.
                await Until(() => Status(svc).HostOsMetrics.CpuPc > 0);
                Assert.Null(Status(svc).HostOsMetrics.ErrorMessage);
                Assert.InRange(Status(svc).HostOsMetrics.CpuPc, 0.0001, 100);
            });
        }

        [Fact]
        public async Task A_server_loaded_from_conf_xml_takes_its_elements_settings()
        {
            // The service reads servers from conf.xml when it starts, so the file is written after
            // the reset and before the service is constructed.
            TestService.ResetDataFolder();
            WriteConf(new XElement("Server", new XAttribute("Name", Server), new XAttribute("Type", InstanceType.MySql.ToString()),
                new XAttribute("Guid", Guid.NewGuid()), new XAttribute("RefreshInterval", "1"), new XAttribute("Username", "priteza"),
                new XAttribute("Hash", priteZaCommon.Helper.ProtectPw("priteza", "12345678", "12345678")), new XAttribute("QueryTimeoutSeconds", "7"),
                new XAttribute("RetryConnectionMinutes", "1"), new XAttribute("WriteToLog", "TRUE"),
                new XAttribute("BackgroundSamplingIntervalMinutes", "1"), new XAttribute("StoppedByUser", "false"),
                new XAttribute("ServerGroup", "i6_group")));
            var svc = new WcfService(1);
            try
            {
                await Until(() => svc.RequestAllCurrentMySqlServerStatuses().Result.Count == 1);
                MySqlServerStatusResponse r = Status(svc);
                // The element's RefreshInterval of 1 is not used as is: the running server reports
                // 2.
                Assert.Equal(2, r.RefreshInterval);
                Assert.Equal("i6_group", r.ServerGroupName);
                Assert.True(r.IsConnected);
                // A fresh sample within 4.5 seconds shows the server keeps refreshing at its short
                // interval.
                await NextStatus(svc, r.Metrics.SampleTime, TimeSpan.FromSeconds(4.5));
            }
            finally
            {
                // This server came from conf.xml rather than WithServer, so it is stopped here.
                svc.RequestStopServer(Server, InstanceType.MySql);
                svc.Dispose();
            }
        }

        [Fact]
        public async Task An_rds_server_gets_its_cpu_from_cloudwatch()
        {
            using (var cloudWatch = new HttpReceiver { Status = 200 })
            {
                // While Status is 200, every request gets one datapoint averaging 42.5; otherwise
                // it gets an error document.
                cloudWatch.Answer = path => cloudWatch.Status == 200
                    ? "<GetMetricStatisticsResponse><GetMetricStatisticsResult><Label>CPUUtilization</Label><Datapoints><member>"
                      + "<Timestamp>" + DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ssZ") + "</Timestamp><Average>42.5</Average>"
                      + "</member></Datapoints></GetMetricStatisticsResult></GetMetricStatisticsResponse>"
                    : "<ErrorResponse><Error><Code>InvalidClientTokenId</Code><Message>i6 refused</Message></Error></ErrorResponse>";
                // The AWS settings point the service at the listener's URL.
                TestService.ResetDataFolder("AWSKey", "i6-key", "AWSSecretHash", "i6-secret", "AWSRegion", "eu-west-1",
                    "AWSServiceUrl", cloudWatch.Url);
                // Only the host name marks this server as RDS, and its first label, i6db, is what
                // the request sends as DBInstanceIdentifier.
                const string rds = "i6db.abc123.eu-west-1.rds.amazonaws.com";
                WriteConf(new XElement("Server", new XAttribute("Name", rds), new XAttribute("Type", InstanceType.MySql.ToString()),
                    new XAttribute("Guid", Guid.NewGuid()), new XAttribute("RefreshInterval", "5"), new XAttribute("Username", "admin"),
                    new XAttribute("Hash", ""), new XAttribute("StoppedByUser", "true")));
                var svc = new WcfService(1);
                try
                {
                    Assert.True(await svc.TestAWSConnectionAsync("i6-key", "i6-secret", "eu-west-1"));

                    // The metrics timer's handler and the inner WindowsService are private, so
                    // reflection is used to run one tick on demand.
                    MethodInfo tick = typeof(WcfService).GetMethod("CloudMetricsTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance);
                    var winService = (WindowsService)typeof(WcfService).GetField("_winService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc);
                    await Until(() => winService.ServerVmsList.OfType<MySqlServerVm>().Any());
                    MySqlServerVm vm = winService.ServerVmsList.OfType<MySqlServerVm>().Single();
                    Assert.True(vm.ServerModel.Properties.IsRds);
                    tick.Invoke(svc, new object[] { null, null });
                    await Until(() => vm.ServerModel.HostOsMetrics.CpuPc == 42.5);
                    // A second tick straight after the first sends no further request.
                    int asked = cloudWatch.Requests.Count;
                    tick.Invoke(svc, new object[] { null, null });
                    Assert.Equal(asked, cloudWatch.Requests.Count);
                    string request = cloudWatch.Requests.Last().Body;
                    // The request body is form-encoded with the namespace, the metric and the
                    // instance id taken from the host name.
                    Assert.Contains("Namespace=AWS%2FRDS", request);
                    Assert.Contains("MetricName=CPUUtilization", request);
                    Assert.Contains("Dimensions.member.1.Name=DBInstanceIdentifier&Dimensions.member.1.Value=i6db", request);

                    // Once the listener answers 403 with an error document, the connection test
                    // reports false.
                    cloudWatch.Status = 403;
                    Assert.False(await svc.TestAWSConnectionAsync("i6-key", "i6-secret", "eu-west-1"));
                }
                finally
                {
                    svc.Dispose();
                }
            }
        }

        /// <summary>
        /// Stopping the server in finally leaves no connected server behind even when the body
        /// fails.
        /// </summary>
        private static async Task WithServer(Func<WcfService, Task> body, string user = "priteza", string password = "priteza")
        {
            var svc = TestService.Start(2);
            try
            {
                // An empty string means the connection succeeded; anything else is error text.
                Assert.Equal("", await svc.RequestConnectMySqlServer(Server, user, password));
                await body(svc);
            }
            finally
            {
                svc.RequestStopServer(Server, InstanceType.MySql);
                svc.Dispose();
            }
        }

        private static MySqlServerStatusResponse Status(WcfService svc)
        {
            // Single throws if the server is missing from the list or appears in it more than
            // once.
            return svc.RequestAllCurrentMySqlServerStatuses().Result.Single(s => s.Name == Server);
        }

        /// <summary>
        /// Waits for a sample taken after the given one.
        /// </summary>
        private static async Task<MySqlServerStatusResponse> NextStatus(WcfService svc, DateTime after, TimeSpan? within = null)
        {
            // Twenty seconds unless the caller gives a tighter window.
            DateTime until = DateTime.Now + (within ?? TimeSpan.FromSeconds(20));
            while (DateTime.Now < until)
            {
                MySqlServerStatusResponse r = Status(svc);
                if (r.Metrics.SampleTime > after)
                    return r;
                await Task.Delay(200);
            }
            throw new TimeoutException("No sample after " + after.ToString("O"));
        }

        private static async Task Until(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > until)
                    throw new TimeoutException();
                await Task.Delay(200);
            }
        }

        private static IEnumerable<XElement> ConfServers()
        {
            // Descendants finds the Server elements under the Servers root that the service
            // writes.
            return XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server");
        }

        private static void WriteConf(XElement server)
        {
            new XElement("Servers", server).Save(Path.Combine(TestPaths.DataFolder, "conf.xml"));
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static MySqlConnection Open()
        {
            // With pooling off, Dispose really closes the session, so kills, locks and
            // process-list counts see only live connections.
            var connection = new MySqlConnection(Admin + ";Pooling=false");
            connection.Open();
            return connection;
        }

        private static void Sql(string sql)
        {
            using (MySqlConnection c = Open())
                Sql(c, sql);
        }

        private static void Sql(MySqlConnection c, string sql)
        {
            using (var command = new MySqlCommand(sql, c))
                command.ExecuteNonQuery();
        }

        private static T Scalar<T>(MySqlConnection c, string sql)
        {
            using (var command = new MySqlCommand(sql, c))
                return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T));
        }
    }
}
