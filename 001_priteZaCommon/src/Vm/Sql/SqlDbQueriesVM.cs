using System;
using System.Threading.Tasks;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The slow, recent and most expensive queries of one database; each Refresh fills its list
    /// in SqlQueries.
    /// </summary>
    public class SqlDbQueriesVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbQueriesVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public SqlDbQueries SqlQueries { get; } = new SqlDbQueries();

        public Task RefreshSlowQueries()
        {
            throw new NotImplementedException();
        }

        public Task RefreshRecentQueries()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fills SqlQueries.ListCpuQueries.
        /// </summary>
        public Task RefreshExpensiveCpu()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fills SqlQueries.ListReadsQueries.
        /// </summary>
        public Task RefreshExpensiveReads()
        {
            throw new NotImplementedException();
        }
    }
}
