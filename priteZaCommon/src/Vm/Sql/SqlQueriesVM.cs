using System.Threading.Tasks;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The queries part of a SQL Server's tree, or of one of its databases: slow, recent and
    /// expensive queries from the plan cache.
    /// </summary>
    public class SqlQueriesVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null dbName covers the whole server.
        /// </summary>
        public SqlQueriesVM(SqlServer server, string dbName = null)
        {
            SqlQueries = new SqlQueries(server, dbName);
        }

        public SqlQueries SqlQueries { get; private set; }

        /// <summary>
        /// The longest average elapsed time first.
        /// </summary>
        public async Task RefreshSlowQueries()
        {
            SqlQueries.ListSlowQueries = await SqlQueries.ReadQueries("qs.total_elapsed_time / qs.execution_count");
        }

        public async Task RefreshRecentQueries()
        {
            SqlQueries.ListRecentQueries = await SqlQueries.ReadQueries("qs.last_execution_time");
        }

        public async Task RefreshExpensiveCpu()
        {
            SqlQueries.ListCpuQueries = await SqlQueries.ReadQueries("qs.total_worker_time");
        }

        public async Task RefreshExpensiveReads()
        {
            SqlQueries.ListReadsQueries = await SqlQueries.ReadQueries("qs.total_logical_reads");
        }
    }
}
