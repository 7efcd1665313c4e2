/*
 * These tests check that service options and per-server SQL settings round-trip. Values are saved
 * through the service, then read back through the service, from conf.xml or the settings file, and
 * again after a restart. ChangedOptions and AssertSameOptions walk every public ServiceOptions
 * property by reflection, so a new property is covered without changing the tests.
 * StartWithSqlServer writes a SQL Server entry, restarts the service, and waits through WaitFor
 * until the server is loaded.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.Vm.Sql;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    public class ServiceOptionsTests
    {
        /// <summary>
        /// Every option changed from what the service gave: text options get new text, numbers
        /// grow and switches flip.
        /// </summary>
        private static ServiceOptions ChangedOptions(ServiceOptions current)
        {
            var changed = new ServiceOptions();
            // Every property must be an int, a bool or accept a string. For example, 10 becomes
            // 13, true becomes false, and a text option becomes "i12 " followed by its name.
            foreach (var p in typeof(ServiceOptions).GetProperties())
            {
                object value = p.GetValue(current);
                if (p.PropertyType == typeof(int))
                    p.SetValue(changed, (int)value + 3);
                else if (p.PropertyType == typeof(bool))
                    p.SetValue(changed, !(bool)value);
                else
                    p.SetValue(changed, "i12 " + p.Name);
            }
            // LogFolder gets a real folder under the data folder in place of the "i12 LogFolder"
            // text.
            changed.LogFolder = Path.Combine(TestPaths.DataFolder, "i12logs");
            return changed;
        }

        private static void AssertSameOptions(ServiceOptions expected, ServiceOptions actual)
        {
            // Equals on the boxed values compares ints and bools by value, and the message names
            // the first property that differs.
            foreach (var p in typeof(ServiceOptions).GetProperties())
                Assert.True(Equals(p.GetValue(expected), p.GetValue(actual)),
                    p.Name + ": expected " + p.GetValue(expected) + ", got " + p.GetValue(actual));
        }

        [Fact]
        public void Saved_service_options_are_read_back_and_survive_a_restart()
        {
            var service = TestService.Start(0);
            ServiceOptions saved;
            try
            {
                saved = ChangedOptions(service.RequestServiceOptions().Result);
                service.SaveServiceOptions(saved);
                AssertSameOptions(saved, service.RequestServiceOptions().Result);
            }
            finally
            {
                service.Dispose();
            }

            // The second service reads the options only from what the first one saved.
            service = new WcfService(0);
            try
            {
                AssertSameOptions(saved, service.RequestServiceOptions().Result);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void Service_options_are_saved_when_the_settings_file_lacks_the_optional_cloud_keys()
        {
            TestService.ResetDataFolder();
            // The data folder is reset and the cloud keys are dropped before any service starts,
            // so the service is built directly on the reduced settings file.
            TestService.RemoveSettings("AWSKey", "AWSSecretHash", "AWSRegion", "AzureTenantId", "AzureClientId", "AzureClientSecretHash", "AzureRegion");
            var service = new WcfService(0);
            try
            {
                var saved = ChangedOptions(service.RequestServiceOptions().Result);
                service.SaveServiceOptions(saved);
                AssertSameOptions(saved, service.RequestServiceOptions().Result);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void Saving_unchanged_service_options_keeps_the_settings_file()
        {
            var service = TestService.Start(0);
            try
            {
                var options = service.RequestServiceOptions().Result;
                service.SaveServiceOptions(options);
                AssertSameOptions(options, service.RequestServiceOptions().Result);
                // After saving unchanged options, the settings file must still hold its
                // DefaultQueryTimeout key.
                Assert.Contains("DefaultQueryTimeout", File.ReadAllText(TestService.ConfigPath));
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Starts the service with one SQL Server in conf.xml, added as the service adds servers.
        /// SQL Server cannot run here: the server is loaded and its sampling fails.
        /// </summary>
        private static WcfService StartWithSqlServer(string name)
        {
            var service = TestService.Start(0);
            // The server is written with a refresh interval of 5 and the service is restarted, so
            // the new service loads it from conf.xml.
            service.UseageWcf.Service.AddServerToFile(name, "i12-guid", "sa", "", InstanceType.SqlServer, 5);
            service.Dispose();
            service = new WcfService(1);
            Assert.True(WaitFor(() => SqlServerVmOf(service, name) != null), "the server was not loaded");
            return service;
        }

        private static SqlServerVM SqlServerVmOf(WcfService service, string name)
        {
            // Returns null until the server is loaded, which is what the wait in
            // StartWithSqlServer polls on.
            return service.UseageWcf.Service.ServerVmsList.OfType<SqlServerVM>().FirstOrDefault(vm => vm.Name == name);
        }

        /// <summary>
        /// Polls condition four times a second until it holds or the time is up.
        /// </summary>
        internal static bool WaitFor(System.Func<bool> condition, int seconds = 20)
        {
            return PgTestServer.WaitFor(condition, seconds);
        }

        [Fact]
        public void Saved_sql_settings_change_conf_xml_and_the_server_view_model()
        {
            const string name = "127.0.0.1,1";
            var service = StartWithSqlServer(name);
            try
            {
                var settings = service.RequestSqlSettings(name);
                Assert.Equal(name, settings.Name);
                // "10" is the query timeout the service gives a server added without one.
                Assert.Equal("10", settings.QueryTimeoutSeconds);

                settings.RefreshInterval = "17";
                settings.QueryTimeoutSeconds = "23";
                settings.RetryConnectionMinutes = "4";
                settings.BackgroundSamplingIntervalMinutes = "9";
                settings.WriteToLog = "False";
                settings.DetectDeadlockDetails = "False";
                settings.AllowClientHeavyQueries = "False";
                // All settings travel as strings. Saving them parses them into the view model and
                // writes them to conf.xml.
                service.SaveSqlSettings(settings);

                var vm = SqlServerVmOf(service, name);
                Assert.Equal(17, vm.RefreshIntervalSecs);
                // The refresh interval must reach both the view model and its ServerModel.
                Assert.Equal(17, vm.ServerModel.RefreshIntervalSecs);
                Assert.Equal(23, vm.QueryTimeoutSeconds);
                Assert.Equal(4, vm.RetryConnectionMinutes);
                Assert.Equal(9, vm.BackgroundSamplingIntervalMinutes);
                Assert.False(vm.WriteToLog);
                Assert.False(vm.DetectDeadlockDetails);
                Assert.False(vm.AllowClientHeavyServiceQueries);

                var onDisk = XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server").Single();
                Assert.Equal("17", onDisk.Attribute("RefreshInterval").Value);
                Assert.Equal("23", onDisk.Attribute("QueryTimeoutSeconds").Value);
                Assert.Equal("4", onDisk.Attribute("RetryConnectionMinutes").Value);
                Assert.Equal("9", onDisk.Attribute("BackgroundSamplingIntervalMinutes").Value);
                Assert.Equal("False", onDisk.Attribute("WriteToLog").Value);
                Assert.Equal("23", service.RequestSqlSettings(name).QueryTimeoutSeconds);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void Sql_settings_that_are_not_numbers_or_switches_are_not_saved()
        {
            const string name = "127.0.0.1,2";
            var service = StartWithSqlServer(name);
            try
            {
                var settings = service.RequestSqlSettings(name);
                // Each field is checked on its own. The bad RefreshInterval and WriteToLog are
                // dropped, while the valid QueryTimeoutSeconds of 31 is still saved.
                settings.RefreshInterval = "often";
                settings.WriteToLog = "maybe";
                settings.QueryTimeoutSeconds = "31";
                service.SaveSqlSettings(settings);

                var vm = SqlServerVmOf(service, name);
                Assert.Equal(31, vm.QueryTimeoutSeconds);
                Assert.True(vm.WriteToLog);
                var onDisk = XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server").Single();
                // "5" and "TRUE" are the values the server had before the save, left as they were.
                Assert.Equal("5", onDisk.Attribute("RefreshInterval").Value);
                Assert.Equal("TRUE", onDisk.Attribute("WriteToLog").Value);
                Assert.Equal("31", onDisk.Attribute("QueryTimeoutSeconds").Value);
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
