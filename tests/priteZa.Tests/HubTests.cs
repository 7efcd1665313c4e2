using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml.Linq;
using elbeRiaWebsite.Hubs;
using Microsoft.AspNet.SignalR;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using Xunit;

namespace priteZa.Tests
{
    public class HubTests
    {
        /// <summary>
        /// The hub against the service served as Host serves it. Mono's WCF runs the service's
        /// Subscribe but cannot carry its reply (a Task), so ConnectToWcf stays in that await and
        /// never reaches its lines that join the proxy's events to the hub's relays: the test joins
        /// the PostgreSQL relay as those lines do.
        /// </summary>
        [Fact]
        public void The_hub_connects_to_the_service_gets_an_answer_and_relays_a_pushed_PostgreSQL_status()
        {
            TestService.OnOwnThread(ConnectGetAnAnswerAndRelayAPush);
        }

        private static void ConnectGetAnAnswerAndRelayAPush()
        {
            // The port in this address has to match the port string later passed to ConnectToWcf.
            const string address = "net.tcp://localhost:18736/priteZa/ElbeRiaService";
            // "i13admin" is the admin password the hub sends below, together with the user name
            // Administrator.
            var service = TestService.Start(2, "AdminPw", "i13admin");
            // The host serves this very service instance, so polling service.HasClients sees the
            // hub's subscription.
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IWcfService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            var clients = new Clients();
            var hub = new SamplingHub { Clients = clients };
            string name = PgTestServer.Name();
            try
            {
                hub.ConnectToWcf("localhost", "Administrator", "i13admin", "18736");
                // HasClients becomes true once the service has run the hub's Subscribe.
                Assert.True(PgTestServer.WaitFor(() => service.HasClients), "the hub did not subscribe");
                hub.RequestTestEmail(new ServiceOptions { SmtpTo = "dba@example.org" });
                // No SMTP server or key is configured, so the test email fails and the caller
                // receives the service's message.
                Assert.Equal(new object[] { "SMTP server or SendGrid Key required to send email" + Environment.NewLine }, clients.Args("Caller.EmailTestResult"));

                // Binds the proxy's event to the hub's private handler by name, which ConnectToWcf
                // would otherwise have done.
                SamplingHub.ElbeRiaProxy.PostgresRefreshed += (Action<PgServerStatusResponse>)Delegate.CreateDelegate(typeof(Action<PgServerStatusResponse>), hub, "HandlePostgresServerRefreshed");
                // An empty string means the service connected to the PostgreSQL server without an
                // error.
                Assert.Equal("", service.RequestConnectPgServer(name, "priteza", "priteza").Result);
                // Picks the first response relayed to all clients for this server; the failure
                // message lists every call seen.
                Func<PgServerStatusResponse> relayed = () => clients.Calls.Where(c => c.Item1 == "All.NewPostgresResponse").Select(c => (PgServerStatusResponse)c.Item2[0]).FirstOrDefault(r => r.Name == name);
                Assert.True(PgTestServer.WaitFor(() => relayed() != null), string.Join("; ", clients.Calls.Select(c => c.Item1)));
                Assert.True(relayed().IsConnected);
            }
            finally
            {
                // ElbeRiaProxy is static: clearing it keeps later tests, which expect null, from
                // seeing this proxy.
                SamplingHub.ElbeRiaProxy?.Dispose();
                SamplingHub.ElbeRiaProxy = null;
                PgTestServer.Stop(service, name);
                // Abort closes the host at once instead of waiting for open sessions.
                host.Abort();
            }
        }

        [Fact]
        public void RemoveUnusedResponseData_keeps_what_browsers_show_without_the_services_own_sessions()
        {
            var hub = new SamplingHub();
            var response = new SqlServerStatusResponse
            {
                Name = "sql1", IsConnected = true, ErrorMessage = "none",
                ServerProperties = new Dictionary<string, string> { { "Edition", "Standard" } },
                Waits = new List<WaitTotal>(), Processes = new List<ServerProcess>(),
                SessionRequests = new List<SessionRequest> { new SessionRequest { SessionId = 51, Program = "priteZa Server" }, new SessionRequest { SessionId = 52, Program = "SSMS" } },
                BasicRequests = new List<BasicRequest> { new BasicRequest { SId = 53, Pr = "PRITEZA" }, new BasicRequest { SId = 54, Pr = "app" } }
            };

            var filtered = hub.RemoveUnusedResponseData(response);

            Assert.Equal("sql1", filtered.Name);
            Assert.True(filtered.IsConnected);
            Assert.Equal("none", filtered.ErrorMessage);
            // The server properties are passed on as the same dictionary, not copied.
            Assert.Same(response.ServerProperties, filtered.ServerProperties);
            Assert.Null(filtered.Waits);
            Assert.Null(filtered.Processes);
            // In each list, only the row whose program is the service itself is removed, so one
            // row stays in each.
            Assert.Equal(52, Assert.Single(filtered.SessionRequests).SessionId);
            Assert.Equal(54, Assert.Single(filtered.BasicRequests).SId);

            // On an empty response, SessionRequests becomes an empty list while BasicRequests
            // stays null.
            var bare = hub.RemoveUnusedResponseData(new SqlServerStatusResponse());
            Assert.Empty(bare.SessionRequests);
            Assert.Null(bare.BasicRequests);

            var azure = new AzureDbStatusResponse { Name = "db1" };
            // An Azure response is returned as the same object, untouched.
            Assert.Same(azure, hub.RemoveUnusedResponseData(azure));
        }

        [Fact]
        public void GetInstanceType_reads_the_browsers_kind_names_in_any_case_and_takes_SQL_Server_otherwise()
        {
            var getInstanceType = typeof(SamplingHub).GetMethod("GetInstanceType", BindingFlags.NonPublic | BindingFlags.Instance);
            var hub = new SamplingHub();
            var names = new[] { "SqlServer", "azuresql", "MYSQL", "Postgres", "Oracle", "Sybase" };
            // Names match in any case, and an unknown name such as "Sybase" falls back to SQL
            // Server.
            Assert.Equal(new[] { InstanceType.SqlServer, InstanceType.AzureSqlDatabase, InstanceType.MySqlMariaDB, InstanceType.PostgreSql, InstanceType.Oracle, InstanceType.SqlServer },
                names.Select(n => (InstanceType)getInstanceType.Invoke(hub, new object[] { n })).ToArray());
        }

        [Fact]
        public void ConnectToWcf_without_a_username_tells_the_caller_and_opens_no_connection()
        {
            var clients = new Clients();
            new SamplingHub { Clients = clients }.ConnectToWcf("localhost", "", "pw", "8733").Wait();

            var call = Assert.Single(clients.Calls);
            Assert.Equal("Caller.wcfConnectionError", call.Item1);
            // The caller receives the message, the address, the port and an empty fourth value.
            Assert.Equal(new object[] { "No username specified\n", "localhost", "8733", "" }, call.Item2);
            // The attempt fails before any proxy is created.
            Assert.Null(SamplingHub.ElbeRiaProxy);
        }

        /// <summary>
        /// Each attempt fails at once (no username), so the caller's errors count the attempts.
        /// </summary>
        [Fact]
        public void TryReconnectWcf_tries_twice_after_a_fault_then_gives_up_and_starts_counting_again()
        {
            var clients = new Clients();
            var hub = new SamplingHub { Clients = clients };
            // This failed connect records the first error.
            hub.ConnectToWcf("localhost", "", "pw", "8733").Wait();

            var errorsAfterEachTry = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                hub.TryReconnectWcf().Wait();
                errorsAfterEachTry.Add(clients.Calls.Count(c => c.Item1 == "Caller.wcfConnectionError"));
            }

            // Starting from one error: the first two tries each add one (2, 3), the third tries
            // nothing (3), and the fourth starts a new round (4).
            Assert.Equal(new[] { 2, 3, 3, 4 }, errorsAfterEachTry);
        }

        [Fact]
        public void SaveConnectionDetails_writes_the_working_address_port_and_password_into_web_config()
        {
            InHostedWebApp(webConfig =>
            {
                SaveConnectionDetails(new SamplingHub(), "monitor.example", "8733", "s3cret");

                // Reads every <add key value> element of the written file into a dictionary by
                // key.
                var settings = XDocument.Load(webConfig).Descendants("add").ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
                Assert.Equal("monitor.example", settings["ServerIp"]);
                Assert.Equal("8733", settings["ServerPort"]);
                Assert.Equal("s3cret", settings["ServerAdminPw"]);
            });
        }

        /// <summary>
        /// A visitor arrives while the service is down: the hub's connect with the stored
        /// credentials fails, and the visitor is told so without the stored password.
        /// </summary>
        [Fact]
        public void A_failed_connect_with_the_stored_credentials_does_not_send_the_stored_password_to_the_visitor()
        {
            InHostedWebApp(webConfig => TestService.OnOwnThread(() =>
            {
                var clients = new Clients();
                var hub = new SamplingHub { Clients = clients };
                // No service is started for these details, so the connect that follows fails.
                SaveConnectionDetails(hub, "localhost", "9", "s3cret");
                try
                {
                    hub.ConnectWcfWithStoredCredentials().Wait();
                }
                finally
                {
                    SamplingHub.ElbeRiaProxy?.Dispose();
                    SamplingHub.ElbeRiaProxy = null;
                }

                var error = Assert.Single(clients.Calls, c => c.Item1 == "Caller.wcfConnectionError");
                // Checks that none of the arguments sent to the caller is the stored password.
                Assert.DoesNotContain("s3cret", error.Item2);
            }));
        }

        private static void SaveConnectionDetails(SamplingHub hub, string url, string port, string adminPw)
        {
            typeof(SamplingHub).GetMethod("SaveConnectionDetails", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(hub, new object[] { url, port, adminPw });
        }

        /// <summary>
        /// Mono resolves "~" only once a host has set the application's virtual and physical paths
        /// (".appVPath", ".appPath"; without them: "The path to the application is not known"). Not
        /// hosted it then means the entry assembly's own .config; hosted (Mono's ApplicationHost
        /// sets ".:!MonoAspNetHostedApp!:."), with no request under way, "~" stays unmapped: the
        /// web.config in the folder "~" of the current directory.
        /// </summary>
        private static void InHostedWebApp(Action<string> body)
        {
            // Works in its own temp folder, which the finally block deletes.
            var root = Path.Combine(Path.GetTempPath(), "priteza-i13-web");
            var webConfig = Path.Combine(root, "~", "web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(webConfig));
            // Copies the test's web.config to the place "~" resolves to, so the hub reads and
            // writes this copy.
            System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config"), webConfig, true);
            // Key/value pairs, set on the domain in turn.
            var hostData = new[] { ".appVPath", "/", ".appPath", root, ".:!MonoAspNetHostedApp!:.", "yes" };
            var workingDirectory = Environment.CurrentDirectory;
            try
            {
                for (int i = 0; i < hostData.Length; i += 2)
                    AppDomain.CurrentDomain.SetData(hostData[i], hostData[i + 1]);
                // With the current directory at root, the unmapped "~" resolves to root/~.
                Environment.CurrentDirectory = root;
                body(webConfig);
            }
            finally
            {
                // Restores the directory and clears the host data, so later tests run as not
                // hosted.
                Environment.CurrentDirectory = workingDirectory;
                for (int i = 0; i < hostData.Length; i += 2)
                    AppDomain.CurrentDomain.SetData(hostData[i], null);
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Stands in for SignalR's client proxies: keeps each call made on All or Caller.
        /// </summary>
        private class Clients : IHubCallerConnectionContext<object>
        {
            /// <summary>
            /// A concurrent queue, because calls can arrive from the service's callback threads
            /// while the test reads them.
            /// </summary>
            public readonly ConcurrentQueue<Tuple<string, object[]>> Calls = new ConcurrentQueue<Tuple<string, object[]>>();

            /// <summary>
            /// Each access makes a new Client, but every Client adds to the same queue.
            /// </summary>
            public object All => new Client(this, "All.");

            public object Caller => new Client(this, "Caller.");

            /// <summary>
            /// Gives the arguments of the first call with this name, or null if there was none.
            /// </summary>
            public object[] Args(string call) => Calls.FirstOrDefault(c => c.Item1 == call)?.Item2;

            private class Client : DynamicObject
            {
                private readonly Clients _clients;
                private readonly string _prefix;

                public Client(Clients clients, string prefix)
                {
                    _clients = clients;
                    _prefix = prefix;
                }

                public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
                {
                    // Records the call as prefix plus member name. Returning true makes any
                    // dynamic call succeed with a null result.
                    _clients.Calls.Enqueue(Tuple.Create(_prefix + binder.Name, args));
                    result = null;
                    return true;
                }
            }
        }
    }
}
