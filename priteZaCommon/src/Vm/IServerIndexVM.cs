using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The indexes view-model of a database, SQL Server ("IndexesVM") or Azure SQL
    /// ("AzureDbIndexesVM").
    /// </summary>
    public interface IServerIndexVM
    {
        Indexes Indexes { get; }

        /// <summary>
        /// Re-reads the missing indexes into Indexes.ListMissing.
        /// </summary>
        Task<List<IndexMissing>> RefreshMissing();

        /// <summary>
        /// Re-reads the unused indexes into Indexes.ListUnused.
        /// </summary>
        Task<List<IndexUnused>> RefreshUnused();
    }
}
