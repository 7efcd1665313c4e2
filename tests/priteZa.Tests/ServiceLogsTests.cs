using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using priteZaCommon;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    public class ServiceLogsTests
    {
        [Fact]
        public void The_service_log_returns_what_the_service_logged()
        {
            var service = TestService.Start(0);
            try
            {
                Assert.Contains("WCF service AppTitle: PriteZa", service.RequestServiceLog("Info").Result);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void Logs_outside_the_data_folder_are_refused()
        {
            string outside = "/tmp/i12-outside-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(outside + "Log.txt", "not a service log");
            File.WriteAllText(outside + ".log", "not a connectivity log");
            var service = TestService.Start(0);
            try
            {
                string up = "..\\..\\..\\..\\tmp\\" + Path.GetFileName(outside);
                Assert.Equal("Log Empty.", service.RequestServiceLog("X\\" + up).Result);
                Assert.Equal("Log Empty.", service.RequestConnectivityLog(up).Result);
            }
            finally
            {
                service.Dispose();
                File.Delete(outside + "Log.txt");
                File.Delete(outside + ".log");
            }
        }

        [Fact]
        public void The_connectivity_log_of_a_server_holds_its_failed_samples()
        {
            const string name = "127.0.0.1:1";
            var service = TestService.Start(0);
            service.UseageWcf.Service.AddServerToFile(name, "i12-guid", "priteza", "", InstanceType.PostgreSql, 5);
            service.Dispose();
            service = new WcfService(1);
            try
            {
                string log = null;
                Assert.True(ServiceOptionsTests.WaitFor(() =>
                    (log = service.RequestConnectivityLog(LogManager.FormattedServerName(name)).Result) != "Log Empty."), "nothing logged");
                Assert.Contains("WARN Sampling " + name + " failed: ", log);
                Assert.Equal("Log Empty.", service.RequestConnectivityLog(LogManager.FormattedServerName("127.0.0.1:2")).Result);
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Takes one HTTP POST on a port of this machine and answers 200; gives the body.
        /// </summary>
        private static Task<string> ReceiveOnePost(TcpListener server)
        {
            return Task.Run(() =>
            {
                using (var client = server.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var head = new List<byte>();
                    while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                        head.Add((byte)stream.ReadByte());
                    string headers = Encoding.ASCII.GetString(head.ToArray());
                    if (headers.IndexOf("Expect: 100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                    int length = int.Parse(Regex.Match(headers, @"Content-Length: (\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
                    var body = new byte[length];
                    for (int read = 0; read < length; )
                        read += stream.Read(body, read, length - read);
                    byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(ok, 0, ok.Length);
                    return Encoding.UTF8.GetString(body);
                }
            });
        }

        [Fact]
        public void The_usage_report_goes_to_its_address_with_the_feature_uses_and_exceptions()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var received = ReceiveOnePost(server);
            string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/meta/SubmitAppStop";

            var service = TestService.Start(0, "UsageReportUrl", url);
            try
            {
                service.SaveSqlSettings(new priteZaCommon.DTO.Sql.SqlServerOptions { Name = "i12-not-monitored", RefreshInterval = "5" });
            }
            finally
            {
                service.Dispose();
            }

            Assert.True(received.Wait(15000), "no usage report arrived");
            server.Stop();
            var report = JsonConvert.DeserializeObject<Dictionary<string, string>>(received.Result);
            Assert.Contains("SaveSqlSettings: 1", report["message"]);
            Assert.Equal(Useage.ExceptionCount.ToString(), report["exceptions"]);
            Assert.Contains("NullReferenceException", report["errorLog"]);
            Assert.Contains("SaveSqlSettings", report["errorLog"]);
        }
    }
}
