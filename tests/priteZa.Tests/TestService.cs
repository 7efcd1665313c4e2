using System.Configuration;
using System.IO;
using System.Linq;
using quaviRel;

namespace priteZa.Tests
{
    /// <summary>
    /// Builds the service in-process as Host does once its licence check has given a connection
    /// count: a fresh data folder holding the settings copied from the template, then
    /// new WcfService(connections).
    /// </summary>
    public static class TestService
    {
        static TestService()
        {
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                System.AppDomain.CurrentDomain.ExecuteAssembly(typeof(TestService).Assembly.Location);
        }

        public static string ConfigPath => Path.Combine(TestPaths.DataFolder, "elbeRia.exe.config");

        /// <summary>
        /// Empties the data folder (keeping the links that datafolder.sh made), copies the
        /// settings template and applies the given settings to it. The usage report, which the
        /// service sends when it stops, goes to a closed port of this machine unless a setting
        /// says otherwise.
        /// </summary>
        public static void ResetDataFolder(params string[] keyValues)
        {
            keyValues = new[] { "UsageReportUrl", "http://127.0.0.1:9/" }.Concat(keyValues).ToArray();
            var data = new DirectoryInfo(TestPaths.DataFolder);
            foreach (var file in data.GetFiles())
                if (file.Name != "ElbeRia.exe.config")
                    file.Delete();
            foreach (var dir in data.GetDirectories())
                dir.Delete(true);
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "template", "elbeRia.exe.config"), ConfigPath);
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ConfigPath }, ConfigurationUserLevel.None);
            for (int i = 0; i < keyValues.Length; i += 2)
                config.AppSettings.Settings[keyValues[i]].Value = keyValues[i + 1];
            config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Takes these keys out of the data folder's settings file, as an older file lacks them.
        /// </summary>
        public static void RemoveSettings(params string[] keys)
        {
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ConfigPath }, ConfigurationUserLevel.None);
            foreach (var key in keys)
                config.AppSettings.Settings.Remove(key);
            config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Runs a test's body on a thread of its own. Mono's WCF leaves a completed
        /// TransactionScope on the thread that opens a host or a channel, and the database
        /// connections later opened there fail (SqlClient's OpenAsync, SQLite, Npgsql,
        /// MySqlConnector): the test runner's thread, which runs the next tests, must not keep it.
        /// </summary>
        public static void OnOwnThread(System.Action body)
        {
            System.Exception failure = null;
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    body();
                }
                catch (System.Exception e)
                {
                    failure = e;
                }
            });
            thread.Start();
            thread.Join();
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static WcfService Start(int connections, params string[] keyValues)
        {
            ResetDataFolder(keyValues);
            return new WcfService(connections);
        }
    }
}
