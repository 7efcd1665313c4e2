/*
 * Checks stored history by writing samples through a LogManager that shares the service's history
 * folder and reading them back through the service's request methods, keyed by server name and day
 * key. The helpers build small samples whose single figure value marks which sample came back. The
 * tests cover listing by server and day, time-range filtering, the per-file and total size limits,
 * plans and file IO, and live PostgreSQL and MariaDB samples with one session blocking another.
 * Every test disposes its service in a finally block, so a failed assertion does not leave it
 * running into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Npgsql;
using priteZaCommon;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Helpers;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// These names are the server keys that history is filed under, and in the live tests they
        /// are also the host:port given to BuildConnectionString.
        /// </summary>
        private const string PgName = "127.0.0.1:5432";
        private const string MySqlName = "127.0.0.1:3306";

        /// <summary>
        /// A history store in the folder the service reads history from (its LogFolder setting).
        /// </summary>
        private static LogManager Store(WcfService service, int totalMb = 10000, int individualMb = 100)
        {
            // Each call makes a new store over the same folder, so samples from separate stores
            // end up in history the service reads back together. The size tests lower totalMb or
            // individualMb to 1 so that a few large samples reach the limit.
            return new LogManager(service.UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"),
                totalMb, individualMb, 5, null);
        }

        private static int DateKey(DateTime day)
        {
            // Turns a day into the integer the service uses for days, e.g. 1 March 2024 gives
            // "20240301" and then 20240301; only the date part counts, so any time of day gives
            // the same key.
            return int.Parse(day.ToString("yyyyMMdd"));
        }

        private static HistoryConnection Session(int id, string status, int blockedBy = 0, string query = "select 1")
        {
            // blockedBy defaults to 0, which the first test treats as not blocked, since session
            // 7's own entry has no blocker.
            return new HistoryConnection { SessionId = id, Status = status, BlockedBySessionId = blockedBy, QueryText = query };
        }

        private static HistorySample Sample(DateTime time, double commits, params HistoryConnection[] sessions)
        {
            // The single xact_commit figure is set to a distinct value per sample, so the figures
            // read back show exactly which samples were kept and in what order.
            return new HistorySample
            {
                SampleTime = time,
                Figures = new Dictionary<string, double> { { "xact_commit", commits } },
                Connections = sessions.ToList()
            };
        }

        [Fact]
        public void History_is_listed_by_server_and_day_and_read_back_within_the_time_range()
        {
            var service = TestService.Start(0);
            try
            {
                var store = Store(service);
                var day1 = new DateTime(2024, 3, 1);
                var day2 = day1.AddDays(1);
                // Day 1 holds a 10:00 sample with one session and an 11:00 sample with three: 7
                // idle in a transaction, 8 active and blocked by 7, and 9 idle. Day 2 holds one
                // PostgreSQL sample and one for a second server.
                store.WriteSample(PgName, Sample(day1.AddHours(10), 1, Session(7, "active")));
                store.WriteSample(PgName, Sample(day1.AddHours(11), 2,
                    Session(7, "idle in transaction"), Session(8, "active", 7), Session(9, "idle")));
                store.WriteSample(PgName, Sample(day2.AddHours(9), 3, Session(9, "active")));
                store.WriteSample("other", Sample(day2.AddHours(9), 4));

                var available = service.RequestHistoryAvailable();
                // Days come back in ascending order per server, and the second server lists only
                // its own single day.
                Assert.Equal(new[] { DateKey(day1), DateKey(day2) }, available[PgName].Select(d => d.DateKey));
                Assert.Single(available["other"]);

                // The 10:30 start drops the 10:00 sample, so only the 11:00 sample remains:
                // sessions 7, 8 and 9, all stamped 11:00, and the single figure 2.
                var history = service.RequestPgHistoryData(PgName, new List<int> { DateKey(day1) }, day1.AddHours(10.5), null, null).Result;
                Assert.Equal(new[] { 7, 8, 9 }, history.ListAllConnections.Select(c => c.SessionId));
                Assert.All(history.ListAllConnections, c => Assert.Equal(day1.AddHours(11), c.SampleTime));
                Assert.Equal(2, history.Figures.Single().Value);
                // Only session 8 counts as active, because 7 and 9 are idle. The blocking list
                // holds both ends of the chain: blocker 7 and blocked 8.
                Assert.Equal(new[] { 8 }, history.ActiveQueriesList.Select(c => c.SessionId));
                Assert.Equal(new[] { 7, 8 }, history.BlockingQueriesList.Select(c => c.SessionId));

                // Given InstanceType.PostgreSql, the general request returns a PgHistory. Two day
                // keys with no range give all three samples of this server in time order, figures
                // 1, 2, 3, and none of the other server's.
                var both = service.RequestHistoryData(PgName, InstanceType.PostgreSql, new List<int> { DateKey(day1), DateKey(day2) }).Result;
                Assert.IsType<PgHistory>(both);
                Assert.Equal(new double[] { 1, 2, 3 }, both.Figures.Select(f => f.Value));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void A_history_file_at_its_size_limit_takes_no_more_samples()
        {
            var service = TestService.Start(0);
            try
            {
                var store = Store(service, individualMb: 1);
                var start = new DateTime(2024, 3, 1, 8, 0, 0);
                // Each sample carries about 200 KB of query text, so eight samples (about 1.6 MB)
                // overrun the 1 MB file limit.
                string bigQuery = new string('x', 200 * 1024);
                for (int i = 0; i < 8; i++)
                    store.WriteSample(PgName, Sample(start.AddMinutes(i), i, Session(1, "active", 0, bigQuery)));

                var history = service.RequestPgHistoryData(PgName, new List<int> { DateKey(start) }, null, null, null).Result;
                var written = history.Figures.Select(f => f.Value).ToList();
                // The kept figures must be 0, 1, …, n-1 with no gaps. Samples after the limit are
                // dropped, not written in place of earlier ones.
                Assert.Equal(Enumerable.Range(0, written.Count).Select(i => (double)i), written);
                // At 200 KB each, about five samples fill 1 MB; the range leaves room for the
                // file's own overhead.
                Assert.InRange(written.Count, 4, 6);
                double sizeMb = service.RequestHistoryAvailable()[PgName].Single().SizeMb;
                // The file must have reached the 1 MB limit and may exceed it by at most 0.3 MB,
                // the room taken by the sample that crosses it.
                Assert.InRange(sizeMb, 1, 1.3);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void Past_the_total_limit_the_oldest_days_files_are_deleted_first()
        {
            var service = TestService.Start(0);
            try
            {
                var store = Store(service, totalMb: 1);
                string query = new string('x', 400 * 1024);
                var day1 = new DateTime(2024, 3, 1);
                // Two files of about 0.4 MB each stay under the 1 MB total, so both servers are
                // still listed.
                store.WriteSample("b-server", Sample(day1, 1, Session(1, "active", 0, query)));
                store.WriteSample("a-server", Sample(day1.AddDays(1), 2, Session(1, "active", 0, query)));
                Assert.Equal(2, service.RequestHistoryAvailable().Count);

                // A third file takes the total to about 1.2 MB. The file that goes is day 1's,
                // which belongs to the server being written to, so deletion follows the day, not
                // the server name or the writer.
                store.WriteSample("b-server", Sample(day1.AddDays(2), 3, Session(1, "active", 0, query)));

                var available = service.RequestHistoryAvailable();
                Assert.Equal(new[] { DateKey(day1.AddDays(1)) }, available["a-server"].Select(d => d.DateKey));
                Assert.Equal(new[] { DateKey(day1.AddDays(2)) }, available["b-server"].Select(d => d.DateKey));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void Execution_plans_and_file_io_are_read_back_by_sample_time_and_drive()
        {
            var service = TestService.Start(0);
            try
            {
                const string name = "sqlhost\\inst";
                // The 123 milliseconds make the lookups below depend on the full sample time, not
                // just the second.
                var time = new DateTime(2024, 3, 1, 8, 0, 0, 123);
                var sample = Sample(time, 1);
                sample.ExePlans.Add(new SessionExePlan { SessionId = 55, ElapsedSeconds = 12.5, QueryText = "select slow", ExePlan = "<ShowPlanXML/>" });
                sample.FileIos.Add(new HistoryFileIo { Drive = "C:", DbId = 1, Id = 1, NumOfReads = 10 });
                sample.FileIos.Add(new HistoryFileIo { Drive = "D:", DbId = 5, Id = 2, NumOfReads = 20 });
                Store(service).WriteSample(name, sample);
                // The second sample, five seconds later, has no plans and no file IO. It shows
                // that a plan lookup at another time of the same day comes back empty.
                Store(service).WriteSample(name, Sample(time.AddSeconds(5), 2));

                var plans = service.RequestExePlansByTimeAsync(name, time).Result;
                Assert.Equal("<ShowPlanXML/>", plans.Single().ExePlan);
                Assert.Empty(service.RequestExePlansByTimeAsync(name, time.AddSeconds(5)).Result);
                // A time on the previous day has no history file, and the lookup gives an empty
                // list, not an error.
                Assert.Empty(service.RequestExePlansByTimeAsync(name, time.AddDays(-1)).Result);

                // Asking for "d:\" finds the entry stored as "D:", so this match ignores case and
                // the trailing backslash, and only the D: entry with DbId 5 comes back.
                var files = service.RequestDrivesFileIoSnapshot(name, time, "d:\\").Result;
                Assert.Equal(20, files.Single().NumOfReads);
                Assert.Equal(5, files.Single().DbId);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void A_postgresql_sample_holds_its_sessions_blocking_and_figures()
        {
            string cs = PgDataAccess.BuildConnectionString(PgName, "priteza", "priteza");
            var service = TestService.Start(0);
            using (var blocker = new NpgsqlConnection(cs))
            using (var blocked = new NpgsqlConnection(cs))
            {
                blocker.Open();
                blocked.Open();
                // The table and its one row are created outside any transaction, so they exist for
                // both connections.
                Execute(blocker, "CREATE TABLE i12_hist (id int PRIMARY KEY); INSERT INTO i12_hist VALUES (1)");
                try
                {
                    // BEGIN keeps the transaction open after the command returns, so the row lock
                    // stays held by the blocker.
                    Execute(blocker, "BEGIN; UPDATE i12_hist SET id = 1");
                    // The second update waits on the row lock, so it runs on another thread while
                    // the test carries on.
                    var waiting = Task.Run(() => Execute(blocked, "UPDATE i12_hist SET id = 1"));
                    // Polls until a sample shows a session blocked by the blocker's backend
                    // process id, so the stored sample is sure to contain the wait.
                    Assert.True(ServiceOptionsTests.WaitFor(() => HistorySampleReader.ReadPgAsync(cs, 10).Result
                        .Connections.Any(c => c.BlockedBySessionId == blocker.ProcessID)), "no blocking seen");

                    var sample = HistorySampleReader.ReadPgAsync(cs, 10).Result;
                    // Stamping the sample with the current time puts it under today's day key,
                    // which the read below asks for.
                    sample.SampleTime = DateTime.Now;
                    Store(service).WriteSample(PgName, sample);
                    // Rolling back releases the lock, letting the waiting update finish before the
                    // assertions and the cleanup.
                    Execute(blocker, "ROLLBACK");
                    waiting.Wait();

                    var history = service.RequestPgHistoryData(PgName, new List<int> { DateKey(DateTime.Today) }, null, null, null).Result;
                    var waiter = history.ActiveQueriesList.Single(c => c.SessionId == blocked.ProcessID);
                    Assert.Equal(blocker.ProcessID, waiter.BlockedBySessionId);
                    // A row-lock wait on another transaction is recorded with the wait type
                    // Lock:transactionid.
                    Assert.Equal("Lock:transactionid", waiter.WaitType);
                    Assert.Equal("UPDATE i12_hist SET id = 1", waiter.QueryText);
                    Assert.Equal("priteza", waiter.LoginName);
                    // While holding the lock between statements, the blocker appears with status
                    // "idle in transaction".
                    Assert.Contains(history.BlockingQueriesList, c => c.SessionId == blocker.ProcessID && c.Status == "idle in transaction");
                    Assert.True(history.Figures.Single(f => f.Name == "xact_commit").Value > 0);
                    Assert.Contains(history.Figures, f => f.Name == "numbackends" && f.Value >= 2);
                }
                finally
                {
                    // The ROLLBACK here ends the transaction even when an assertion failed while
                    // the lock was still held, so the DROP can go ahead.
                    Execute(blocker, "ROLLBACK; DROP TABLE i12_hist");
                    service.Dispose();
                }
            }
        }

        [Fact]
        public void A_mariadb_sample_holds_its_sessions_blocking_and_figures()
        {
            string cs = MySqlDataAccess.BuildConnectionString(MySqlName, "priteza", "priteza");
            var service = TestService.Start(0);
            using (var blocker = new MySqlConnection(cs))
            using (var blocked = new MySqlConnection(cs))
            {
                blocker.Open();
                blocked.Open();
                // The table lives in its own database, so the cleanup removes everything with one
                // DROP DATABASE.
                Execute(blocker, "CREATE DATABASE i12_hist; CREATE TABLE i12_hist.t (id int PRIMARY KEY) ENGINE=InnoDB; INSERT INTO i12_hist.t VALUES (1)");
                try
                {
                    // The open transaction holds the InnoDB row lock until ROLLBACK; MySQL
                    // identifies the connection by ServerThread.
                    Execute(blocker, "START TRANSACTION; UPDATE i12_hist.t SET id = 1 WHERE id = 1");
                    var waiting = Task.Run(() => Execute(blocked, "UPDATE i12_hist.t SET id = 1 WHERE id = 1"));
                    Assert.True(ServiceOptionsTests.WaitFor(() => HistorySampleReader.ReadMySqlAsync(cs, 10).Result
                        .Connections.Any(c => c.BlockedBySessionId == blocker.ServerThread)), "no blocking seen");

                    var sample = HistorySampleReader.ReadMySqlAsync(cs, 10).Result;
                    sample.SampleTime = DateTime.Now;
                    Store(service).WriteSample(MySqlName, sample);
                    Execute(blocker, "ROLLBACK");
                    waiting.Wait();

                    var history = service.RequestMySqlHistoryData(MySqlName, new List<int> { DateKey(DateTime.Today) }, null, null, null).Result;
                    var waiter = history.ActiveQueriesList.Single(c => c.SessionId == blocked.ServerThread);
                    Assert.Equal(blocker.ServerThread, waiter.BlockedBySessionId);
                    Assert.Equal("UPDATE i12_hist.t SET id = 1 WHERE id = 1", waiter.QueryText);
                    // Between statements the blocking connection shows the status "Sleep".
                    Assert.Contains(history.BlockingQueriesList, c => c.SessionId == blocker.ServerThread && c.Status == "Sleep");
                    Assert.True(history.Figures.Single(f => f.Name == "Threads_connected").Value >= 2);
                    Assert.Contains(history.Figures, f => f.Name == "Questions");
                }
                finally
                {
                    Execute(blocker, "ROLLBACK; DROP DATABASE i12_hist");
                    service.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs SQL that returns no rows on any ADO.NET connection; several callers pass more than
        /// one statement in a single string.
        /// </summary>
        private static void Execute(System.Data.IDbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Needs the PostgreSQL and MySQL samples themselves.
        /// </summary>
        [Theory]
        [InlineData(PgName, InstanceType.PostgreSql)]
        [InlineData(MySqlName, InstanceType.MySqlMariaDB)]
        public void A_server_monitored_for_a_few_refreshes_has_history(string name, InstanceType type)
        {
            // The server is saved to the service's server file and that service is disposed. The
            // WcfService created below is then expected to sample the saved server on its own,
            // which is what the wait relies on.
            var service = TestService.Start(0);
            service.UseageWcf.Service.AddServerToFile(name, "i12-guid", "priteza",
                priteZaCommon.Helper.ProtectPw("priteza", "12345678", "12345678"), type, 5);
            service.Dispose();
            bool pg = type == InstanceType.PostgreSql;
            // With pooling off, disposing the client closes its session on the server, so it does
            // not stay open into later tests.
            var client = pg
                ? (System.Data.Common.DbConnection)new NpgsqlConnection(PgDataAccess.BuildConnectionString(name, "priteza", "priteza") + ";Pooling=false")
                : new MySqlConnection(MySqlDataAccess.BuildConnectionString(name, "priteza", "priteza") + ";Pooling=false");
            client.Open();
            // Takes the session id the server gives this client: the backend process id for
            // PostgreSQL, the connection thread id for MySQL.
            int clientSession = pg ? ((NpgsqlConnection)client).ProcessID : ((MySqlConnection)client).ServerThread;
            service = new WcfService(1);
            try
            {
                var today = new List<int> { DateKey(DateTime.Today) };
                Func<HistoryDataBase> history = () => pg
                    ? (HistoryDataBase)service.RequestPgHistoryData(name, today, null, null, null).Result
                    : service.RequestMySqlHistoryData(name, today, null, null, null).Result;
                // Waits until the server is listed and its history holds at least three distinct
                // sample times, i.e. the sampler has refreshed three times.
                Assert.True(ServiceOptionsTests.WaitFor(() =>
                    service.RequestHistoryAvailable().ContainsKey(name)
                    && history().Figures.Select(f => f.SampleTime).Distinct().Count() >= 3, 60), "fewer than three samples logged");
                var sampled = history();
                Assert.Contains(sampled.Figures, f => f.Name == (pg ? "numbackends" : "Threads_connected") && f.Value >= 1);
                // The client's open session must show up in each of those samples, at least three
                // times in all.
                Assert.True(sampled.ListAllConnections.Count(c => c.SessionId == clientSession) >= 3);
            }
            finally
            {
                // Disposing the service leaves a PostgreSQL or MySQL server sampling: disconnect
                // it, as its alerts would otherwise follow the later tests' settings.
                service.RequestDisconnectServer(name, type);
                service.Dispose();
                client.Dispose();
            }
        }
    }
}
