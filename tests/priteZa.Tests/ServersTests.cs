/*
 * These tests drive a WcfService from TestService.Start against the PostgreSQL test server that
 * PgTestServer names. Each result is checked three ways: through the service's own answers,
 * through conf.xml read fresh from TestPaths.DataFolder, and, in the restart tests, through a
 * second WcfService built after the first is disposed, so that it loads conf.xml again.
 * RequestConnectPgServer answers an empty string when the server was connected and added, and
 * error text otherwise. Every test calls PgTestServer.Stop in a finally block, so a failed assert
 * still releases what it started.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using priteZaCommon;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// The servers list: adding, stopping, starting and removing a monitored PostgreSQL server,
    /// conf.xml, and the licence's connection count.
    /// </summary>
    public class ServersTests
    {
        /// <summary>
        /// Reloads conf.xml on every call, so it sees what the service last wrote and not a cached
        /// copy. It returns null when no Server element has both this name and the PostgreSql type,
        /// so a SQL Server entry with the same name does not match.
        /// </summary>
        private static XElement ConfServer(string name)
        {
            return XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server")
                .FirstOrDefault(s => s.Attribute("Name").Value == name && s.Attribute("Type").Value == InstanceType.PostgreSql.ToString());
        }

        [Fact]
        public void A_connected_PostgreSQL_server_is_kept_with_its_password_protected_sampled_listed_and_removed()
        {
            var service = TestService.Start(1);
            // With the count at 1, the single server fits under it, so both the status and the
            // licence state below must report it as licensed.
            service.UseageWcf.LicenseMaxConnections = 1;
            string name = PgTestServer.Name();
            try
            {
                Assert.Equal("", service.RequestConnectPgServer(name, "priteza", "priteza").Result);

                var element = ConfServer(name);
                // The Hash attribute must not hold the plain password, yet unprotecting it with
                // these arguments must give the password back.
                Assert.NotEqual("priteza", element.Attribute("Hash").Value);
                Assert.Equal("priteza", priteZaCommon.Helper.UnprotectPw(element.Attribute("Hash").Value, "12345678", "12345678"));
                var status = PgTestServer.Status(service, name);
                Assert.True(status.IsConnected, status.ErrorMessage);
                Assert.True(status.IsLicensed);
                Assert.Contains(service.RequestServers().Result.ServersXMLFile.Elements("Server"), s => s.Attribute("Name").Value == name);
                Assert.Contains(service.RequestServerLicenseStates().Result, s => s.ServerName == name && s.IsLicensed && s.InstanceType == InstanceType.PostgreSql);

                // Disconnecting must remove the server everywhere at once: from conf.xml, from the
                // sampled status and from the servers list. The list ends empty because this was
                // the only server.
                service.RequestDisconnectServer(name, InstanceType.PostgreSql);
                Assert.Null(ConfServer(name));
                Assert.Null(PgTestServer.Status(service, name));
                Assert.Empty(service.RequestServers().Result.ServersXMLFile.Elements("Server"));
            }
            finally
            {
                PgTestServer.Stop(service, name);
            }
        }

        [Fact]
        public void A_wrong_password_gives_the_connection_error_back_and_adds_nothing()
        {
            var service = TestService.Start(1);
            string name = PgTestServer.Name();
            try
            {
                string result = service.RequestConnectPgServer(name, "priteza", "wrong").Result;
                // The answer carries the service's prefix followed by PostgreSQL's own reason, and
                // the refused server leaves no trace in conf.xml or in the licence states.
                Assert.StartsWith("*COULD NOT CONNECT* to new pg server", result);
                Assert.Contains("password authentication failed", result);
                Assert.Null(ConfServer(name));
                Assert.Empty(service.RequestServerLicenseStates().Result);
            }
            finally
            {
                PgTestServer.Stop(service);
            }
        }

        [Fact]
        public void Stopping_and_removing_servers_after_SaveServers_keep_what_SaveServers_saved()
        {
            // The two names are built from different host spellings, so the service holds them as
            // two separate servers.
            string first = PgTestServer.Name("127.0.0.1"), second = PgTestServer.Name("localhost");
            var service = TestService.Start(3);
            service.UseageWcf.LicenseMaxConnections = 3;
            try
            {
                Assert.Equal("", service.RequestConnectPgServer(first, "priteza", "priteza").Result);
                Assert.Equal("", service.RequestConnectPgServer(second, "priteza", "priteza").Result);
                var servers = service.RequestServers().Result;
                // The RefreshInterval change is made only in the XML returned by RequestServers,
                // and SaveServers is what writes it to conf.xml.
                servers.ServersXMLFile.Elements("Server").Single(s => s.Attribute("Name").Value == second).SetAttributeValue("RefreshInterval", "17");
                service.SaveServers(servers);

                // Stopping the first server rewrites conf.xml. The second server's 17 must survive
                // that rewrite, which shows the stop builds on what SaveServers saved.
                service.RequestStopServer(first, InstanceType.PostgreSql);
                Assert.Equal("true", ConfServer(first).Attribute("StoppedByUser").Value);
                Assert.Equal("17", ConfServer(second).Attribute("RefreshInterval").Value);

                service.RequestDisconnectServer(second, InstanceType.PostgreSql);
                Assert.Null(ConfServer(second));
                service.RequestDisconnectServer(first, InstanceType.PostgreSql);
                // After both removals, the file holds no Server element at all.
                Assert.Empty(XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server"));
            }
            finally
            {
                PgTestServer.Stop(service, first, second);
            }
        }

        [Fact]
        public void A_PostgreSQL_servers_OS_login_is_kept_and_read_again_on_restart_for_the_hosts_cpu()
        {
            string name = PgTestServer.Name();
            var service = TestService.Start(1);
            Assert.Equal("", service.RequestConnectPgServer(name, "priteza", "priteza").Result);
            // The OS password is sent as Base64 of its UTF-8 bytes, and the answer text must
            // report success.
            Assert.Contains("successful", service.TestPgOSLogin(name, "priteza", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("priteza"))).Result);
            Assert.Equal("priteza", ConfServer(name).Attribute("OSUserName").Value);
            // The server is stopped before the dispose so that it is loaded as stopped on restart
            // and is not sampled before RequestStartServer.
            service.RequestStopServer(name, InstanceType.PostgreSql);
            service.Dispose();
            // conf.xml is edited while no service runs. Reading 7 back afterwards proves that the
            // new service takes its settings from this file.
            var conf = XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml"));
            conf.Descendants("Server").Single().SetAttributeValue("RefreshInterval", "7");
            conf.Save(Path.Combine(TestPaths.DataFolder, "conf.xml"));

            service = new WcfService(1);
            try
            {
                // A licence state appears once the restarted service has loaded the server from
                // conf.xml.
                Assert.True(PgTestServer.WaitFor(() => service.RequestServerLicenseStates().Result.Count == 1));
                Assert.Equal(7, service.UseageWcf.Service.ServerVmsList.OfType<priteZaCommon.Vm.Pg.PgServerVm>().Single().RefreshIntervalSecs);
                service.RequestStartServer(name, InstanceType.PostgreSql);
                // A CPU figure for the host needs the OS login read back from conf.xml. While
                // Status is null, the lifted comparison is false, so polling goes on.
                Assert.True(PgTestServer.WaitFor(() => PgTestServer.Status(service, name)?.HostOsMetrics.CpuPc > 0), "no CPU figure of the host");
            }
            finally
            {
                PgTestServer.Stop(service, name);
            }
        }

        /// <summary>
        /// Adding past the count is refused; on the next start the servers are loaded in name order
        /// and the one past the count is unlicensed: starting it samples nothing. The stopped state
        /// is kept in conf.xml across the restart.
        /// </summary>
        [Fact]
        public void The_connection_count_refuses_a_server_past_it_and_a_server_loaded_past_it_is_never_sampled()
        {
            string first = PgTestServer.Name("127.0.0.1"), second = PgTestServer.Name("localhost");
            var service = TestService.Start(2);
            Assert.Equal("", service.RequestConnectPgServer(first, "priteza", "priteza").Result);
            Assert.Equal("", service.RequestConnectPgServer(second, "priteza", "priteza").Result);
            // A third connection, written in the host-comma-port form, is refused with the limit
            // text, and the text names the count of 2.
            Assert.Equal("Server License Connection Limit Reached (2)", service.RequestConnectPgServer("127.0.0.1," + PgTestServer.Port, "priteza", "priteza").Result);
            service.RequestStopServer(first, InstanceType.PostgreSql);
            service.RequestStopServer(second, InstanceType.PostgreSql);
            Assert.Equal("true", ConfServer(first).Attribute("StoppedByUser").Value);
            service.Dispose();

            service = new WcfService(1);
            try
            {
                // Wait until both servers have been loaded from conf.xml before reading their
                // states.
                Assert.True(PgTestServer.WaitFor(() => service.RequestServerLicenseStates().Result.Count == 2));
                var states = service.RequestServerLicenseStates().Result;
                Assert.True(states.Single(s => s.ServerName == first).IsLicensed);
                Assert.False(states.Single(s => s.ServerName == second).IsLicensed);

                // The unlicensed server is started first. Its StoppedByUser still turns to false
                // in conf.xml, but it must never produce a status.
                service.RequestStartServer(second, InstanceType.PostgreSql);
                service.RequestStartServer(first, InstanceType.PostgreSql);
                Assert.Equal("false", ConfServer(second).Attribute("StoppedByUser").Value);
                Assert.True(PgTestServer.WaitFor(() => PgTestServer.Status(service, first) != null));
                // After the first server shows a status, one more second passes, so that a late
                // sample of the second server would show up.
                System.Threading.Thread.Sleep(1000);
                Assert.Null(PgTestServer.Status(service, second));
            }
            finally
            {
                PgTestServer.Stop(service, first, second);
            }
        }
    }
}
