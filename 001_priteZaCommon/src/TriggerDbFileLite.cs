using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon
{
    /// <summary>
    /// The SQLite file trig.db: the triggers of each monitored server, the custom health checks,
    /// and the alert recipients and server groups that TriggerManager keeps.
    /// </summary>
    public class TriggerDbFileLite : SqliteDbFile
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string SchemaSql =
            "CREATE TABLE IF NOT EXISTS triggers (" +
            " instance_name TEXT NOT NULL," +
            " instance_type INTEGER NOT NULL," +
            " name TEXT NOT NULL," +
            " trigger_json TEXT NOT NULL," +
            " PRIMARY KEY (instance_name, instance_type, name));" +
            "CREATE TABLE IF NOT EXISTS custom_health_checks (" +
            " name TEXT PRIMARY KEY," +
            " health_check_json TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS custom_db_health_checks (" +
            " name TEXT PRIMARY KEY," +
            " health_check_json TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS recipients (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " email TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS recipient_groups (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " name TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS recipient_group_members (" +
            " group_id INTEGER NOT NULL," +
            " recipient_id INTEGER NOT NULL," +
            " PRIMARY KEY (group_id, recipient_id));" +
            "CREATE TABLE IF NOT EXISTS server_groups (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " name TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS server_group_instances (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " groupname TEXT NOT NULL," +
            " instancename TEXT NOT NULL," +
            " UNIQUE (groupname, instancename));" +
            "CREATE TABLE IF NOT EXISTS server_group_users (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " groupname TEXT NOT NULL," +
            " username TEXT NOT NULL," +
            " UNIQUE (groupname, username));";

        /// <summary>
        /// Opens the file, creating it and its tables when absent.
        /// </summary>
        public TriggerDbFileLite(string path) : base(path, SchemaSql)
        {
            logger.Info("Trigger file open: " + FilePath);
        }

        /// <summary>
        /// Queues a server's trigger for the next WriteTriggers.
        /// </summary>
        public void EnqueueTrigger(string instanceName, InstanceType instanceType, Trigger trigger)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the queued triggers, replacing those of the same server and name.
        /// </summary>
        public void WriteTriggers()
        {
            throw new NotImplementedException();
        }

        public void DeleteTrigger(string instanceName, InstanceType instanceType, string name)
        {
            throw new NotImplementedException();
        }

        public Task<List<HealthCheck>> GetCustomHealthChecks()
        {
            throw new NotImplementedException();
        }

        public void WriteCustomHealthCheck(HealthCheck hc)
        {
            throw new NotImplementedException();
        }

        public void DeleteCustomHealthCheck(string name)
        {
            throw new NotImplementedException();
        }

        public Task<List<HealthCheck>> GetCustomDbHealthChecks()
        {
            throw new NotImplementedException();
        }

        public void WriteCustomDbHealthCheck(HealthCheck hc)
        {
            throw new NotImplementedException();
        }

        public void DeleteCustomDbHealthCheck(string name)
        {
            throw new NotImplementedException();
        }
    }
}
