/*
 * This test runs the service executable under mono as a child process and checks it from the
 * outside. Standard output is read line by line into a BlockingCollection through
 * OutputDataReceived. WaitForLine takes lines until one starts with a given text and keeps every
 * line it took in output, for later asserts and for timeout messages. Closing standard input is
 * what makes the service stop.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using priteZaCommon;
using Xunit;

namespace priteZa.Tests
{
    public class ServiceProcessTests
    {
        [Fact]
        public void The_service_starts_with_no_licence_answers_over_net_tcp_and_stops_at_the_end_of_its_input()
        {
            // With conf.xml deleted, the service must create it again, and the final loop checks
            // this.
            File.Delete(Path.Combine(TestPaths.DataFolder, "conf.xml"));
            var psi = new ProcessStartInfo("mono", "\"" + TestPaths.ServiceExe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(TestPaths.ServiceExe)
            };
            // MONO_IOMAP set to all lets Mono match paths regardless of separator style and letter
            // case.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var lines = new BlockingCollection<string>();
            var output = new StringBuilder();
            using (var service = Process.Start(psi))
            {
                // A null Data marks the end of the stream and is not queued.
                service.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
                service.BeginOutputReadLine();
                try
                {
                    WaitForLine(lines, output, "Listening on ");
                    // These lines must come before the "Listening on " line, since output holds
                    // only the lines read up to it.
                    Assert.Contains("License contains 0 server connections", output.ToString());
                    Assert.Contains("Started wcf service in service host!", output.ToString());

                    TestService.OnOwnThread(() =>
                    {
                        using (var proxy = new WcfProxy<IWcfService>("localhost:8733"))
                        {
                            proxy.Service.TestWcfConnection();
                        }
                    });

                    service.StandardInput.Close();
                    WaitForLine(lines, output, "Stopped wcf service in service host");
                    Assert.True(service.WaitForExit(30000), "the service did not exit");
                }
                finally
                {
                    // If the service is still running after a failure, it is killed so that it
                    // does not outlive the test.
                    if (!service.HasExited)
                        service.Kill();
                }
            }
            foreach (var file in new[] { "elbeRia.exe.config", "conf.xml", "trig.db", "alerts.db" })
                Assert.True(File.Exists(Path.Combine(TestPaths.DataFolder, file)), file + " is missing");
        }

        private static void WaitForLine(BlockingCollection<string> lines, StringBuilder output, string start)
        {
            // One 60-second deadline covers all the lines taken in this call, not each line on its
            // own.
            var until = DateTime.Now.AddSeconds(60);
            string line;
            // The remaining time is clamped at zero because TryTake throws on negative timeouts
            // other than infinite. Once the deadline has passed, an empty queue ends the loop and
            // the TimeoutException is thrown.
            while (lines.TryTake(out line, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
            {
                output.AppendLine(line);
                if (line.StartsWith(start))
                    return;
            }
            throw new TimeoutException("No line starting '" + start + "' in:\n" + output);
        }
    }
}
