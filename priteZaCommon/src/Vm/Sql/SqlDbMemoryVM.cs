/*
 * Lists what the connection's current database holds in the buffer pool. RefreshData runs one
 * grouped query on a new connection and replaces BuffersList with its rows, each mapped to a
 * Buffer.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Buffer = priteZaCommon.DTO.Sql.Buffer;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// What one database holds in the buffer pool.
    /// </summary>
    public class SqlDbMemoryVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbMemoryVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public List<Buffer> BuffersList { get; set; } = new List<Buffer>();

        /// <summary>
        /// The buffer pool pages (8 KB) of the database by object and index, most pages first.
        /// </summary>
        private const string BuffersSql = @"
            SELECT OBJECT_SCHEMA_NAME(p.object_id) AS [Schema], OBJECT_NAME(p.object_id) AS ObjectName,
                i.name AS IndexName, i.type_desc AS IndexType,
                COUNT(*) AS CachedPages,
                CONVERT(decimal(18,2), COUNT(*) * 8 / 1024.0) AS CachedMb,
                SUM(CASE WHEN bd.is_modified = 1 THEN 1 ELSE 0 END) AS DirtyPages
            FROM sys.dm_os_buffer_descriptors bd
            INNER JOIN sys.allocation_units au ON au.allocation_unit_id = bd.allocation_unit_id
            INNER JOIN sys.partitions p
                ON (au.type IN (1, 3) AND au.container_id = p.hobt_id) OR (au.type = 2 AND au.container_id = p.partition_id)
            LEFT JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
            WHERE bd.database_id = DB_ID()
            GROUP BY p.object_id, i.name, i.type_desc
            ORDER BY CachedPages DESC";

        /// <summary>
        /// Re-reads BuffersList; returns when it is filled.
        /// </summary>
        public void RefreshData()
        {
            // The query filters on DB_ID(), so it reads whichever database the connection string
            // opens. Allocation units of types 1 and 3 join partitions by hobt_id, and type 2
            // joins by partition_id. Pages are counted per object and index; for example, 1280
            // pages give 1280 * 8 / 1024 = 10.00 MB. Modified pages are also counted as dirty.
            using (var conn = new SqlConnection(_connectionString))
            {
                BuffersList = conn.Query<Buffer>(BuffersSql).ToList();
            }
        }
    }
}
