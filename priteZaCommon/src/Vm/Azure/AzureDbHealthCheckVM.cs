/*
 * Runs a fixed list of read-only health queries against one Azure SQL database and keeps the
 * results for display. RefreshHealthChecks runs them in order on one connection and turns each
 * first row into a HealthCheck. It publishes the new list only when every query has finished. Each
 * query must return an integer Findings column first and a text Details column second.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The health checks of one Azure database (child "AzureDbHealthCheckVM" of AzureDbVM).
    /// </summary>
    public class AzureDbHealthCheckVM : TreeViewItemVM
    {
        /// <summary>
        /// Each check, in sort order, is a query returning Findings (0 when all is well) and
        /// Details.
        /// </summary>
        private static readonly string[,] Checks =
        {
            { "Query Store is reading and writing",
                "SELECT CASE WHEN actual_state_desc = 'READ_WRITE' THEN 0 ELSE 1 END AS Findings, 'Query Store is ' + actual_state_desc AS Details FROM sys.database_query_store_options" },
            { "Statistics are created and updated automatically",
                "SELECT CASE WHEN is_auto_create_stats_on = 1 AND is_auto_update_stats_on = 1 THEN 0 ELSE 1 END AS Findings, 'Auto create statistics ' + CASE is_auto_create_stats_on WHEN 1 THEN 'on' ELSE 'off' END + ', auto update statistics ' + CASE is_auto_update_stats_on WHEN 1 THEN 'on' ELSE 'off' END AS Details FROM sys.databases WHERE database_id = DB_ID()" },
            { "Automatic plan correction is on",
                "SELECT CASE WHEN actual_state_desc = 'ON' THEN 0 ELSE 1 END AS Findings, 'FORCE_LAST_GOOD_PLAN is ' + actual_state_desc AS Details FROM sys.database_automatic_tuning_options WHERE name = 'FORCE_LAST_GOOD_PLAN'" },
            { "Storage is below 90% of the maximum size",
                "SELECT CASE WHEN used_mb >= 0.9 * max_mb THEN 1 ELSE 0 END AS Findings, CONVERT(nvarchar(20), CONVERT(decimal(18, 1), used_mb)) + ' MB used of ' + CONVERT(nvarchar(20), CONVERT(decimal(18, 1), max_mb)) + ' MB' AS Details FROM (SELECT SUM(CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint)) * 8 / 1024.0 AS used_mb, NULLIF(CAST(DATABASEPROPERTYEX(DB_NAME(), 'MaxSizeInBytes') AS bigint), -1) / 1048576.0 AS max_mb FROM sys.database_files WHERE type = 0) s" },
            { "Every table has a clustered index",
                "SELECT COUNT(*) AS Findings, CONVERT(nvarchar(11), COUNT(*)) + ' heap tables' AS Details FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id WHERE i.type = 0 AND t.is_ms_shipped = 0" },
            { "No index is disabled",
                "SELECT COUNT(*) AS Findings, CONVERT(nvarchar(11), COUNT(*)) + ' disabled indexes' AS Details FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id WHERE i.is_disabled = 1 AND t.is_ms_shipped = 0" },
            { "Foreign keys and check constraints are trusted",
                "SELECT COUNT(*) AS Findings, CONVERT(nvarchar(11), COUNT(*)) + ' untrusted constraints' AS Details FROM (SELECT object_id FROM sys.foreign_keys WHERE is_not_trusted = 1 AND is_disabled = 0 UNION ALL SELECT object_id FROM sys.check_constraints WHERE is_not_trusted = 1 AND is_disabled = 0) c" }
        };

        /// <summary>
        /// Supplies the connection string and the per-query timeout.
        /// </summary>
        private readonly AzureDb _azureDb;

        public AzureDbHealthCheckVM(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The results of the last RefreshHealthChecks.
        /// </summary>
        public List<HealthCheck> ListDbHealthChecks { get; private set; } = new List<HealthCheck>();

        /// <summary>
        /// Runs every check on the database; a failure throws and keeps the last results.
        /// </summary>
        public async Task RefreshHealthChecks()
        {
            var results = new List<HealthCheck>();
            // The connection is not opened here; Dapper opens a closed connection for each command
            // and closes it again.
            using (var conn = new SqlConnection(_azureDb.ConnectionString))
            {
                // Each row of Checks is a name followed by a query, and the row index plus one
                // becomes SortOrder, so the table's order is the display order.
                for (int i = 0; i < Checks.GetLength(0); i++)
                {
                    // This Details stays when a query returns no row, such as when no
                    // FORCE_LAST_GOOD_PLAN row exists, and Passed is then left unset.
                    var check = new HealthCheck { Name = Checks[i, 0], SortOrder = i + 1, Details = "Not available on this database" };
                    // A failing query, or one past the timeout, throws out of the loop before the
                    // results replace the list.
                    using (var reader = await conn.ExecuteReaderAsync(Checks[i, 1], commandTimeout: _azureDb.QueryTimeoutSeconds))
                    {
                        if (reader.Read())
                        {
                            // Findings is read as an int, which both CASE and COUNT(*) give, and 0
                            // passes, so 3 heap tables fail. When the max-size property is -1,
                            // NULLIF makes max_mb NULL, the comparison is not true, and the check
                            // passes.
                            check.Passed = reader.GetInt32(0) == 0;
                            // NULL Details, as from concatenating a NULL size, becomes an empty
                            // string.
                            check.Details = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        }
                    }
                    results.Add(check);
                }
            }
            ListDbHealthChecks = results;
        }
    }
}
