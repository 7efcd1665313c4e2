/*
 * Reads three result sets about a database's user tables in one round trip and stores them in
 * public properties that callers read after RefreshData completes. Dapper maps the first set to
 * DbTable, the second to DbTablePartition and the third to plain schema names, in the order the
 * batch returns them. TablesTotalSize is derived from the table list once it has been read. Errors
 * are logged and returned as text rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Reads the tables of one database with their sizes and partitions, and keeps the last
    /// results.
    /// </summary>
    public class SqlDbTables
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        /// <summary>
        /// The user tables with their rows (heap or clustered index) and their space over every
        /// index and allocation unit (8 KB pages); then each partition of each table and index;
        /// then the schemas that hold tables.
        /// </summary>
        private const string TablesSql = @"
            SELECT s.name AS [Schema], t.name AS Name,
                (SELECT ISNULL(SUM(p2.rows), 0) FROM sys.partitions p2 WHERE p2.object_id = t.object_id AND p2.index_id IN (0, 1)) AS [RowCount],
                CONVERT(decimal(18,2), SUM(a.total_pages) * 8 / 1024.0) AS TotalSpaceMb,
                CONVERT(decimal(18,2), SUM(a.used_pages) * 8 / 1024.0) AS UsedSpaceMb,
                CONVERT(decimal(18,2), SUM(CASE WHEN p.index_id IN (0, 1) THEN a.data_pages ELSE 0 END) * 8 / 1024.0) AS DataSpaceMb,
                CONVERT(decimal(18,2), (SUM(a.used_pages) - SUM(CASE WHEN p.index_id IN (0, 1) THEN a.data_pages ELSE 0 END)) * 8 / 1024.0) AS IndexSpaceMb,
                (SELECT COUNT(*) FROM sys.partitions p3 WHERE p3.object_id = t.object_id AND p3.index_id IN (0, 1)) AS PartitionCount,
                t.create_date AS CreateDate, t.modify_date AS ModifyDate
            FROM sys.tables t
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            INNER JOIN sys.partitions p ON p.object_id = t.object_id
            INNER JOIN sys.allocation_units a ON a.container_id = p.partition_id
            WHERE t.is_ms_shipped = 0
            GROUP BY t.object_id, s.name, t.name, t.create_date, t.modify_date
            ORDER BY s.name, t.name;

            SELECT s.name AS [Schema], t.name AS [Table], i.name AS IndexName, p.partition_number AS PartitionNumber,
                p.rows AS [RowCount], CONVERT(decimal(18,2), SUM(a.total_pages) * 8 / 1024.0) AS SizeMb,
                p.data_compression_desc AS DataCompression, fg.name AS FileGroup,
                ps.name AS PartitionScheme, pf.name AS PartitionFunction,
                CONVERT(nvarchar(100), prv.value) AS BoundaryValue
            FROM sys.partitions p
            INNER JOIN sys.tables t ON t.object_id = p.object_id
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            INNER JOIN sys.allocation_units a ON a.container_id = p.partition_id
            LEFT JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
            LEFT JOIN sys.partition_schemes ps ON ps.data_space_id = i.data_space_id
            LEFT JOIN sys.partition_functions pf ON pf.function_id = ps.function_id
            LEFT JOIN sys.destination_data_spaces dds
                ON dds.partition_scheme_id = ps.data_space_id AND dds.destination_id = p.partition_number
            LEFT JOIN sys.filegroups fg ON fg.data_space_id = ISNULL(dds.data_space_id, i.data_space_id)
            LEFT JOIN sys.partition_range_values prv ON prv.function_id = pf.function_id AND prv.boundary_id = p.partition_number
            WHERE t.is_ms_shipped = 0
            GROUP BY s.name, t.name, i.name, p.partition_number, p.rows, p.data_compression_desc, fg.name, ps.name, pf.name, prv.value
            ORDER BY s.name, t.name, i.name, p.partition_number;

            SELECT DISTINCT s.name FROM sys.tables t INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            WHERE t.is_ms_shipped = 0 ORDER BY s.name;";

        public SqlDbTables(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        /// <summary>
        /// RefreshData assigns a new list to each property rather than refilling it. A reader still
        /// holding the old reference therefore keeps the earlier result intact.
        /// </summary>
        public List<DbTable> TableList { get; set; } = new List<DbTable>();

        /// <summary>
        /// The reserved size of all the tables, in MB.
        /// </summary>
        public decimal TablesTotalSize { get; set; }
        public List<DbTablePartition> TablesPartitionList { get; set; } = new List<DbTablePartition>();

        /// <summary>
        /// The names of the schemas that hold tables.
        /// </summary>
        public List<string> TableSchemas { get; set; } = new List<string>();

        /// <summary>
        /// Re-reads every list. Returns null on success, else the error message.
        /// </summary>
        public async Task<string> RefreshData()
        {
            try
            {
                // QueryMultipleAsync opens the connection itself. The grid reader must be read in
                // the batch's order and disposed before the connection, and the nested usings do
                // both.
                using (var conn = new SqlConnection(_connectionString))
                using (var results = await conn.QueryMultipleAsync(TablesSql))
                {
                    // The first query joins each table to every partition and allocation unit, so
                    // a table appears once per allocation unit. Row and partition counts therefore
                    // come from subqueries on the heap or clustered index (index_id 0 or 1)
                    // instead of the grouped rows. Pages are 8 KB, so 1280 total pages give 1280 *
                    // 8 / 1024 = 10.00 MB. IndexSpaceMb is what remains of the used pages after
                    // the heap or clustered data pages. Columns bind to DbTable by their aliases.
                    TableList = (await results.ReadAsync<DbTable>()).ToList();
                    // One row per partition of every index and heap; IndexName is null for a heap.
                    // The filegroup is the partition scheme's destination for that partition
                    // number, or else the index's own data space. BoundaryValue is the range value
                    // whose boundary_id equals the partition number, so the last partition of a
                    // partitioned index has none.
                    TablesPartitionList = (await results.ReadAsync<DbTablePartition>()).ToList();
                    // The third set has a single column, so Dapper maps each row straight to its
                    // string value.
                    TableSchemas = (await results.ReadAsync<string>()).ToList();
                    // Summed after TableList is replaced, so it always matches the current list.
                    // Tables of 10.00 and 2.50 MB give 12.50.
                    TablesTotalSize = TableList.Sum(t => t.TotalSpaceMb);
                }
            }
            catch (Exception ex)
            {
                // The lists are assigned one at a time. A failure part-way leaves the lists read
                // before it new and the rest as they were.
                logger.Error(ex, "Tables of " + _dbName);
                return ex.Message;
            }

            return null;
        }
    }
}
