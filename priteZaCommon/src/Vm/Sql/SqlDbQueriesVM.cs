using System.Threading.Tasks;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The slow, recent and most expensive queries of one database; each Refresh fills its list
    /// in SqlQueries from the plan cache of the database, read by its SqlQueriesVM.
    /// </summary>
    public class SqlDbQueriesVM : TreeViewItemVM
    {
        private readonly SqlQueriesVM _planCacheQueries;

        public SqlDbQueriesVM(SqlQueriesVM planCacheQueries)
        {
            _planCacheQueries = planCacheQueries;
        }

        public SqlDbQueries SqlQueries { get; } = new SqlDbQueries();

        public async Task RefreshSlowQueries()
        {
            await _planCacheQueries.RefreshSlowQueries();
            SqlQueries.ListSlowQueries = _planCacheQueries.SqlQueries.ListSlowQueries;
        }

        public async Task RefreshRecentQueries()
        {
            await _planCacheQueries.RefreshRecentQueries();
            SqlQueries.ListRecentQueries = _planCacheQueries.SqlQueries.ListRecentQueries;
        }

        /// <summary>
        /// Fills SqlQueries.ListCpuQueries.
        /// </summary>
        public async Task RefreshExpensiveCpu()
        {
            await _planCacheQueries.RefreshExpensiveCpu();
            SqlQueries.ListCpuQueries = _planCacheQueries.SqlQueries.ListCpuQueries;
        }

        /// <summary>
        /// Fills SqlQueries.ListReadsQueries.
        /// </summary>
        public async Task RefreshExpensiveReads()
        {
            await _planCacheQueries.RefreshExpensiveReads();
            SqlQueries.ListReadsQueries = _planCacheQueries.SqlQueries.ListReadsQueries;
        }
    }
}
