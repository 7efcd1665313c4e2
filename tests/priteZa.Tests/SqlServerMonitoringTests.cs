/*
 * Runs the SQL Server monitoring parts of the service against a server that cannot be reached, and
 * checks the parsers and counter math on hand-built input. AbsentSqlServerService is a class
 * fixture shared by every test in SqlServerMonitoringTests. It writes conf.xml, starts the service
 * and waits for the first failed sample, so those tests all see one view model. Any state they
 * change on it must be put back. SqlServerRulesTests needs no running service: it builds its own
 * view model, or feeds static parsers with DataTables, showplan XML, ring buffer XML and counter
 * dictionaries, and checks the values traced from them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// Starts the service once, as Host does after its licence check, with one SQL Server in
    /// conf.xml that is not there: nothing listens on 127.0.0.1 port 1.
    /// </summary>
    public class AbsentSqlServerService : IDisposable
    {
        /// <summary>
        /// The name is written into conf.xml and keys every request made here; Status, the
        /// operations test and the rules test all address the server by this one string.
        /// </summary>
        public const string ServerName = "tcp:127.0.0.1,1";

        public AbsentSqlServerService()
        {
            // The data folder is reset and conf.xml written before the WcfService below is built,
            // so the service starts with this single server as its configuration.
            TestService.ResetDataFolder();
            new XDocument(new XElement("Servers", new XElement("Server",
                new XAttribute("Name", ServerName), new XAttribute("Type", "sql"), new XAttribute("Guid", Guid.NewGuid().ToString()),
                new XAttribute("Username", "i7_monitor"), new XAttribute("Hash", ""), new XAttribute("RefreshInterval", "5"),
                new XAttribute("QueryTimeoutSeconds", "5"), new XAttribute("RetryConnectionMinutes", "1"),
                new XAttribute("WriteToLog", "false"), new XAttribute("BackgroundSamplingIntervalMinutes", "1"),
                new XAttribute("StoppedByUser", "false")))).Save(Path.Combine(TestPaths.DataFolder, "conf.xml"));
            Service = new WcfService(1);

            // Polls every half second for up to 90 seconds until a sample has failed and the
            // status carries an error message; if that never happens the constructor still
            // returns, and the asserts on ErrorMessage fail instead.
            var deadline = DateTime.Now.AddSeconds(90);
            while (DateTime.Now < deadline && Status().ErrorMessage == null)
                Thread.Sleep(500);
        }

        public WcfService Service { get; private set; }

        public SqlServerVM Vm
        {
            // Single throws unless exactly one SQL Server view model is loaded, which holds with
            // the one-server conf.xml written above.
            get { return Service.UseageWcf.Service.ServerVmsList.OfType<SqlServerVM>().Single(); }
        }

        public SqlServerStatusResponse Status()
        {
            // Each call builds a new response from the view model's current state, which is why
            // the tests ask again after every change they make.
            return Service.RequestStatus(new SqlServerStatusRequest { ServerName = ServerName });
        }

        public void Dispose()
        {
            // Runs once, after all tests of the class: the view model is disconnected before the
            // service is disposed.
            Vm.Disconnect();
            Service.Dispose();
        }
    }

    /// <summary>
    /// All tests here share one fixture instance, so every setting a test changes is put back in a
    /// finally block.
    /// </summary>
    public class SqlServerMonitoringTests : IClassFixture<AbsentSqlServerService>
    {
        private const string Server = AbsentSqlServerService.ServerName;
        private readonly AbsentSqlServerService _fixture;

        public SqlServerMonitoringTests(AbsentSqlServerService fixture)
        {
            _fixture = fixture;
        }

        private WcfService Service
        {
            get { return _fixture.Service; }
        }

        [Fact]
        public async Task A_server_that_is_not_there_is_sampled_and_its_status_carries_the_connection_error()
        {
            var status = _fixture.Status();

            // The server is configured and licensed yet unreachable, so the status reports a
            // failed connection rather than a missing or unlicensed server.
            Assert.True(status.ServerFound);
            Assert.True(status.IsLicensed);
            Assert.False(status.IsConnected);
            Assert.NotNull(status.ErrorMessage);
            Assert.Equal(status.ErrorMessage, status.SqlConnectionErrorMessage);
            // With no group rule in force, the list of all statuses includes this server together
            // with its error.
            Assert.Contains(await Service.RequestAllCurrentSqlServerStatuses(), s => s.Name == Server && s.ErrorMessage != null);

            // With explicit group membership required, a caller that names no principals is in no
            // group and sees no server.
            var options = await Service.RequestServiceOptions();
            options.RequireExplicitGroupMembership = true;
            Service.SaveServiceOptions(options);
            try
            {
                Assert.Empty(await Service.RequestAllCurrentSqlServerStatuses());
            }
            finally
            {
                // Restored in finally because the fixture's service is shared and the other tests
                // expect the server to stay visible.
                options.RequireExplicitGroupMembership = false;
                Service.SaveServiceOptions(options);
            }
        }

        [Fact]
        public async Task The_operations_on_a_server_that_is_not_there_take_its_connection_error_path()
        {
            // Every operation takes its unconnected fallback: null sessions, the model's own
            // SessionRequests list object handed back unchanged, an error message in place of a
            // log, empty lists, a reply saying session 55 was not killed, a non-empty query result
            // text, and false for WMI.
            Assert.Null(await Service.GetRefreshedSessions(Server));
            Assert.Same(_fixture.Vm.ServerModel.SessionRequests, await Service.RefreshSqlSessions(Server));
            Assert.NotNull(Service.RequestErrorLog(new ErrorLogRequest { ServerName = Server, ArchiveNumber = 0 }).ErrorMessage);
            Assert.Empty(Service.RequestErrorLogs(Server));
            Assert.Contains("not killed", await Service.KillSession(Server, null, new List<int> { 55 }));
            Assert.False(string.IsNullOrEmpty(await Service.RequestExecuteSqlServerQuery(Server, "SELECT 1", 5)));
            Assert.Empty(await Service.RequestSqlServerHealthChecks(Server, false));
            Assert.Empty(await Service.RequestSqlQueries(Server, null, "slow"));
            Assert.Empty(await Service.RequestAgentJobExecutionHistory(Server));
            Assert.Empty(Service.RefreshProperties(Server));
            Assert.False(Service.TestWmiConnection(Server));
            // The extended event sync is the one operation whose failure reaches the caller as a
            // WCF fault carrying MyException rather than an empty result.
            await Assert.ThrowsAsync<FaultException<MyException>>(() => Service.SyncServerExEventSessions(Server));
        }

        /// <summary>
        /// Builds a reader in the column order the session parser reads: session_id as short,
        /// request_id as int, then eight string columns; each row array must give its values in
        /// that order, with DBNull for a missing command, query or plan.
        /// </summary>
        private static DataTableReader SessionRows(params object[][] rows)
        {
            var table = new DataTable();
            table.Columns.Add("session_id", typeof(short));
            table.Columns.Add("request_id", typeof(int));
            foreach (var name in new[] { "blocking_session_id", "db_name", "status", "program_name", "login_name", "command", "query_text", "plan_handle" })
                table.Columns.Add(name, typeof(string));
            foreach (var row in rows)
                table.Rows.Add(row);
            return table.CreateDataReader();
        }

        [Fact]
        public void The_status_response_is_built_from_what_the_view_model_last_read()
        {
            var vm = _fixture.Vm;
            var model = vm.ServerModel;
            // Three sessions: 51 running, 52 suspended and blocked by 51, and 53 sleeping with no
            // command; a blocking_session_id of "0" marks a session that is not blocked.
            model.PopulateSessionRequests(SessionRows(
                new object[] { (short)51, 0, "0", "app", "running", "Web", "u1", "SELECT", "select 1", "0x06" },
                new object[] { (short)52, 0, "51", "app", "suspended", "Web", "u2", "UPDATE", "update t", "0x07" },
                new object[] { (short)53, 0, "0", "master", "sleeping", "SSMS", "u3", DBNull.Value, DBNull.Value, DBNull.Value }));
            // Turns the parsed rows into the requests the status response is built from.
            model.BuildRequestsFromMainList();

            // No client looks at the sessions: only their short form goes out.
            var status = _fixture.Status();
            Assert.Null(status.SessionRequests);
            Assert.Equal(new[] { 51, 52, 53 }, status.BasicRequests.Select(r => r.SId));
            Assert.Equal("51", status.BasicRequests[1].BlId);
            // From the rows: 3 sessions in total, 2 not sleeping (51 and 52), 1 blocked (52) and 1
            // blocking (51).
            Assert.Equal(3, status.PointInTimeCountersDictionary["SessionsTotal"]);
            Assert.Equal(2, status.PointInTimeCountersDictionary["SessionsActive"]);
            Assert.Equal(1, status.PointInTimeCountersDictionary["SessionsBlocked"]);
            Assert.Equal(1, status.PointInTimeCountersDictionary["SessionsBlocking"]);

            // Once session detail is of interest, the full SessionRequests with their query text
            // go out in place of the short BasicRequests.
            vm.SetUserSessionDetailInterest();
            status = _fixture.Status();
            Assert.Empty(status.BasicRequests);
            Assert.Equal("update t", status.SessionRequests.Single(r => r.SessionId == 52).Query);

            // Deadlocks go out on the once-a-minute samples, those of the last minute only.
            var now = DateTime.UtcNow;
            // Two deadlock reports, one 20 seconds old and one two hours old; only the first falls
            // within the last minute.
            var deadlocks = SqlServer.ParseDeadlocks(XElement.Parse("<RingBufferTarget>"
                + DeadlockEvent(now.AddSeconds(-20), "app.dbo.orders") + DeadlockEvent(now.AddHours(-2), "app.dbo.old") + "</RingBufferTarget>").Elements());
            // Filled under a lock on the list, as the fixture's service keeps running beside the
            // test.
            lock (model.Deadlocks.ExistingDeadlocks)
                model.Deadlocks.ExistingDeadlocks.AddRange(deadlocks);
            // Turned on around one status call only and off again in finally, so the statuses of
            // other tests are built as ordinary samples.
            model.ExecuteEveryMinuteQueries = true;
            try
            {
                status = _fixture.Status();
            }
            finally
            {
                model.ExecuteEveryMinuteQueries = false;
            }
            Assert.Equal("app.dbo.orders", status.NewDeadlocks.Single().ResourceObjects);

            // The hourly baselines average the samples of the current hour.
            var hour = DateTime.Today.AddHours(10);
            // Samples at 10:59, 11:00 and 11:01: the first belongs to the previous hour, so the
            // average for the eleven o'clock hour is (10 + 30) / 2 = 20.
            vm.UpdateBaselines(new Dictionary<string, double> { { "BatchRequests", 100 } }, hour.AddMinutes(59));
            vm.UpdateBaselines(new Dictionary<string, double> { { "BatchRequests", 10 } }, hour.AddMinutes(60));
            vm.UpdateBaselines(new Dictionary<string, double> { { "BatchRequests", 30 } }, hour.AddMinutes(61));
            Assert.Equal(20, _fixture.Status().CounterHourlyBaselines["BatchRequests"].Avg);
            // A counter with no sample in the hour has a NaN average, not zero.
            Assert.True(double.IsNaN(_fixture.Status().CounterHourlyBaselines["DeadLocks"].Avg));
        }

        /// <summary>
        /// Builds one xml_deadlock_report event as a ring buffer target holds it, with a UTC
        /// timestamp and two key locks on the same object, which the test expects to come out in
        /// ResourceObjects as that one name.
        /// </summary>
        private static string DeadlockEvent(DateTime utc, string table)
        {
            return "<event name=\"xml_deadlock_report\" package=\"sqlserver\" timestamp=\"" + utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\">"
                + "<data name=\"xml_report\"><value><deadlock><victim-list><victimProcess id=\"p1\"/></victim-list>"
                + "<process-list><process id=\"p1\"><inputbuf>\n update orders set a = 1 </inputbuf></process>"
                + "<process id=\"p2\"><inputbuf>update orders set a = 2</inputbuf></process></process-list>"
                + "<resource-list><keylock objectname=\"" + table + "\" mode=\"X\"/><keylock objectname=\"" + table + "\" mode=\"U\"/></resource-list>"
                + "</deadlock></value></data></event>";
        }
    }

    /// <summary>
    /// Checks logic that needs no running service: the sampling delay of a standalone view model,
    /// and static parsers fed with hand-built data.
    /// </summary>
    public class SqlServerRulesTests
    {
        [Fact]
        public async Task The_sample_interval_follows_the_settings_the_background_mode_and_a_failed_sample()
        {
            // The 7 passed here is the 7 seconds the first delay is expected to equal; the address
            // is the same unreachable one the fixture uses.
            var vm = new SqlServerVM("tcp:127.0.0.1,1", Guid.NewGuid().ToString(), "i7_monitor", "", 7, Path.GetTempPath(), null, null, true);
            try
            {
                vm.BackgroundSamplingIntervalMinutes = 3;
                vm.RetryConnectionMinutes = 2;
                // Outside background mode and before any failed connection, the delay is the
                // refresh interval, not either of the minute settings.
                Assert.Equal(TimeSpan.FromSeconds(7), vm.NextSampleDelay());

                // Background sleeping mode switches the delay to
                // BackgroundSamplingIntervalMinutes; SetUserInterest then brings it back to the
                // refresh interval.
                vm.IsInBackgroundSleepingMode = true;
                Assert.Equal(TimeSpan.FromMinutes(3), vm.NextSampleDelay());
                vm.SetUserInterest();
                Assert.Equal(TimeSpan.FromSeconds(7), vm.NextSampleDelay());

                // Connect against the unreachable address returns without throwing, records the
                // same error on the view model and on the server model, and the next delay becomes
                // RetryConnectionMinutes.
                await vm.Connect();
                Assert.NotNull(vm.ErrorMessage);
                Assert.False(vm.ServerModel.IsConnected);
                Assert.Equal(vm.ErrorMessage, vm.ServerModel.SqlConnectionErrorMessage);
                Assert.Equal(TimeSpan.FromMinutes(2), vm.NextSampleDelay());
            }
            finally
            {
                // Disconnect runs in finally, so a failed assert still leaves the view model
                // disconnected.
                vm.Disconnect();
            }
        }

        [Fact]
        public void The_error_log_lines_keep_their_order_and_the_dll_lines_can_be_left_out()
        {
            // Rows in the LogDate, ProcessInfo, Text shape the builder reads; the third row has no
            // date.
            var rows = new DataTable();
            rows.Columns.Add("LogDate", typeof(DateTime));
            rows.Columns.Add("ProcessInfo", typeof(string));
            rows.Columns.Add("Text", typeof(string));
            rows.Rows.Add(new DateTime(2024, 5, 1, 10, 0, 0), "Server", "Microsoft SQL Server 2019 (RTM-CU25)");
            rows.Rows.Add(new DateTime(2024, 5, 1, 10, 0, 1), "spid9s", "Using 'dbghelp.dll' version '4.0.5'");
            // This text holds the dll phrase inside quotes rather than at its start, and the test
            // expects it to stay when dll lines are left out.
            rows.Rows.Add(DBNull.Value, "spid51", "Login failed for user 'Using 'x.dll' version'.");

            // The second argument chooses whether dll lines are dropped; false keeps all three
            // rows in order, and a DBNull date becomes a null LogDate.
            var all = ErrorLogVM.BuildResponse(rows, false);
            Assert.Equal(3, all.Entries.Count);
            Assert.Null(all.Entries[2].LogDate);

            var withoutDlls = ErrorLogVM.BuildResponse(rows, true);
            Assert.Equal(new[] { "Server", "spid51" }, withoutDlls.Entries.Select(e => e.ProcessInfo));
        }

        [Fact]
        public void A_plan_gives_its_operators_with_their_parents_objects_and_actual_rows_over_all_threads()
        {
            // A Nested Loops root (node 0, with no runtime data and no object) over an Index Seek
            // (node 1) that ran on two threads.
            const string plan = "<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\"><BatchSequence><Batch><Statements><StmtSimple><QueryPlan>"
                + "<RelOp NodeId=\"0\" PhysicalOp=\"Nested Loops\" LogicalOp=\"Inner Join\" EstimateRows=\"1E+06\" EstimateIO=\"0\" EstimateCPU=\"4.18\" EstimatedTotalSubtreeCost=\"12.5\">"
                + "<NestedLoops>"
                + "<RelOp NodeId=\"1\" PhysicalOp=\"Index Seek\" LogicalOp=\"Index Seek\" EstimateRows=\"10\" EstimateIO=\"0.003\" EstimateCPU=\"0.0001\" EstimatedTotalSubtreeCost=\"0.0032\">"
                + "<RunTimeInformation><RunTimeCountersPerThread Thread=\"1\" ActualRows=\"6\" ActualExecutions=\"1\"/><RunTimeCountersPerThread Thread=\"2\" ActualRows=\"5\" ActualExecutions=\"1\"/></RunTimeInformation>"
                + "<IndexScan><Object Database=\"[app]\" Schema=\"[dbo]\" Table=\"[orders]\" Index=\"[ix_date]\"/></IndexScan></RelOp>"
                + "</NestedLoops></RelOp></QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>";

            var ops = SqlQueries.ParsePlanOperations(plan);

            Assert.Equal(2, ops.Count);
            Assert.Null(ops[0].ParentNodeId);
            Assert.Null(ops[0].ObjectName);
            Assert.Null(ops[0].ActualRows);
            // EstimateRows written in exponent form, 1E+06, is read as 1000000.
            Assert.Equal(1000000, ops[0].EstimateRows);
            Assert.Equal(0, ops[1].ParentNodeId);
            // The object name joins Database, Schema, Table and Index with dots, keeping their
            // brackets.
            Assert.Equal("[app].[dbo].[orders].[ix_date]", ops[1].ObjectName);
            // Actual rows and executions are summed over the threads: 6 + 5 = 11 and 1 + 1 = 2.
            Assert.Equal(11, ops[1].ActualRows);
            Assert.Equal(2, ops[1].ActualExecutions);
            // A null plan gives an empty list, not an exception.
            Assert.Empty(SqlQueries.ParsePlanOperations(null));
        }

        [Fact]
        public void A_ring_buffer_gives_its_events_oldest_first_with_their_text_duration_and_database()
        {
            // Three events out of timestamp order (10:00:05, 10:00:01, 10:00:09), whose text sits
            // in a statement field, a batch_text field and an sql_text action respectively.
            const string data = "<RingBufferTarget eventsPerSec=\"0\" eventCount=\"2\">"
                + "<event name=\"rpc_completed\" package=\"sqlserver\" timestamp=\"2024-05-01T10:00:05.000Z\">"
                + "<data name=\"duration\"><value>2500</value></data><data name=\"statement\"><value>exec p_orders</value></data></event>"
                + "<event name=\"sql_batch_completed\" package=\"sqlserver\" timestamp=\"2024-05-01T10:00:01.000Z\">"
                + "<data name=\"duration\"><value>120</value></data><data name=\"batch_text\"><value>select * from orders</value></data>"
                + "<action name=\"database_name\" package=\"sqlserver\"><value>app</value></action>"
                + "<action name=\"username\" package=\"sqlserver\"><value>u1</value></action></event>"
                + "<event name=\"error_reported\" package=\"sqlserver\" timestamp=\"2024-05-01T10:00:09.000Z\">"
                + "<action name=\"sql_text\" package=\"sqlserver\"><value>select 1/0</value></action></event>"
                + "</RingBufferTarget>";

            // The last argument is stamped on every event as its SessionName.
            var events = ExEventManager.ParseEvents(data, "srv", "slow");

            // The events are sorted oldest first by timestamp, not kept in buffer order.
            Assert.Equal(new[] { "sql_batch_completed", "rpc_completed", "error_reported" }, events.Select(e => e.Name));
            // Timestamps are read as UTC and handed out in local time.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 1, DateTimeKind.Utc).ToLocalTime(), events[0].Timestamp);
            Assert.Equal("select * from orders", events[0].BatchText);
            Assert.Equal(120, events[0].Duration);
            Assert.Equal("app", events[0].DatabaseName);
            Assert.Equal("u1", events[0].UserName);
            Assert.Equal("exec p_orders", events[1].BatchText);
            // error_reported has no duration field, so Duration is null, and its text comes from
            // the sql_text action.
            Assert.Null(events[2].Duration);
            Assert.Equal("select 1/0", events[2].BatchText);
            Assert.All(events, e => Assert.Equal("slow", e.SessionName));
        }

        [Fact]
        public void The_counter_values_are_rates_from_the_previous_sample_and_ratios_of_their_bases()
        {
            // Raw values are keyed as object|counter|instance, or by a bare name.
            var previous = new Dictionary<string, long>
            {
                { "SQL Statistics|Batch Requests/sec|", 1000 },
                { "Databases|Transactions/sec|_Total", 500 },
                { "PacketsSent", 40 }
            };
            var raw = new Dictionary<string, long>
            {
                { "SQL Statistics|Batch Requests/sec|", 1600 },
                { "Databases|Transactions/sec|_Total", 800 },
                { "Databases|Transactions/sec|app", 700 },
                { "PacketsSent", 100 },
                { "Buffer Manager|Buffer cache hit ratio|", 99 },
                { "Buffer Manager|Buffer cache hit ratio base|", 100 },
                { "Buffer Manager|Database pages|", 1280 },
                { "Databases|Log File(s) Used Size (KB)|tempdb", 2048 }
            };

            // With 20 seconds between samples: BatchRequests (1600 − 1000) / 20 = 30,
            // TransactionsSec from the _Total instance (800 − 500) / 20 = 15, and PacketsSent (100
            // − 40) / 20 = 3; the app instance plays no part in the rate.
            var values = SqlServer.CounterValues(raw, previous, 20);

            Assert.Equal(30, values["BatchRequests"]);
            Assert.Equal(15, values["TransactionsSec"]);
            Assert.Equal(3, values["PacketsSent"]);
            // BufferRatio is 99 over its base of 100, as a percentage = 99; BufferTotalMb is 1280
            // pages of 8 KB = 10 MB; TempDbLogUsed is 2048 KB = 2 MB.
            Assert.Equal(99, values["BufferRatio"]);
            Assert.Equal(10, values["BufferTotalMb"]);
            Assert.Equal(2, values["TempDbLogUsed"]);
            // PlanRatio is left out because neither its counter nor its base is among the raw
            // values.
            Assert.False(values.ContainsKey("PlanRatio"));

            // With no previous sample and a zero interval, no rate is computed, but ratios from
            // the current sample still are.
            var first = SqlServer.CounterValues(raw, new Dictionary<string, long>(), 0);
            Assert.False(first.ContainsKey("BatchRequests"));
            Assert.Equal(99, first["BufferRatio"]);
        }
    }
}
