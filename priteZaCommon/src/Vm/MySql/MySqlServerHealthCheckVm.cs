/*
 * Builds the health-check list for a MySQL or MariaDB server in up to four steps: two scalar
 * queries on a fresh connection, then the server's own permission lookup, then the unused-index
 * lookup, which runs only when the earlier steps show the sys schema is readable. Results collect
 * in a local list that replaces HealthChecksList at the very end. A failure part-way therefore
 * leaves the previous results in place, and the exception reaches the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using priteZaCommon.Model.MySql.MySqlServer;

namespace priteZaCommon.Vm.MySql
{
    /// <summary>
    /// Child of MySqlServerVm that runs the health checks of its MySQL or MariaDB server.
    /// </summary>
    public class MySqlServerHealthCheckVm : TreeViewItemVM
    {
        public MySqlServerHealthCheckVm(MySqlServer server)
        {
            Server = server;
        }

        private MySqlServer Server { get; }

        /// <summary>
        /// The results of the last RefreshHealthChecks.
        /// </summary>
        public List<HealthCheck> HealthChecksList { get; set; } = new List<HealthCheck>();

        /// <summary>
        /// Runs the health checks on the server and puts their results in HealthChecksList:
        /// performance_schema on, the sys schema present, the monitoring login's privileges, and
        /// (when the login can read the sys schema and performance_schema) no unused indexes.
        /// </summary>
        public async Task RefreshHealthChecks()
        {
            var checks = new List<HealthCheck>();
            bool performanceSchema;
            bool hasSys;
            // The connection is never opened here; Dapper opens and closes a closed connection
            // around each call.
            using (var connection = new MySqlConnection(Server.ConnectionString))
            {
                // The comparison returns 1 or 0, which Dapper converts to the bool.
                performanceSchema = await connection.ExecuteScalarAsync<bool>("SELECT @@performance_schema = 1");
                hasSys = await connection.ExecuteScalarAsync<bool>(
                    "SELECT COUNT(*) > 0 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = 'sys'");
            }
            checks.Add(new HealthCheck
            {
                Name = "performance_schema enabled",
                SortOrder = 1,
                Passed = performanceSchema,
                Details = performanceSchema ? "performance_schema is ON" : "performance_schema is OFF: the sys views hold no data"
            });
            checks.Add(new HealthCheck
            {
                Name = "sys schema installed",
                SortOrder = 2,
                Passed = hasSys,
                Details = hasSys ? "The sys schema is installed" : "The sys schema is missing, or the login has no privilege on it"
            });

            // Every MySqlPermissionType whose value is false is listed by name in the details, so
            // the check passes only when all of them are true.
            Dictionary<MySqlPermissionType, bool> permissions = await Server.GetPermissions();
            var missing = permissions.Where(p => !p.Value).Select(p => p.Key.ToString()).ToList();
            checks.Add(new HealthCheck
            {
                Name = "Monitoring login privileges",
                SortOrder = 3,
                Passed = missing.Count == 0,
                Details = missing.Count == 0 ? "The login has every privilege the monitoring uses" : "Missing: " + string.Join(", ", missing)
            });

            // Both keys must be in the dictionary, or the indexer throws. The unused-index check
            // is added only when the checks above show the sys schema and both privileges, so
            // HealthChecksList holds three or four entries.
            if (hasSys && permissions[MySqlPermissionType.SelectSys] && permissions[MySqlPermissionType.SelectPerformanceSchema])
            {
                // GetUnusedIndexes fills Server.UnusedIndexList, which the next line reads. The
                // details then join schema.object.index, for example "2 indexes unused since the
                // server started: shop.orders.ix_a, shop.items.ix_b".
                await Server.GetUnusedIndexes();
                var unused = Server.UnusedIndexList;
                checks.Add(new HealthCheck
                {
                    Name = "Unused indexes",
                    SortOrder = 4,
                    Passed = unused.Count == 0,
                    Details = unused.Count == 0
                        ? "Every index has been used since the server started"
                        : unused.Count + " indexes unused since the server started: "
                            + string.Join(", ", unused.Select(i => i.ObjectSchema + "." + i.ObjectName + "." + i.IndexName))
                });
            }
            HealthChecksList = checks;
        }
    }
}
