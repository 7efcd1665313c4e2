using System;
using System.Collections.Generic;
using priteZaCommon.DTO.Sql;
using System.Threading.Tasks;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// The tables of one Azure database with their sizes, partitions and schemas.
    /// </summary>
    public class AzureDbTables
    {
        private readonly AzureDb _azureDb;

        public AzureDbTables(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        public List<DbTable> TableList { get; set; }
        public decimal TablesTotalSize { get; set; }
        public List<DbTablePartition> PartitionList { get; set; }
        public List<string> TableSchemas { get; set; }

        /// <summary>
        /// Reads the lists again; returns null on success, otherwise the error text.
        /// </summary>
        public Task<string> RefreshData()
        {
            throw new NotImplementedException();
        }
    }
}
