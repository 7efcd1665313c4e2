/*
 * Reads three result sets from one Azure SQL database in a single batch: per-table sizes,
 * per-partition details and the schemas that hold user tables. Dapper reads the sets in the
 * batch's order. RefreshData assigns the public lists only after all three sets are read, so
 * readers never see lists from different refreshes mixed together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// The tables of one Azure database with their sizes, partitions and schemas.
    /// </summary>
    public class AzureDbTables
    {
        /// <summary>
        /// Sizes are 8 KB page counts turned into MB, e.g. 1280 pages * 8 / 1024 = 10.00. Row
        /// counts and data space use only index_id 0 or 1 (the heap or clustered index), index
        /// space uses index_id 2 and above, and the LEFT JOIN gives tables with no stats rows zero
        /// sizes. In the second set, each partition is matched to its boundary value and its
        /// filegroup by partition number, and a table that is not partitioned takes the filegroup
        /// of its index.
        /// </summary>
        private const string QueryTables = @"
SELECT s.name AS [Schema], t.name AS Name,
    ISNULL(SUM(CASE WHEN ps.index_id < 2 THEN ps.row_count END), 0) AS [RowCount],
    CONVERT(decimal(18, 2), ISNULL(SUM(ps.reserved_page_count), 0) * 8 / 1024.0) AS TotalSpaceMb,
    CONVERT(decimal(18, 2), ISNULL(SUM(ps.used_page_count), 0) * 8 / 1024.0) AS UsedSpaceMb,
    CONVERT(decimal(18, 2), ISNULL(SUM(CASE WHEN ps.index_id < 2
        THEN ps.in_row_data_page_count + ps.lob_used_page_count + ps.row_overflow_used_page_count END), 0) * 8 / 1024.0) AS DataSpaceMb,
    CONVERT(decimal(18, 2), ISNULL(SUM(CASE WHEN ps.index_id >= 2 THEN ps.used_page_count END), 0) * 8 / 1024.0) AS IndexSpaceMb,
    COUNT(DISTINCT ps.partition_number) AS PartitionCount, t.create_date AS CreateDate, t.modify_date AS ModifyDate
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
LEFT JOIN sys.dm_db_partition_stats ps ON ps.object_id = t.object_id
WHERE t.is_ms_shipped = 0
GROUP BY s.name, t.name, t.create_date, t.modify_date
ORDER BY TotalSpaceMb DESC;
SELECT s.name AS [Schema], t.name AS [Table], i.name AS IndexName, p.partition_number AS PartitionNumber,
    p.rows AS [RowCount], CONVERT(decimal(18, 2), ps.reserved_page_count * 8 / 1024.0) AS SizeMb,
    p.data_compression_desc AS DataCompression, fg.name AS FileGroup, psch.name AS PartitionScheme,
    pf.name AS PartitionFunction, CONVERT(nvarchar(256), prv.value) AS BoundaryValue
FROM sys.partitions p
JOIN sys.tables t ON t.object_id = p.object_id AND t.is_ms_shipped = 0
JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
JOIN sys.dm_db_partition_stats ps ON ps.partition_id = p.partition_id
LEFT JOIN sys.partition_schemes psch ON psch.data_space_id = i.data_space_id
LEFT JOIN sys.partition_functions pf ON pf.function_id = psch.function_id
LEFT JOIN sys.partition_range_values prv ON prv.function_id = pf.function_id AND prv.boundary_id = p.partition_number
LEFT JOIN sys.destination_data_spaces dds ON dds.partition_scheme_id = psch.data_space_id AND dds.destination_id = p.partition_number
LEFT JOIN sys.filegroups fg ON fg.data_space_id = COALESCE(dds.data_space_id, i.data_space_id)
ORDER BY s.name, t.name, p.index_id, p.partition_number;
SELECT DISTINCT s.name
FROM sys.schemas s
JOIN sys.tables t ON t.schema_id = s.schema_id AND t.is_ms_shipped = 0
ORDER BY s.name;";

        private readonly AzureDb _azureDb;

        public AzureDbTables(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// These lists have no initial value and stay null until the first successful RefreshData.
        /// </summary>
        public List<DbTable> TableList { get; set; }
        public decimal TablesTotalSize { get; set; }
        public List<DbTablePartition> PartitionList { get; set; }
        public List<string> TableSchemas { get; set; }

        /// <summary>
        /// Reads the lists again; a failure throws and leaves them as they were.
        /// </summary>
        public async Task RefreshData()
        {
            // The order of the three ReadAsync calls must match the order of the SELECTs in
            // QueryTables.
            using (var conn = new SqlConnection(_azureDb.ConnectionString))
            using (var multi = await conn.QueryMultipleAsync(QueryTables, commandTimeout: _azureDb.QueryTimeoutSeconds))
            {
                var tables = (await multi.ReadAsync<DbTable>()).ToList();
                var partitions = (await multi.ReadAsync<DbTablePartition>()).ToList();
                var schemas = (await multi.ReadAsync<string>()).ToList();
                TableList = tables;
                // The total is the sum of each table's reserved space in MB.
                TablesTotalSize = tables.Sum(t => t.TotalSpaceMb);
                PartitionList = partitions;
                TableSchemas = schemas;
            }
        }
    }
}
