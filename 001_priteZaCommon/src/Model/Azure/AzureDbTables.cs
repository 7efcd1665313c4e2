using System;
using System.Data;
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

        public DataTable TableList { get; set; }
        public double TablesTotalSize { get; set; }
        public DataTable PartitionList { get; set; }
        public DataTable TableSchemas { get; set; }

        /// <summary>
        /// Reads the lists again; returns null on success, otherwise the error text.
        /// </summary>
        public Task<string> RefreshData()
        {
            throw new NotImplementedException();
        }
    }
}
