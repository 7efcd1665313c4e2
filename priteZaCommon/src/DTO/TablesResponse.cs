using System.Collections.Generic;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The tables of one database (SQL Server or Azure SQL) with their total size, partitions
    /// and schemas.
    /// </summary>
    public class TablesResponse
    {
        public List<DbTable> Tables { get; set; } = new List<DbTable>();

        /// <summary>
        /// In MB.
        /// </summary>
        public decimal TablesTotalSize { get; set; }
        public List<DbTablePartition> Partitions { get; set; } = new List<DbTablePartition>();
        public List<string> TableSchemas { get; set; } = new List<string>();
    }
}
