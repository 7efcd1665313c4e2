/*
 * Loads three memory views of a SQL Server instance into DataTables: cache counters and memory
 * clerks grouped by name with sizes in megabytes, and buffer pool pages per database. The cache
 * and clerk loaders replace their properties with new tables and run under the server's query
 * timeout. LoadBuffersTableFromSql instead returns its table and exposes its running command, so
 * that CancelBuffersQuery, called from another thread, can stop it.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The memory part of a SQL Server's tree: its memory caches, memory clerks and the buffer
    /// pool use per database.
    /// </summary>
    public class SqlServerMemoryVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string CachesSql = @"
SELECT name, CAST(SUM(pages_kb) / 1024.0 AS decimal(18, 2)) AS pages_mb,
       CAST(SUM(pages_in_use_kb) / 1024.0 AS decimal(18, 2)) AS pages_used_mb, SUM(entries_count) AS entries
FROM sys.dm_os_memory_cache_counters GROUP BY name ORDER BY pages_mb DESC";

        private const string ClerksSql = @"
SELECT type, name, CAST(SUM(pages_kb) / 1024.0 AS decimal(18, 2)) AS pages_mb
FROM sys.dm_os_memory_clerks GROUP BY type, name ORDER BY pages_mb DESC";

        private const string BuffersSql = @"
SELECT CASE database_id WHEN 32767 THEN N'ResourceDb' ELSE DB_NAME(database_id) END AS db_name,
       CAST(COUNT(*) * 8 / 1024.0 AS decimal(18, 2)) AS mb, COUNT(*) AS c
FROM sys.dm_os_buffer_descriptors GROUP BY database_id ORDER BY c DESC";

        private readonly SqlServer _server;
        /// <summary>
        /// Set only while LoadBuffersTableFromSql is running and null otherwise. It holds the most
        /// recently started load, so a cancel reaches only that one.
        /// </summary>
        private SqlCommand _buffersCommand;

        public SqlServerMemoryVM(SqlServer server)
        {
            _server = server;
            MemoryCaches = new DataTable("MemoryCaches");
            MemoryClerks = new DataTable("MemoryClerks");
        }

        /// <summary>
        /// Columns: name, pages_mb, pages_used_mb, entries.
        /// </summary>
        public DataTable MemoryCaches { get; private set; }

        /// <summary>
        /// Columns: type, name, pages_mb.
        /// </summary>
        public DataTable MemoryClerks { get; private set; }

        /// <summary>
        /// Falls back to 10 seconds when the server's setting is zero or negative: 0 gives 10, and
        /// 30 gives 30.
        /// </summary>
        private int Timeout
        {
            get { return _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10; }
        }

        public void LoadCachesTableFromSql()
        {
            // The property gets a new table rather than having the old one refilled, so anything
            // holding the old table keeps the old rows.
            MemoryCaches = SqlDataAccess.GetDataTable(_server.ConnectionString, CachesSql, Timeout);
        }

        public void LoadClerksTableFromSql()
        {
            MemoryClerks = SqlDataAccess.GetDataTable(_server.ConnectionString, ClerksSql, Timeout);
        }

        /// <summary>
        /// Columns: db_name, the size in megabytes, and c, the page count. The query can run long
        /// (it has no timeout); CancelBuffersQuery stops it.
        /// </summary>
        public DataTable LoadBuffersTableFromSql()
        {
            using (var connection = new SqlConnection(_server.ConnectionString))
            using (var command = new SqlCommand(BuffersSql, connection) { CommandTimeout = 0 })
            {
                // The command is published only after the connection opens, so a cancel during the
                // open finds nothing to stop.
                connection.Open();
                _buffersCommand = command;
                try
                {
                    var table = new DataTable("Buffers");
                    using (var reader = command.ExecuteReader())
                    {
                        table.Load(reader);
                    }
                    return table;
                }
                finally
                {
                    // Cleared in finally whether the load completed, failed or was cancelled, and
                    // before the using disposes the command, so a later cancel does not reach a
                    // disposed command.
                    _buffersCommand = null;
                }
            }
        }

        public void CancelBuffersQuery()
        {
            // Copied to a local first because the loader's finally can set the field to null
            // between the check and the Cancel call.
            var command = _buffersCommand;
            if (command != null)
            {
                logger.Info("Cancelling the buffers query of " + _server.Name);
                command.Cancel();
            }
        }
    }
}
