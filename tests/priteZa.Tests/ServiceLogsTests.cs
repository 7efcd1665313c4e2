/*
 * These tests cover the service's log requests and its usage report. RequestServiceLog and
 * RequestConnectivityLog answer with log text, or with "Log Empty." when there is nothing to give.
 * The report test points the UsageReportUrl setting at an HttpReceiver and reads back the JSON
 * body that the service posts as it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
            // A unique name under /tmp keeps runs from reading each other's files, and the finally
            // block deletes both files.
            string outside = "/tmp/i12-outside-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(outside + "Log.txt", "not a service log");
            File.WriteAllText(outside + ".log", "not a connectivity log");
            var service = TestService.Start(0);
            try
            {
                // Backslash steps climb out of the data folder to /tmp. Both requests must answer
                // "Log Empty." rather than the files' text.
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
            // The host-colon-port name is expected to fail sampling, which writes WARN lines to
            // this server's connectivity log.
            const string name = "127.0.0.1:1";
            var service = TestService.Start(0);
            // The server is written to conf.xml and the service is restarted, so the new service
            // loads it from the file and starts sampling it.
            service.UseageWcf.Service.AddServerToFile(name, "i12-guid", "priteza", "", InstanceType.PostgreSql, 5);
            service.Dispose();
            service = new WcfService(1);
            try
            {
                string log = null;
                // log is assigned inside the condition, so the last text polled is kept for the
                // asserts that follow.
                Assert.True(ServiceOptionsTests.WaitFor(() =>
                    (log = service.RequestConnectivityLog(LogManager.FormattedServerName(name)).Result) != "Log Empty."), "nothing logged");
                Assert.Contains("WARN Sampling " + name + " failed: ", log);
                // A server that was never added has an empty log, which shows the logs are kept
                // per formatted server name.
                Assert.Equal("Log Empty.", service.RequestConnectivityLog(LogManager.FormattedServerName("127.0.0.1:2")).Result);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void The_usage_report_goes_to_its_address_with_the_feature_uses_and_exceptions()
        {
            var server = new HttpReceiver { Status = 200 };
            var service = TestService.Start(0, "UsageReportUrl", server.Url + "meta/SubmitAppStop");
            try
            {
                // Saving settings for a server that is not monitored counts one SaveSqlSettings
                // use and, as the asserts expect, logs a NullReferenceException.
                service.SaveSqlSettings(new priteZaCommon.DTO.Sql.SqlServerOptions { Name = "i12-not-monitored", RefreshInterval = "5" });
            }
            finally
            {
                service.Dispose();
            }

            // The report is expected only after Dispose, and it may take up to 15 seconds to
            // arrive.
            Assert.True(ServiceOptionsTests.WaitFor(() => server.Requests.Count > 0, 15), "no usage report arrived");
            server.Dispose();
            var report = JsonConvert.DeserializeObject<Dictionary<string, string>>(server.Requests[0].Body);
            Assert.Contains("SaveSqlSettings: 1", report["message"]);
            // The exceptions field must equal the static Useage.ExceptionCount when the report is
            // read.
            Assert.Equal(Useage.ExceptionCount.ToString(), report["exceptions"]);
            Assert.Contains("NullReferenceException", report["errorLog"]);
            Assert.Contains("SaveSqlSettings", report["errorLog"]);
        }
    }
}
