/*
 * These tests drive the monitoring service's public requests against an Azure SQL server address
 * that refuses every connection, and check that each failure is reported or comes back as an empty
 * result. They also feed the server and database view-models hand-built DataTables in place of
 * query results, which exercises database filtering, status shaping, wait deltas, pool history,
 * settings changes and stop/start handling. Table builds typed tables from rows of objects.
 * AddServer puts a view-model into the list held by the WindowsService, which Win reaches by
 * reflection. WaitFor polls until a probe yields non-null, and Stop disconnects Azure servers
 * before disposing the service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Azure;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// Azure SQL monitoring. No Azure server can be had here: "127.0.0.1,1" stands for one and
    /// refuses every connection.
    /// </summary>
    public class AzureMonitoringTests
    {
        /// <summary>
        /// Serves both as the server name and as the prefix of database view-model names, as in
        /// Absent + "::sales".
        /// </summary>
        private const string Absent = "127.0.0.1,1";

        /// <summary>
        /// Order matters: the status test fills a row by position, with 0 as name, 3 as
        /// collation_name, 4 as compatibility_level and 9 as is_auto_create_stats_on.
        /// </summary>
        private static readonly string[] SysDatabasesColumns =
        {
            "name", "state_desc", "user_access_desc", "collation_name", "compatibility_level", "is_in_standby",
            "is_read_only", "log_reuse_wait_desc", "snapshot_isolation_state_desc", "is_auto_create_stats_on",
            "is_auto_update_stats_on", "is_auto_update_stats_async_on", "is_ansi_null_default_on", "is_ansi_nulls_on",
            "is_ansi_padding_on", "is_ansi_warnings_on", "is_arithabort_on", "is_concat_null_yields_null_on",
            "is_numeric_roundabort_on", "is_quoted_identifier_on", "is_fulltext_enabled", "is_published",
            "is_subscribed", "is_merge_published", "is_distributor", "is_sync_with_backup", "is_broker_enabled"
        };

        [Fact]
        public async Task Connecting_an_unreachable_Azure_server_reports_it_and_adds_nothing()
        {
            var service = TestService.Start(1);
            try
            {
                // A failed connect must answer with this message, persist no Server element and
                // leave the service's server list empty.
                var result = await service.RequestConnectAzureServer(Absent, "admin", "pw");

                Assert.StartsWith("*COULD NOT CONNECT* to new azure server", result);
                // Reads conf.xml from disk rather than asking the service, so it checks what was
                // actually saved.
                Assert.Empty(XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server"));
                Assert.Empty(Win(service).ServerVmsList);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task An_Azure_server_of_conf_xml_is_sampled_and_its_failure_kept_in_its_status()
        {
            // The server is written to conf.xml before the service is built, so the service picks
            // it up and samples it by itself.
            var service = StartWithAzureServerInConf(1);
            try
            {
                // FirstOrDefault gives null until a first status exists, and WaitFor treats null
                // as not yet ready.
                var status = await WaitFor(async () => (await service.RequestAllCurrentAzureServerStatuses()).FirstOrDefault());

                Assert.Equal(Absent, status.Name);
                // The server counts as found and licensed even though it could not be reached; the
                // failure shows only in IsConnected and ErrorMessage.
                Assert.True(status.ServerFound);
                Assert.True(status.IsLicensed);
                Assert.False(status.IsConnected);
                Assert.False(string.IsNullOrEmpty(status.ErrorMessage));
                // No database could be listed, so no child names are reported.
                Assert.Empty(status.ChildDbNames);
            }
            finally
            {
                Stop(service);
            }
        }

        [Fact]
        public async Task The_requests_on_a_database_of_an_unreachable_server_take_their_error_paths()
        {
            var service = TestService.Start(1);
            // The server gets a "sales" database straight from rows, without ever sampling it.
            AddServer(service, Db("sales", "ONLINE"));
            try
            {
                // Each refused connection takes seconds of retrying, so the requests run at once,
                // as several clients' calls would.
                var sessions = service.GetRefreshedAzureDbSessionsAsync(Absent, "sales", true);
                // This request takes the session and request ids as strings, while the live stats
                // request below takes them as ints.
                var detail = service.GetAzureSessionDetailAsync(Absent, "sales", "55", "0x06");
                var live = service.GetAzureLiveSessionStatsAsync(Absent, "sales", 55, 0);
                var perms = service.GetAzureDbPerms(Absent, "sales");
                var checks = service.RequestAzureDbHealthChecks(Absent, "sales");
                var plan = service.GetAzureDbExePlanAsync(Absent, "sales", "0x06");
                var operators = service.GetAzureDbExePlanOperatorsAsync(Absent, "sales", "0x06");
                var slow = service.GetAzureDbSlowQueriesAsync(Absent, "sales");
                var recent = service.GetAzureDbRecentQueriesAsync(Absent, "sales");
                var cpu = service.GetAzureDbExpensiveCpuAsync(Absent, "sales");
                var reads = service.GetAzureDbExpensiveReadsAsync(Absent, "sales");
                var locks = service.GetAzureDbLocksAsync(Absent, "sales");
                var tables = service.GetAzureDbTables(Absent, "sales");
                var deadlocks = service.GetAzureDbDeadLocks(Absent, "sales");
                // Task.Run starts this call on the thread pool so it does not hold up the requests
                // after it.
                var pool = Task.Run(() => service.GetPoolResourceHistory(Absent, "pool1", 1));
                var missing = service.GetIndexMissingAsync(Absent, "sales", InstanceType.AzureDbSQL);
                var dbs = service.GetAzureDbs(Absent);
                var scalar = service.RequestExecuteAzDbScalarQuery(Absent, "sales", "SELECT 1", 5);
                var kill = service.KillSession(Absent, "sales", new List<int> { 55 });

                // Each request's error path answers with a null, an empty collection or an empty
                // string rather than throwing.
                Assert.Null(await sessions);
                Assert.Null((await detail).SqlText);
                Assert.Empty(await live);
                Assert.Empty(await perms);
                Assert.Empty(await checks);
                Assert.Equal("", await plan);
                Assert.Empty(await operators);
                Assert.Empty(await slow);
                Assert.Empty(await recent);
                Assert.Empty(await cpu);
                Assert.Empty(await reads);
                Assert.Empty(await locks);
                Assert.Empty((await tables).Tables);
                Assert.Empty(await deadlocks);
                Assert.Empty(await pool);
                Assert.Empty(await missing);
                Assert.Empty(await dbs);
                // These two answer with the error's text.
                Assert.False(string.IsNullOrEmpty(await scalar) || await scalar == "1");
                // A non-empty answer that does not mention "killed" shows the kill was never
                // carried out.
                Assert.False(string.IsNullOrEmpty(await kill) || (await kill).Contains("killed"));
            }
            finally
            {
                Stop(service);
            }
        }

        [Fact]
        public async Task Testing_Azure_credentials_against_an_authority_that_cannot_be_reached_fails()
        {
            // Points AzureAuthorityHost at a local port that refuses connections, so the
            // credentials can never be checked.
            var service = TestService.Start(1, "AzureAuthorityHost", "https://127.0.0.1:1/");
            try
            {
                Assert.False(await service.TestAzureConnectionAsync("client", "secret", "tenant"));
            }
            finally
            {
                // No Azure server was added, so there is no sampling for Stop to end and Dispose
                // is enough.
                service.Dispose();
            }
        }

        [Fact]
        public async Task Only_the_online_user_databases_are_monitored_and_the_server_status_names_them()
        {
            var service = TestService.Start(1);
            // master is a system database, and "restoring" and "gone" are not ONLINE, so only hr
            // and sales should be monitored; sales carries objective S0 and pool pool1.
            var server = AddServer(service, Db("master", "ONLINE"), Db("sales", "ONLINE", "S0", "pool1"),
                Db("hr", "ONLINE"), Db("restoring", "RESTORING"), Db("gone", "OFFLINE"));
            try
            {
                // Raises the refresh event by hand, as a finished sample would, so the status is
                // built from the view-model's current children.
                service.AzureServerRefreshed(new AzureServerRegeristeredEventArgs { AzureServerVm = server });
                var status = (await service.RequestAllCurrentAzureServerStatuses()).Single();
                // Sorted because the test does not rely on the order of the children.
                Assert.Equal(new[] { "hr", "sales" }, status.ChildDbNames.OrderBy(n => n));
                var sales = server.Children.OfType<AzureDbVM>().Single(d => d.DbName == "sales");
                // A database view-model's Name joins the server name and the database name with
                // "::"; the same key is used later by SetFlagIncludeQueryFullQueryText and
                // RequestStopServer.
                Assert.Equal(Absent + "::sales", sales.Name);
                Assert.Equal("pool1", sales.AzureDb.ElasticPoolName);

                // A database dropped since is let go; one still there keeps its view-model.
                server.LoadChildren(Table(new[] { "name", "state_desc", "edition", "service_objective", "elastic_pool_name" },
                    new object[] { "sales", "ONLINE", "Standard", "S1", DBNull.Value }));
                // The reload lists only sales, now at S1 and outside any pool, so hr must
                // disappear from the next status.
                service.AzureServerRefreshed(new AzureServerRegeristeredEventArgs { AzureServerVm = server });
                status = (await service.RequestAllCurrentAzureServerStatuses()).Single();
                Assert.Equal(new[] { "sales" }, status.ChildDbNames);
                // Same instance: the existing view-model is updated in place, not replaced.
                Assert.Same(sales, server.Children.OfType<AzureDbVM>().Single());
                Assert.Equal("S1", sales.AzureDb.ServiceObjective);
                Assert.Null(sales.AzureDb.ElasticPoolName);
                // The model's own list of databases drops hr as well.
                Assert.Single(server.AzureServer.ChildAzureDbs);
            }
            finally
            {
                Stop(service);
            }
        }

        [Fact]
        public async Task A_database_status_carries_what_the_last_sample_read()
        {
            var service = TestService.Start(1);
            // A null pool becomes DBNull in the elastic_pool_name column.
            var server = AddServer(service, Db("sales", "ONLINE", "S0", null));
            var db = server.Children.OfType<AzureDbVM>().Single();
            try
            {
                // A sys.databases row with every is_ column true and every other column "x",
                // before the specific values below override it.
                var row = SysDatabasesColumns.Select(c => c.StartsWith("is_") ? (object)true : "x").ToArray();
                row[0] = "sales";
                row[3] = "Latin1_General_CI_AS";
                // compatibility_level is stored as a byte, and the status reports it as 150.
                row[4] = (byte)150;
                row[9] = false; // is_auto_create_stats_on
                // With "READ_WRITE" as the second argument QueryStore is set, and the same row
                // with "OFF" clears it further down.
                db.AzureDb.SetProps(Table(SysDatabasesColumns, row), "READ_WRITE");
                // avg_cpu_percent 12.5m shows up as the counter 12.5, a null xtp_storage_percent
                // is left out of the counters, dtu_limit 10 becomes DtuLimit, and a null cpu_limit
                // gives CoreCount 0.
                db.AzureDb.SetResourceStats(Table(new[] { "avg_cpu_percent", "dtu_limit", "cpu_limit", "xtp_storage_percent" },
                    new object[] { 12.5m, 10, DBNull.Value, DBNull.Value }));
                // Table keeps each value's own type (decimal, double, long); data_mb 8m comes back
                // as the string "8", used_mb 12.5 becomes AzureStorageMb and log_used_kb 2048
                // becomes LogFilesUsedSizeKb.
                db.AzureDb.SetStorage(Table(new[] { "dbname", "size", "unallocated_mb", "reserved_mb", "data_mb", "index_mb", "unused_mb", "allocated_mb", "used_mb", "log_used_kb" },
                    new object[] { "sales", 32m, 20m, 12m, 8m, 3m, 1m, 32.0, 12.5, 2048L }));
                db.AzureDb.SessionRequests = new List<priteZaCommon.DTO.Sql.SessionRequest>
                {
                    new priteZaCommon.DTO.Sql.SessionRequest { SessionId = 60, RequestId = 0, DbName = "sales", Status = "running", Program = "app", Query = "SELECT 1" }
                };

                // DbStatus raises the database's refresh event and then reads its status back.
                var status = await DbStatus(service, db);
                Assert.True(status.ServerFound);
                Assert.Equal("S0", status.ServiceObjective);
                Assert.Equal("Latin1_General_CI_AS", status.Collation);
                Assert.Equal(150, status.CompatibilityLevel);
                Assert.False(status.AutoCreateStats);
                Assert.True(status.AutoUpdateStats);
                Assert.Equal("Latin1_General_CI_AS", status.DbProperties.Single().collation_name);
                Assert.Equal(12.5, status.PointInTimeCountersDictionary["avg_cpu_percent"]);
                Assert.False(status.PointInTimeCountersDictionary.ContainsKey("xtp_storage_percent"));
                Assert.Equal(10, status.DtuLimit);
                Assert.Equal(0, status.CoreCount);
                Assert.Equal("8", status.DbStorage.Single().data_mb);
                Assert.Equal(12.5, status.AzureStorageMb);
                Assert.Equal(2048, status.LogFilesUsedSizeKb);
                // By default only the basic form of each request is sent, so just session 60
                // appears and the full SessionRequests list stays empty.
                Assert.Equal(new[] { 60 }, status.BasicRequests.Select(r => r.SId));
                Assert.Empty(status.SessionRequests);
                Assert.NotNull(db.AzureDb.QueryStore);

                // With full query text asked for, the whole requests are sent instead.
                service.SetFlagIncludeQueryFullQueryText(Absent + "::sales", true, InstanceType.AzureSqlDb);
                status = await DbStatus(service, db);
                Assert.Equal("SELECT 1", status.SessionRequests.Single().Query);
                Assert.Empty(status.BasicRequests);

                // The same row with query store state "OFF" must drop the QueryStore.
                db.AzureDb.SetProps(Table(SysDatabasesColumns, row), "OFF");
                Assert.Null(db.AzureDb.QueryStore);
            }
            finally
            {
                Stop(service);
            }
        }

        [Fact]
        public void Current_waits_are_the_growth_of_each_wait_type_since_the_previous_sample()
        {
            // The model is used on its own, with no service or server around it.
            var db = new AzureDb();
            // The first sample only sets the baseline, so there are no current waits yet.
            db.SetWaits(new List<WaitTotal> { Wait("LCK_M_X", 100), Wait("PAGEIOLATCH_SH", 50) });
            Assert.Empty(db.ListCurrentWaits);

            // LCK_M_X stays at 100, so it drops out; PAGEIOLATCH_SH goes from 50 to 80, giving 30;
            // WRITELOG is new, so 0 to 5 gives 5. The totals keep all three types.
            db.SetWaits(new List<WaitTotal> { Wait("LCK_M_X", 100), Wait("PAGEIOLATCH_SH", 80), Wait("WRITELOG", 5) });
            Assert.Equal(new[] { "PAGEIOLATCH_SH:30", "WRITELOG:5" }, db.ListCurrentWaits.Select(w => w.WaitType + ":" + w.WaitTime));
            Assert.Equal(3, db.ListTotalWaits.Count);
        }

        [Fact]
        public void The_pool_history_reads_a_limit_the_pool_does_not_have_as_zero()
        {
            var columns = new[] { "start_time", "end_time", "elastic_pool_name", "avg_cpu_percent", "avg_data_io_percent",
                "avg_log_write_percent", "avg_storage_percent", "avg_allocated_storage_percent", "max_worker_percent",
                "max_session_percent", "elastic_pool_dtu_limit", "elastic_pool_cpu_limit", "elastic_pool_storage_limit_mb" };
            // A fixed start lets the start times be compared exactly.
            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            // The first row has DBNull for avg_allocated_storage_percent and
            // elastic_pool_dtu_limit, so Table types those columns from the second row's 25m and
            // 100.
            var rows = Table(columns,
                new object[] { start, start.AddSeconds(15), "pool1", 41.5m, 3m, 1m, 20m, DBNull.Value, 7m, 2m, DBNull.Value, 4m, 102400L },
                new object[] { start.AddSeconds(15), start.AddSeconds(30), "pool1", 43m, 3m, 1m, 20m, 25m, 7m, 2m, 100, 4m, 102400L });

            // A static method, so no server or connection is needed.
            var history = AzureServer.ShapePoolHistory(rows);

            // Rows keep their order, one history entry per row.
            Assert.Equal(new[] { start, start.AddSeconds(15) }, history.Select(h => h.StartTime));
            // Both DBNull values come back as 0, while the second row's real limit of 100 is kept.
            Assert.Equal(0, history[0].AvgAllocatedStoragePercent);
            Assert.Equal(0, history[0].ElasticPoolDtuLimit);
            Assert.Equal(100, history[1].ElasticPoolDtuLimit);
            Assert.Equal(41.5m, history[0].AvgCpuPercent);
            Assert.Equal(102400L, history[1].ElasticPoolStorageLimitMb);
        }

        [Fact]
        public async Task Saving_the_servers_file_applies_an_Azure_servers_settings_to_it()
        {
            var service = StartWithAzureServerInConf(1);
            try
            {
                // Waits until the service has loaded the server from conf.xml.
                var server = await WaitFor(() => Task.FromResult(Win(service).ServerVmsList.OfType<AzureServerVM>().FirstOrDefault()));
                // Gives the server a child database so the test can check that the interval
                // reaches children too.
                server.LoadChildren(Table(new[] { "name", "state_desc", "edition", "service_objective", "elastic_pool_name" },
                    new object[] { "sales", "ONLINE", "Basic", "Basic", DBNull.Value }));
                // The XElement copy constructor makes a deep copy, so these edits change only the
                // copy that is passed to SaveServers.
                var conf = new XElement(Win(service).ServersXmlFile);
                var element = conf.Descendants("Server").Single();
                // The interval goes from 5 to 42 and the timeout from 10 to 33.
                element.SetAttributeValue("RefreshInterval", "42");
                element.SetAttributeValue("QueryTimeoutSeconds", "33");

                service.SaveServers(new ServersMeta { ServersXMLFile = conf });

                // The new interval must reach the view-model, its model and its child database.
                Assert.Equal(42, server.RefreshIntervalSecs);
                Assert.Equal(42, server.AzureServer.RefreshIntervalSecs);
                Assert.Equal(33, server.QueryTimeoutSeconds);
                Assert.Equal(42, server.Children.OfType<AzureDbVM>().Single().RefreshIntervalSecs);
            }
            finally
            {
                Stop(service);
            }
        }

        [Fact]
        public async Task Stopping_an_Azure_server_stops_its_databases_and_one_the_user_stopped_stays_stopped()
        {
            var service = StartWithAzureServerInConf(1);
            try
            {
                // Waits until the server is loaded and its sampling is running.
                var server = await WaitFor(() => Task.FromResult(Win(service).ServerVmsList.OfType<AzureServerVM>().FirstOrDefault(s => s.IsRefreshing)));
                var databases = Table(new[] { "name", "state_desc", "edition", "service_objective", "elastic_pool_name" }, Db("sales", "ONLINE"), Db("hr", "ONLINE"));
                server.LoadChildren(databases);
                var sales = server.Children.OfType<AzureDbVM>().Single(d => d.DbName == "sales");
                var hr = server.Children.OfType<AzureDbVM>().Single(d => d.DbName == "hr");
                // WaitFor needs a non-null class result, so the server is returned as a marker
                // once both databases are refreshing.
                await WaitFor(() => Task.FromResult(sales.IsRefreshing && hr.IsRefreshing ? server : null));

                // hr is stopped on its own first; stopping the server afterwards must stop sales
                // as well.
                service.RequestStopServer(Absent + "::hr", InstanceType.AzureDb);
                service.RequestStopServer(Absent, InstanceType.AzureDb);
                Assert.False(server.IsRefreshing || sales.IsRefreshing || hr.IsRefreshing);
                // The user's stop is written to conf.xml as StoppedByUser="true".
                Assert.Equal("true", XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server").Single().Attribute("StoppedByUser").Value);

                // After the restart the children are loaded again; sales resumes, but hr, which
                // the user stopped, must stay stopped.
                service.RequestStartServer(Absent, InstanceType.AzureDb);
                await WaitFor(() => Task.FromResult(server.IsRefreshing ? server : null));
                server.LoadChildren(databases);
                await WaitFor(() => Task.FromResult(sales.IsRefreshing ? sales : null));
                Assert.False(hr.IsRefreshing);
            }
            finally
            {
                Stop(service);
            }
        }

        private static WaitTotal Wait(string type, long time)
        {
            return new WaitTotal { WaitType = type, WaitTime = time };
        }

        /// <summary>
        /// Picks the status by the plain database name, not by the "server::db" view-model name.
        /// </summary>
        private static async Task<AzureDbStatusResponse> DbStatus(WcfService service, AzureDbVM db)
        {
            service.AzureDbRefreshed(new AzureDbRegeristeredEventArgs { AzureDbVm = db });
            return (await service.RequestAllCurrentAzureDbStatuses()).Single(s => s.DbName == db.DbName);
        }

        private static WindowsService Win(WcfService service)
        {
            // Reads the private _winService field by reflection; if the field is renamed, GetField
            // returns null and this throws.
            return (WindowsService)typeof(WcfService).GetField("_winService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        /// <summary>
        /// The service with an Azure server in conf.xml, as a client would have added it.
        /// </summary>
        private static WcfService StartWithAzureServerInConf(int connections)
        {
            // Resets the data folder, then writes conf.xml with one Azure server that is not
            // stopped.
            TestService.ResetDataFolder();
            new XElement("Servers", new XElement("Server",
                new XAttribute("Name", Absent), new XAttribute("Type", InstanceType.AzureSqlServer.ToString()),
                new XAttribute("Guid", Guid.NewGuid().ToString()), new XAttribute("RefreshInterval", "5"),
                new XAttribute("Username", "admin"), new XAttribute("Hash", ""), new XAttribute("WriteToLog", "true"),
                new XAttribute("QueryTimeoutSeconds", "10"), new XAttribute("RetryConnectionMinutes", "1"),
                new XAttribute("BackgroundSamplingIntervalMinutes", "1"), new XAttribute("StoppedByUser", "false")))
                .Save(Path.Combine(TestPaths.DataFolder, "conf.xml"));
            // Built only after the file is written, so it reads the server in.
            return new WcfService(connections);
        }

        /// <summary>
        /// An Azure server view-model in the service's list, its databases taken from the given
        /// rows of sys.databases, not sampled.
        /// </summary>
        private static AzureServerVM AddServer(WcfService service, params object[][] databases)
        {
            // A refresh interval of 5 seconds, matching the one in conf.xml.
            var server = new AzureServerVM(Absent, "admin", "pw", 5, TestPaths.DataFolder, null);
            Win(service).InsertNewServerIntoList(server);
            // The same five columns are used by every test that loads databases.
            server.LoadChildren(Table(new[] { "name", "state_desc", "edition", "service_objective", "elastic_pool_name" }, databases));
            return server;
        }

        private static object[] Db(string name, string state, string objective = "Basic", string pool = null)
        {
            // Edition is always "Standard"; a null pool becomes DBNull so the column can take its
            // type from other rows.
            return new object[] { name, state, "Standard", objective, (object)pool ?? DBNull.Value };
        }

        private static DataTable Table(string[] columns, params object[][] rows)
        {
            var table = new DataTable();
            for (int i = 0; i < columns.Length; i++)
            {
                // Each column's type comes from its first non-DBNull value, and an all-null or
                // empty column becomes string; for example, elastic_pool_name with only DBNull is
                // typed as string. FirstOrDefault runs at once, so capturing the loop variable i
                // is harmless.
                var sample = rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                table.Columns.Add(columns[i], sample == null ? typeof(string) : sample.GetType());
            }
            foreach (var row in rows)
                table.Rows.Add(row);
            return table;
        }

        private static async Task<T> WaitFor<T>(Func<Task<T>> probe) where T : class
        {
            // 300 tries at 100 ms apart, about 30 seconds plus probe time, before a
            // TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                var value = await probe();
                // Null means not ready yet, which is why T must be a class.
                if (value != null)
                    return value;
                await Task.Delay(100);
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Stops the Azure servers' sampling, which the service's Dispose leaves running, then
        /// disposes the service.
        /// </summary>
        private static void Stop(WcfService service)
        {
            // ToList takes a copy, so the loop does not walk the live list while Disconnect runs.
            foreach (var server in Win(service).ServerVmsList.OfType<AzureServerVM>().ToList())
                server.Disconnect();
            service.Dispose();
        }
    }
}
