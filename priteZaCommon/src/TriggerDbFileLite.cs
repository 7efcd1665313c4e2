/*
 * Keeps triggers, custom health checks, recipients and server groups in one SQLite file, creating
 * its tables on open if they are missing. Triggers go through a queue: EnqueueTrigger collects
 * them from any thread, and WriteTriggers later drains the queue into the file in one transaction,
 * so a trigger is not in the file until that call. Triggers and health checks are stored as JSON
 * text keyed by name, and each write replaces the row with the same key. Every method opens and
 * disposes its own connection, and TriggerManager gets connections through Open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Mono.Data.Sqlite;
using Newtonsoft.Json;

namespace priteZaCommon
{
    /// <summary>
    /// The SQLite file trig.db: the triggers of each monitored server, the custom health checks,
    /// and the alert recipients and server groups that TriggerManager keeps.
    /// </summary>
    public class TriggerDbFileLite : SqliteDbFile
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so opening an existing file keeps its data. No
        /// foreign keys are declared, so links must be removed by the caller. Server-group links
        /// use the group name rather than its id.
        /// </summary>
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
            " instancename TEXT NOT NULL UNIQUE);" +
            "CREATE TABLE IF NOT EXISTS server_group_users (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " groupname TEXT NOT NULL," +
            " username TEXT NOT NULL COLLATE NOCASE," +
            " UNIQUE (groupname, username));";

        /// <summary>
        /// A concurrent queue, so enqueueing needs no lock; each entry holds the server name,
        /// instance type and trigger, waiting for WriteTriggers.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<string, InstanceType, Trigger>> _triggersToWrite = new ConcurrentQueue<Tuple<string, InstanceType, Trigger>>();

        /// <summary>
        /// Opens the file, creating it and its tables when absent.
        /// </summary>
        public TriggerDbFileLite(string path) : base(path, SchemaSql)
        {
            logger.Info("Trigger file open: " + FilePath);
        }

        /// <summary>
        /// A connection to the file, for TriggerManager's tables.
        /// </summary>
        internal SqliteConnection Open()
        {
            // The caller disposes the connection, as every method here does with using.
            return OpenConnection();
        }

        /// <summary>
        /// Queues a server's trigger for the next WriteTriggers.
        /// </summary>
        public void EnqueueTrigger(string instanceName, InstanceType instanceType, Trigger trigger)
        {
            _triggersToWrite.Enqueue(Tuple.Create(instanceName, instanceType, trigger));
        }

        /// <summary>
        /// Writes the queued triggers, replacing those of the same server and name.
        /// </summary>
        public void WriteTriggers()
        {
            // One transaction covers the whole batch; if an insert throws, disposal without Commit
            // rolls back this call's rows.
            using (var conn = OpenConnection())
            using (var tran = conn.BeginTransaction())
            {
                Tuple<string, InstanceType, Trigger> queued;
                while (_triggersToWrite.TryDequeue(out queued))
                {
                    // The primary key is server, type and trigger name, so a trigger with the same
                    // name replaces the row. With two queued for one key, the one enqueued later
                    // wins, since the queue is first in, first out. The enum is stored as its
                    // integer.
                    conn.Execute("INSERT OR REPLACE INTO triggers (instance_name, instance_type, name, trigger_json) VALUES (@instanceName, @instanceType, @name, @json)",
                        new { instanceName = queued.Item1, instanceType = (int)queued.Item2, name = queued.Item3.Name, json = JsonConvert.SerializeObject(queued.Item3) }, tran);
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// The triggers of one server.
        /// </summary>
        public async Task<List<Trigger>> GetTriggers(string instanceName, InstanceType instanceType)
        {
            using (var conn = OpenConnection())
            {
                var rows = await conn.QueryAsync<string>("SELECT trigger_json FROM triggers WHERE instance_name = @instanceName AND instance_type = @instanceType ORDER BY name",
                    new { instanceName, instanceType = (int)instanceType });
                // Rows come back ordered by trigger name, and each JSON string becomes a Trigger
                // again; no rows gives an empty list.
                return rows.Select(JsonConvert.DeserializeObject<Trigger>).ToList();
            }
        }

        public void DeleteTrigger(string instanceName, InstanceType instanceType, string name)
        {
            using (var conn = OpenConnection())
            {
                // Deleting a trigger that is not there changes nothing.
                conn.Execute("DELETE FROM triggers WHERE instance_name = @instanceName AND instance_type = @instanceType AND name = @name",
                    new { instanceName, instanceType = (int)instanceType, name });
            }
        }

        /// <summary>
        /// Server-level and database-level custom checks share one table layout and the private
        /// helpers below; only the table name differs.
        /// </summary>
        public Task<List<HealthCheck>> GetCustomHealthChecks()
        {
            return GetHealthChecks("custom_health_checks");
        }

        public void WriteCustomHealthCheck(HealthCheck hc)
        {
            WriteHealthCheck("custom_health_checks", hc);
        }

        public void DeleteCustomHealthCheck(string name)
        {
            DeleteHealthCheck("custom_health_checks", name);
        }

        public Task<List<HealthCheck>> GetCustomDbHealthChecks()
        {
            return GetHealthChecks("custom_db_health_checks");
        }

        public void WriteCustomDbHealthCheck(HealthCheck hc)
        {
            WriteHealthCheck("custom_db_health_checks", hc);
        }

        public void DeleteCustomDbHealthCheck(string name)
        {
            DeleteHealthCheck("custom_db_health_checks", name);
        }

        private async Task<List<HealthCheck>> GetHealthChecks(string table)
        {
            using (var conn = OpenConnection())
            {
                // The table name is concatenated because SQL parameters cannot name a table; it
                // comes only from the constants in the wrappers above.
                var rows = await conn.QueryAsync<string>("SELECT health_check_json FROM " + table + " ORDER BY name");
                // Rows arrive ordered by name and LINQ's OrderBy is stable, so checks with equal
                // SortOrder stay in name order: B and A, both at 1, come out as A, B.
                return rows.Select(JsonConvert.DeserializeObject<HealthCheck>).OrderBy(x => x.SortOrder).ToList();
            }
        }

        private void WriteHealthCheck(string table, HealthCheck hc)
        {
            using (var conn = OpenConnection())
            {
                // The name column is the key, so saving replaces the check with the same Name; a
                // check saved under a new Name becomes a second row.
                conn.Execute("INSERT OR REPLACE INTO " + table + " (name, health_check_json) VALUES (@name, @json)",
                    new { name = hc.Name, json = JsonConvert.SerializeObject(hc) });
            }
        }

        private void DeleteHealthCheck(string table, string name)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("DELETE FROM " + table + " WHERE name = @name", new { name });
            }
        }
    }
}
