/*
 * Checks that a service built after the licence check creates conf.xml and trig.db and fills in
 * InstallationId. A second run after the data folder is reset and LogFolder is removed checks that
 * the service writes LogFolder back with a path ending in "logs".
 */
using System.IO;
using System.Threading;
using Xunit;

namespace priteZa.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void A_service_built_after_the_licence_check_fills_its_settings_and_data_folder()
        {
            var service = TestService.Start(0);
            try
            {
                Assert.True(File.Exists(Path.Combine(TestPaths.DataFolder, "conf.xml")));
                Assert.True(File.Exists(Path.Combine(TestPaths.DataFolder, "trig.db")));
                var settings = File.ReadAllText(TestService.ConfigPath);
                Assert.Contains("InstallationId", settings);
                // The InstallationId key must hold a value, not an empty string.
                Assert.DoesNotContain("key=\"InstallationId\" value=\"\"", settings);
            }
            finally
            {
                service.Dispose();
            }

            TestService.ResetDataFolder();
            TestService.RemoveSettings("LogFolder");
            service = new quaviRel.WcfService(0);
            try
            {
                var settings = File.ReadAllText(TestService.ConfigPath);
                Assert.Matches("key=\"LogFolder\" value=\"[^\"]+logs\"", settings);
                Assert.DoesNotContain("key=\"InstallationId\" value=\"\"", settings);
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
