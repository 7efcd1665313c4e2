/*
 * Runs per-database health checks as one SQL batch through Dapper. Each check is a SELECT that
 * returns SortOrder, Name, Result and IsOk; the checks are joined with UNION ALL and mapped by
 * column name to HealthCheck objects. Checks 1 to 8 cover settings, backups, constraints, indexes
 * and compatibility level. Check 9 counts blocked requests and can also run alone. Every call uses
 * a fresh connection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Runs the health checks of one database.
    /// </summary>
    public class SqlDbHealthChecks
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The database's settings, backups, constraints and indexes, one row per check.
        /// </summary>
        private const string StandardChecksSql = @"
            SELECT 1 AS SortOrder, 'Page verify' AS Name, CONVERT(nvarchar(200), d.page_verify_option_desc) AS Result,
                CONVERT(bit, CASE WHEN d.page_verify_option_desc = 'CHECKSUM' THEN 1 ELSE 0 END) AS IsOk
            FROM sys.databases d WHERE d.database_id = DB_ID()
            UNION ALL
            SELECT 2, 'Auto close', CASE WHEN d.is_auto_close_on = 1 THEN N'ON' ELSE N'OFF' END, CONVERT(bit, 1 - d.is_auto_close_on)
            FROM sys.databases d WHERE d.database_id = DB_ID()
            UNION ALL
            SELECT 3, 'Auto shrink', CASE WHEN d.is_auto_shrink_on = 1 THEN N'ON' ELSE N'OFF' END, CONVERT(bit, 1 - d.is_auto_shrink_on)
            FROM sys.databases d WHERE d.database_id = DB_ID()
            UNION ALL
            SELECT 4, 'Last full backup', ISNULL(CONVERT(nvarchar(200), b.last_full, 120), N'never'),
                CONVERT(bit, CASE WHEN b.last_full IS NULL THEN 0 ELSE 1 END)
            FROM (SELECT MAX(backup_finish_date) AS last_full FROM msdb.dbo.backupset WHERE database_name = DB_NAME() AND type = 'D') b
            UNION ALL
            SELECT 5, 'Last log backup', ISNULL(CONVERT(nvarchar(100), b.last_log, 120), N'never') + N' (' + d.recovery_model_desc + N' recovery)',
                CONVERT(bit, CASE WHEN d.recovery_model_desc = 'SIMPLE' OR b.last_log IS NOT NULL THEN 1 ELSE 0 END)
            FROM sys.databases d
            CROSS JOIN (SELECT MAX(backup_finish_date) AS last_log FROM msdb.dbo.backupset WHERE database_name = DB_NAME() AND type = 'L') b
            WHERE d.database_id = DB_ID()
            UNION ALL
            SELECT 6, 'Untrusted foreign keys and check constraints', CONVERT(nvarchar(200), COUNT(*)), CONVERT(bit, CASE WHEN COUNT(*) = 0 THEN 1 ELSE 0 END)
            FROM (SELECT object_id FROM sys.foreign_keys WHERE is_not_trusted = 1 AND is_disabled = 0
                  UNION ALL
                  SELECT object_id FROM sys.check_constraints WHERE is_not_trusted = 1 AND is_disabled = 0) c
            UNION ALL
            SELECT 7, 'Disabled indexes', CONVERT(nvarchar(200), COUNT(*)), CONVERT(bit, CASE WHEN COUNT(*) = 0 THEN 1 ELSE 0 END)
            FROM sys.indexes WHERE is_disabled = 1
            UNION ALL
            SELECT 8, 'Compatibility level',
                CONVERT(nvarchar(10), d.compatibility_level) + N' (server ' + CONVERT(nvarchar(10), CONVERT(int, SERVERPROPERTY('ProductMajorVersion')) * 10) + N')',
                CONVERT(bit, CASE WHEN d.compatibility_level = CONVERT(int, SERVERPROPERTY('ProductMajorVersion')) * 10 THEN 1 ELSE 0 END)
            FROM sys.databases d WHERE d.database_id = DB_ID()";

        /// <summary>
        /// The requests in the database that another session blocks.
        /// </summary>
        private const string BlockingCheckSql = @"
            SELECT 9 AS SortOrder, 'Blocked sessions' AS Name, CONVERT(nvarchar(200), COUNT(*)) AS Result,
                CONVERT(bit, CASE WHEN COUNT(*) = 0 THEN 1 ELSE 0 END) AS IsOk
            FROM sys.dm_exec_requests WHERE database_id = DB_ID() AND blocking_session_id <> 0";

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbHealthChecks(string connectionString, string dbName)
        {
            // The connection string decides which database is checked, because every check reads
            // its current database through DB_ID() and DB_NAME().
            _connectionString = connectionString;
            _dbName = dbName;
        }

        /// <summary>
        /// Runs the checks that mode selects and returns their results: Standard runs every
        /// check, Blocking only the blocked sessions.
        /// </summary>
        public async Task<List<HealthCheck>> RefreshHealthChecks(Helper.DbHealthcheckMode mode)
        {
            // Blocking sends only check 9; any other mode sends checks 1 to 9 as one union. IsOk
            // is 1 when all of these hold: page verify is CHECKSUM, auto close and auto shrink are
            // off, a full backup is on record, a log backup is on record or recovery is SIMPLE, no
            // enabled constraint is untrusted, no index is disabled, and the compatibility level
            // equals the major version times 10 (major 15 expects 150). The backup rows aggregate
            // msdb by database name, so they appear with "never" even when no backups exist.
            var sql = mode == Helper.DbHealthcheckMode.Blocking ? BlockingCheckSql : StandardChecksSql + "\nUNION ALL" + BlockingCheckSql;
            // Dapper opens the closed connection for the query. The using disposes it however the
            // query ends.
            using (var conn = new SqlConnection(_connectionString))
            {
                // The ORDER BY sorts the whole union, so rows come back by SortOrder from 1 to 9.
                // Column names come from the first branch's aliases. SQL errors are not caught
                // here and reach the caller.
                var checks = await conn.QueryAsync<HealthCheck>(sql + "\nORDER BY SortOrder");
                return checks.ToList();
            }
        }
    }
}
