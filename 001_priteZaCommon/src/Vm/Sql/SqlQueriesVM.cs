using System;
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

        public Task RefreshSlowQueries()
        {
            throw new NotImplementedException();
        }

        public Task RefreshRecentQueries()
        {
            throw new NotImplementedException();
        }

        public Task RefreshExpensiveCpu()
        {
            throw new NotImplementedException();
        }

        public Task RefreshExpensiveReads()
        {
            throw new NotImplementedException();
        }
    }
}
