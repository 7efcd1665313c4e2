using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The indexes of one Azure database (child "AzureDbIndexesVM" of AzureDbVM), read through
    /// the same Indexes model as an on-premises database.
    /// </summary>
    public class AzureDbIndexesVM : TreeViewItemVM, IServerIndexVM
    {
        public AzureDbIndexesVM(AzureDb azureDb)
        {
            Indexes = new Indexes(azureDb.Name, azureDb.ConnectionString);
        }

        public Indexes Indexes { get; set; }

        /// <summary>
        /// Reads the missing indexes into Indexes.ListMissing.
        /// </summary>
        public Task<List<IndexMissing>> RefreshMissing()
        {
            return Indexes.RefreshMissing();
        }

        /// <summary>
        /// Reads the unused indexes into Indexes.ListUnused.
        /// </summary>
        public Task<List<IndexUnused>> RefreshUnused()
        {
            return Indexes.RefreshUnused();
        }
    }
}
