/*
 * Tests the Subscribe login rules, and, over a real net.tcp connection, the pushes a subscribed
 * client receives. The first test calls the service directly with swapped passwords, an unknown
 * user and a newer major version. The second hosts the service instance in a ServiceHost and
 * subscribes through a duplex channel whose callback is a Recorder. It then connects a PostgreSQL
 * test server and waits for its refreshed, stopped and started pushes. Before that it plants SQL
 * Server and Azure statuses that cannot be serialized in the service's private caches by
 * reflection, so the push must get past them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using Xunit;

namespace priteZa.Tests
{
    public class SubscribeTests
    {
        /// <summary>
        /// Subscribe as a client calls it over net.tcp. Mono's WCF runs the service's Task-returning
        /// Subscribe but cannot carry its reply, so this synchronous twin of the operation (same
        /// contract name and action) gets an empty reply.
        /// </summary>
        [ServiceContract(Name = "IWcfService", CallbackContract = typeof(IServerRefreshCallBack))]
        public interface ISubscribeClient
        {
            [OperationContract]
            string Subscribe(string username, string pw, bool pwIsPlain, string assemblyVersion, List<string> WinPrincipals);
        }

        [Fact]
        public void Subscribe_refuses_a_wrong_Administrator_or_Reader_password_and_a_newer_client()
        {
            // The test treats i4admin as the Administrator's password and i4reader as the
            // Reader's.
            var service = TestService.Start(0, "AdminPw", "i4admin", "ReaderPw", "i4reader");
            try
            {
                // Each account given the other's password is refused with the same message, as is
                // a user name neither account has.
                Assert.Equal("Login/Password Error", service.Subscribe("Administrator", "i4reader", true, "4.0.0").Result);
                Assert.Equal("Login/Password Error", service.Subscribe("Reader", "i4admin", true, "4.0.0").Result);
                string encodedWrong = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("wrong"));
                // With pwIsPlain false the password travels Base64-encoded; a correctly encoded
                // wrong password is still refused.
                Assert.Equal("Login/Password Error", service.Subscribe("Reader", encodedWrong, false, "4.0.0").Result);
                Assert.Equal("Login/Password Error", service.Subscribe("Guest", "i4admin", true, "4.0.0").Result);
                // Client version 5.0.0 against a server at 4 is refused by its major number even
                // with the right password, and the message names both numbers.
                Assert.Equal("Client version (5) does not match server version (4)", service.Subscribe("Administrator", "i4admin", true, "5.0.0").Result);
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// The service is served as Host serves it (a ServiceHost on the instance, net.tcp); the
        /// client subscribes over the wire and receives the pushes on its callback. The port is not
        /// the service's 8733, which a service process started elsewhere on this machine may hold.
        /// </summary>
        [Fact]
        public void A_subscribed_client_receives_the_statuses_stop_and_start_of_a_PostgreSQL_server()
        {
            TestService.OnOwnThread(SubscribeAndReceive);
        }

        private static void SubscribeAndReceive()
        {
            const string address = "net.tcp://localhost:18735/priteZa/ElbeRiaService";
            var service = TestService.Start(2, "AdminPw", "i4admin");
            // Host and client share this one binding object, so both ends agree on net.tcp with no
            // security.
            var binding = new NetTcpBinding(SecurityMode.None);
            // The host is given the existing instance, so the pushes come from the same service
            // object the test also drives directly below.
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IWcfService), binding, address);
            host.Open();
            var callback = new Recorder();
            // Callbacks from the service land on the Recorder through this instance context.
            var factory = new DuplexChannelFactory<ISubscribeClient>(new InstanceContext(callback), binding, address);
            var client = factory.CreateChannel();
            // The PostgreSQL server is named by the loopback address plus the test server's port.
            string name = "127.0.0.1," + PgTestServer.Port;
            try
            {
                // The reply is not checked; the test relies on the subscription itself, and passes
                // no Windows principals.
                client.Subscribe("Administrator", "i4admin", true, "4.0.0", null);
                // A SQL Server and an Azure database status that fail serialization even with their
                // lists cleared, sent before the PostgreSQL status: they are skipped.
                Cache(service, "_currentSqlStatusResponses", new SqlServerStatusResponse { Name = "sql\u0001", IsUserInterestedInServer = true });
                Cache(service, "_currentAzureDbStatusResponses", new AzureDbStatusResponse
                {
                    Name = "db\u0001", BasicRequests = new List<BasicRequest>(), CurrentAlerts = new List<Alert>(), NewDeadlocks = new List<Deadlock>(),
                    Processes = new List<ServerProcess>(), Requests = new List<Request>(), SessionRequests = new List<SessionRequest>()
                });
                // An empty reply is what the test expects from a connect request that succeeds.
                Assert.Equal("", service.RequestConnectPgServer(name, "priteza", "priteza").Result);

                // On failure the message shows HasClients and every push received, which tells an
                // unsubscribed client apart from a missing push.
                Assert.True(PgTestServer.WaitFor(() => System.Linq.Enumerable.Contains(callback.Events, "refreshed " + name)),
                    "HasClients: " + service.HasClients + ", pushes: " + string.Join("; ", callback.Events));
                var pushed = System.Linq.Enumerable.First(callback.PgResponses, r => r.Name == name);
                Assert.True(pushed.IsConnected);
                using (var conn = PgTestServer.Open())
                    Assert.Equal(PgTestServer.Scalar(conn, "SHOW server_version"), pushed.Properties.ServerVersion);

                // Stop and start are requested directly on the service, and each must reach the
                // client as its own push.
                service.RequestStopServer(name, InstanceType.PostgreSql);
                Assert.True(PgTestServer.WaitFor(() => System.Linq.Enumerable.Contains(callback.Events, "stopped " + name)));
                service.RequestStartServer(name, InstanceType.PostgreSql);
                Assert.True(PgTestServer.WaitFor(() => System.Linq.Enumerable.Contains(callback.Events, "started " + name)));
            }
            finally
            {
                ((ICommunicationObject)client).Abort();
                PgTestServer.Stop(service, name);
                host.Abort();
            }
        }

        /// <summary>
        /// Reads a private dictionary field of WcfService by name and sets the response under its
        /// Name, replacing any response already cached under that name.
        /// </summary>
        private static void Cache(quaviRel.WcfService service, string field, ServerResponse response)
        {
            var responses = (System.Collections.IDictionary)typeof(quaviRel.WcfService).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(service);
            responses[response.Name] = response;
        }

        /// <summary>
        /// Keeps the PostgreSQL pushes it receives.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        public class Recorder : IServerRefreshCallBack
        {
            /// <summary>
            /// Concurrent queues, because the callback behavior lets several pushes arrive at once
            /// on service threads while the test thread reads them.
            /// </summary>
            public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<PgServerStatusResponse> PgResponses = new ConcurrentQueue<PgServerStatusResponse>();

            /// <summary>
            /// Each push is recorded as its kind followed by the server name, the exact strings the
            /// test waits for.
            /// </summary>
            public void OnPgServerRefreshed(PgServerStatusResponse response, DateTime sentAt) { PgResponses.Enqueue(response); Events.Enqueue("refreshed " + response.Name); }
            public void OnPgServerStopped(string instanceName, DateTime sentAt) { Events.Enqueue("stopped " + instanceName); }
            public void OnPgServerStarted(string instanceName, DateTime sentAt) { Events.Enqueue("started " + instanceName); }
            /// <summary>
            /// The remaining callbacks do nothing, since this test only watches PostgreSQL pushes.
            /// </summary>
            public void OnSqlServerRefreshed(SqlServerStatusResponse response, DateTime sentAt) { }
            public void OnSqlServerStopped(string serverName, DateTime sentAt) { }
            public void OnSqlServerStarted(string serverName, DateTime sentAt) { }
            public void OnSqlServerSettingsUpdate(SqlServerOptions options, DateTime sentAt) { }
            public void OnAzureServerRefreshed(AzureServerStatusResponse response, DateTime sentAt) { }
            public void OnAzureServerStopped(string serverName, DateTime sentAt) { }
            public void OnAzureServerStarted(string serverName, DateTime sentAt) { }
            public void OnAzureDbRefreshed(AzureDbStatusResponse response, DateTime sentAt) { }
            public void OnAzureDbStopped(string instanceName, DateTime sentAt) { }
            public void OnAzureDbStarted(string instanceName, DateTime sentAt) { }
            public void OnPgServerSettingsUpdate(SqlServerOptions options, DateTime sentAt) { }
            public void OnMySqlServerRefreshed(MySqlServerStatusResponse response, DateTime sentAt) { }
            public void OnMySqlServerStopped(string instanceName, DateTime sentAt) { }
            public void OnMySqlServerStarted(string instanceName, DateTime sentAt) { }
            public void OnMySqlServerSettingsUpdate(SqlServerOptions options, DateTime sentAt) { }
            public void OnIndexJobStatusChange(IndexJob job) { }
            public void OnGotDbSchema(List<FragmentIndex> indexes) { }
            public void OnExEventRaised(List<ExEvent> exEvents) { }
        }
    }
}
