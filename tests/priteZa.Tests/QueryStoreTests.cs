/*
 * Tests the service's Query Store operations without a real SQL Server, using a local TCP listener
 * that counts connections. The listener either drops each connection or holds it unanswered.
 * StartWithServer writes a conf.xml with one stopped server, starts the service, and waits for
 * that server's view model to appear; StartWithSqlServer then adds the database Db to it. Failing,
 * unknown and cancelled calls are checked for a null answer, and for whether a connection was
 * attempted. BucketPlans and MergeTopResources are tried on their own on hand-built rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using priteZaCommon.QStore;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Sql;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// The Query Store operations. No SQL Server or Azure runs here: a listener on this machine
    /// stands in for the monitored server, so a test sees each operation reach that server and
    /// take its error path; the rules that need no server are tried on their own rows.
    /// </summary>
    public class QueryStoreTests
    {
        private const string Db = "qs9db";
        /// <summary>
        /// Both bounds are computed once, when the class is first used, so every call shares the
        /// same one-hour window.
        /// </summary>
        private static readonly DateTime Start = DateTime.Now.AddHours(-1);
        private static readonly DateTime End = DateTime.Now;

        /// <summary>
        /// Each entry pairs an operation's name with a call that awaits it and boxes the result as
        /// object, so one theory can cover operations with different result types.
        /// </summary>
        public static IEnumerable<object[]> Operations()
        {
            var ops = new Dictionary<string, Func<WcfService, string, Task<object>>>
            {
                { "QsRefreshServerTopResources", async (s, srv) => await s.QsRefreshServerTopResources(srv, Start, End) },
                { "QsGetServerQueryStoreProperties", async (s, srv) => await s.QsGetServerQueryStoreProperties(srv) },
                { "QsRefreshTopResources", async (s, srv) => await s.QsRefreshTopResources(srv, Db, Start, End) },
                { "QsRefreshQueryPlanBuckets", async (s, srv) => await s.QsRefreshQueryPlanBuckets(srv, Db, 1, Start, End) },
                { "QsGetExePlan", async (s, srv) => await s.QsGetExePlan(srv, Db, 1, null) },
                { "QsGetPlanHistory", async (s, srv) => await s.QsGetPlanHistory(srv, Db, "0x0123456789ABCDEF", Start, End) },
                { "QsGetQueryStoreProperties", async (s, srv) => await s.QsGetQueryStoreProperties(srv, Db) },
                { "QsGetSpBlitz", async (s, srv) => await s.QsGetSpBlitz(srv, Db, Start, End) },
            };
            // The name is passed first so that xUnit shows which operation a failing case ran.
            return ops.Select(op => new object[] { op.Key, op.Value });
        }

        [Theory]
        [MemberData(nameof(Operations))]
        public async Task Each_operation_reaches_the_monitored_sql_server_and_answers_null_when_it_fails(string operation, Func<WcfService, string, Task<object>> call)
        {
            // With hold false the listener closes each connection at once, so the operation must
            // fail after reaching the server.
            using (var server = new LoopbackServer(hold: false))
            {
                var service = StartWithSqlServer(server.Name);
                try
                {
                    var result = await call(service, server.Name);

                    Assert.Null(result);
                    // The connection count shows the null came from a failed connection, not from
                    // a check made before connecting.
                    Assert.True(server.Connections > 0, operation + " never connected to the server");
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task An_unknown_server_or_database_answers_null_without_connecting()
        {
            using (var server = new LoopbackServer(hold: false))
            {
                var service = StartWithSqlServer(server.Name);
                try
                {
                    // "qs9other" is not the database added by StartWithSqlServer, and "qs9nosuch"
                    // names no configured server. Neither may open a connection.
                    Assert.Null(await service.QsGetQueryStoreProperties(server.Name, "qs9other"));
                    Assert.Null(await service.QsRefreshTopResources("qs9nosuch", Db, Start, End));
                    Assert.Null(await service.QsGetSpBlitz(server.Name, "qs9other", Start, End));
                    Assert.Null(await service.QsRefreshServerTopResources("qs9nosuch", Start, End));
                    // Cancelling a refresh for an unknown server must return without throwing.
                    service.QsCancelRefreshServerTopResources("qs9nosuch");
                    Assert.Equal(0, server.Connections);
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task Cancelling_the_server_top_resources_ends_the_refresh_in_progress_and_only_that()
        {
            // With hold true the connection stays open with no answer, so the refresh stays in
            // progress until it is cancelled.
            using (var server = new LoopbackServer(hold: true))
            {
                var service = StartWithSqlServer(server.Name);
                try
                {
                    var refresh = service.QsRefreshServerTopResources(server.Name, Start, End);
                    await WaitFor(() => server.Connections > 0);
                    service.QsCancelServerQueries(server.Name);
                    // The one-second wait gives a wrong cancel time to end the refresh before
                    // IsCompleted is checked.
                    await Task.Delay(1000);
                    Assert.False(refresh.IsCompleted, "the other queries' cancel stopped the top resources refresh");

                    var sw = Stopwatch.StartNew();
                    service.QsCancelRefreshServerTopResources(server.Name);
                    Assert.Null(await refresh);
                    // The five-second bound shows that the cancel, not a timeout, ended the
                    // refresh.
                    Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), "the refresh ran on for " + sw.Elapsed);
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task Cancelling_the_server_queries_ends_the_properties_read_in_progress()
        {
            // The listener holds the connection, so the properties read stays in progress until
            // QsCancelServerQueries ends it.
            using (var server = new LoopbackServer(hold: true))
            {
                var service = StartWithSqlServer(server.Name);
                try
                {
                    var read = service.QsGetServerQueryStoreProperties(server.Name);
                    await WaitFor(() => server.Connections > 0);
                    Assert.False(read.IsCompleted);

                    var sw = Stopwatch.StartNew();
                    service.QsCancelServerQueries(server.Name);
                    Assert.Null(await read);
                    Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), "the read ran on for " + sw.Elapsed);
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task An_azure_database_reaches_its_query_store_on_its_server()
        {
            using (var server = new LoopbackServer(hold: false))
            {
                var service = StartWithServer("azure", server.Name);
                try
                {
                    // The Azure view model gets a child database named Db, so the properties call
                    // finds it and connects to the server's address.
                    var azureServerVm = (AzureServerVM)FindServerVm(service, server.Name);
                    azureServerVm.Children.Add(new AzureDbVM(azureServerVm, Db, "") { Parent = azureServerVm });

                    Assert.Null(await service.QsGetQueryStoreProperties(server.Name, Db));
                    Assert.True(server.Connections > 0);
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public void Plan_buckets_join_the_execution_types_of_a_plan_and_interval_weighting_by_executions()
        {
            var t0 = new DateTimeOffset(2026, 8, 1, 10, 0, 0, TimeSpan.Zero);
            var t1 = t0.AddHours(1);
            var stats = PlanStatsTable();
            // Plan 7 in the second interval, then plan 7 and plan 3 in the first; regular and
            // aborted executions of plan 7 in the first interval.
            stats.Rows.Add(5L, 7L, "0x07", true, t1, t1.AddHours(1), 2L, 4000.0, 2000.0, 10.0, 1.0, 0.0, 5.0);
            stats.Rows.Add(5L, 7L, "0x07", true, t0, t1, 3L, 1000.0, 500.0, 20.0, 2.0, 1.0, 10.0);
            stats.Rows.Add(5L, 7L, "0x07", true, t0, t1, 1L, 5000.0, 900.0, 40.0, 6.0, 5.0, 0.0);
            stats.Rows.Add(5L, 3L, "0x03", false, t0, t1, 4L, 250.0, 100.0, 8.0, 0.0, 0.0, 1.0);

            // For plan 7 at t0, the rows with 3 and 1 executions join into one bucket of 4.
            // Averages are weighted by executions; duration and CPU are divided by 1000. Duration:
            // (3×1000 + 1×5000)/4 = 2000, giving 2.0. CPU: (3×500 + 900)/4 = 600, giving 0.6.
            // Rows: (3×10 + 0)/4 = 7.5. Plan 3's duration gives 250/1000 = 0.25.
            var buckets = QueryStore.BucketPlans(stats);

            Assert.Equal(new[] { 3L, 7L, 7L }, buckets.Select(b => b.PlanId));
            // Start times are compared as local times, and buckets come back ordered by start
            // time, then plan id, whatever order the rows were added in.
            Assert.Equal(new[] { t0.LocalDateTime, t0.LocalDateTime, t1.LocalDateTime }, buckets.Select(b => b.StartTime));
            var joined = buckets[1];
            Assert.Equal(4, joined.ExecutionCount);
            Assert.Equal(2.0, joined.AvgDurationMs, 6);
            Assert.Equal(0.6, joined.AvgCpuMs, 6);
            Assert.Equal(25.0, joined.AvgLogicalReads, 6);
            Assert.Equal(3.0, joined.AvgLogicalWrites, 6);
            Assert.Equal(2.0, joined.AvgPhysicalReads, 6);
            Assert.Equal(7.5, joined.AvgRowCount, 6);
            Assert.Equal(t1.LocalDateTime, joined.EndTime);
            Assert.True(joined.IsForcedPlan);
            Assert.Equal("0x07", joined.QueryPlanHash);
            Assert.Equal(0.25, buckets[0].AvgDurationMs, 6);
        }

        [Fact]
        public void The_server_top_resources_are_the_longest_queries_of_all_databases_longest_first()
        {
            // Database b's durations (15 to 205) sit 5 above a's (10 to 200), so merged in
            // descending order they alternate 205, 200, 195, … .
            var dbA = Enumerable.Range(1, 20).Select(i => new QueryStoreQuery { DbName = "a", QueryId = i, TotalDurationMs = i * 10 }).ToList();
            var dbB = Enumerable.Range(1, 20).Select(i => new QueryStoreQuery { DbName = "b", QueryId = i, TotalDurationMs = i * 10 + 5 }).ToList();

            var top = QueryStoreManager.MergeTopResources(new[] { dbA, dbB });

            Assert.Equal(QueryStore.TopResourcesCount, top.Count);
            Assert.Equal(205, top[0].TotalDurationMs);
            Assert.Equal("b", top[0].DbName);
            Assert.Equal(200, top[1].TotalDurationMs);
            Assert.Equal(top.Select(q => q.TotalDurationMs).OrderByDescending(d => d), top.Select(q => q.TotalDurationMs));
            // Counting down in steps of 5 from 205 to 85 gives (205 − 85)/5 + 1 = 25 queries,
            // which the count assertion equates with TopResourcesCount.
            Assert.Equal(85, top.Last().TotalDurationMs);
        }

        /// <summary>
        /// The columns are declared in the same order as the values passed to Rows.Add in the
        /// bucket test.
        /// </summary>
        private static DataTable PlanStatsTable()
        {
            var table = new DataTable();
            table.Columns.Add("query_id", typeof(long));
            table.Columns.Add("plan_id", typeof(long));
            table.Columns.Add("query_plan_hash", typeof(string));
            table.Columns.Add("is_forced_plan", typeof(bool));
            table.Columns.Add("start_time", typeof(DateTimeOffset));
            table.Columns.Add("end_time", typeof(DateTimeOffset));
            table.Columns.Add("count_executions", typeof(long));
            foreach (var column in new[] { "avg_duration", "avg_cpu_time", "avg_logical_io_reads", "avg_logical_io_writes", "avg_physical_io_reads", "avg_rowcount" })
                table.Columns.Add(column, typeof(double));
            return table;
        }

        /// <summary>
        /// Starts the service with one SQL Server in conf.xml (stopped by the user, so never
        /// sampled) and gives it the database Db, as its sampling would.
        /// </summary>
        private static WcfService StartWithSqlServer(string name)
        {
            var service = StartWithServer(InstanceType.SqlServer.ToString(), name);
            var sqlServerVm = (SqlServerVM)FindServerVm(service, name);
            // The database carries its own connection string to the same server name, so Query
            // Store calls for Db connect to the listener.
            var sqlDb = new SqlDb { Name = Db, ConnectionString = SqlDataAccess.CreateSqlConnectionString(name, "qs9user", "", Db) };
            sqlServerVm.SqlDbSummaryVm.Children.Add(new SqlDbVM(sqlServerVm, sqlDb) { Parent = sqlServerVm.SqlDbSummaryVm });
            return service;
        }

        private static WcfService StartWithServer(string type, string name)
        {
            // The data folder is reset before conf.xml is written, so only this one server is
            // loaded.
            TestService.ResetDataFolder();
            new XElement("Servers", new XElement("Server",
                new XAttribute("Name", name), new XAttribute("Type", type), new XAttribute("Guid", Guid.NewGuid().ToString()),
                new XAttribute("RefreshInterval", "5"), new XAttribute("Username", "qs9user"), new XAttribute("Hash", ""),
                new XAttribute("QueryTimeoutSeconds", "30"), new XAttribute("RetryConnectionMinutes", "1"),
                new XAttribute("WriteToLog", "false"), new XAttribute("BackgroundSamplingIntervalMinutes", "5"),
                new XAttribute("StoppedByUser", "true")))
                .Save(Path.Combine(TestPaths.DataFolder, "conf.xml"));
            var service = new WcfService(1);
            // The server list is loaded in the background, so the method polls until the server's
            // view model appears. A timeout surfaces from Wait as an AggregateException.
            WaitFor(() => FindServerVm(service, name) != null).Wait();
            return service;
        }

        private static AbstractServerVm FindServerVm(WcfService service, string name)
        {
            // The list is copied with ToList before it is filtered, and a missing server gives
            // null.
            return service.UseageWcf.Service.ServerVmsList.ToList().OfType<AbstractServerVm>().FirstOrDefault(vm => vm.Name == name);
        }

        /// <summary>
        /// Polls every 50 ms and fails the test once 10 seconds have passed without the condition
        /// holding.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10), "timed out waiting");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Stands in for a monitored server that cannot be used: a listener on this machine that
        /// counts the connections made to it and drops each at once or holds it unanswered.
        /// </summary>
        private sealed class LoopbackServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which Name then reads back.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<TcpClient> _held = new List<TcpClient>();
            private readonly bool _hold;
            private int _connections;

            public LoopbackServer(bool hold)
            {
                _hold = hold;
                _listener.Start();
                Task.Run(Accept);
            }

            /// <summary>
            /// The comma form host,port is how a SQL Server connection string names a port.
            /// </summary>
            public string Name => "127.0.0.1," + ((IPEndPoint)_listener.LocalEndpoint).Port;

            public int Connections => Volatile.Read(ref _connections);

            /// <summary>
            /// The accept loop runs until AcceptTcpClientAsync throws, which happens once Dispose
            /// stops the listener.
            /// </summary>
            private async Task Accept()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // The count is raised with Interlocked here and read with Volatile, because
                    // tests read it from another thread.
                    Interlocked.Increment(ref _connections);
                    if (_hold)
                        lock (_held)
                            _held.Add(client);
                    else
                        client.Close();
                }
            }

            /// <summary>
            /// Closing the held clients ends any operation still waiting on them.
            /// </summary>
            public void Dispose()
            {
                _listener.Stop();
                lock (_held)
                    _held.ForEach(c => c.Close());
            }
        }
    }
}
