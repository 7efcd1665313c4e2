using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The indexes of one SQL Server database; the service finds it by the type name "IndexesVM".
    /// </summary>
    public class IndexesVM : TreeViewItemVM, IServerIndexVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public IndexesVM(string connectionString, string dbName)
        {
            Indexes = new Indexes(dbName, connectionString);
        }

        public Indexes Indexes { get; private set; }

        public Task<List<IndexMissing>> RefreshMissing()
        {
            return Indexes.RefreshMissing();
        }

        public Task<List<IndexUnused>> RefreshUnused()
        {
            return Indexes.RefreshUnused();
        }

        /// <summary>
        /// Re-reads Indexes.ListCurrentUsageStats, the index usage since the previous read, which
        /// GetIndexCurrentUsageAsync returns.
        /// </summary>
        public Task<List<IndexUsageStat>> RefreshCurrentUsage()
        {
            return Indexes.RefreshCurrentUsage();
        }
    }
}
