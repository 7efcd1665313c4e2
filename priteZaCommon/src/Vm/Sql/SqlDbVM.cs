using System;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// One database of a SQL Server, child of its SqlDbSummaryVM. Its children are the
    /// database's parts: indexes ("IndexesVM"), locks, memory, queries (SqlDbQueriesVM, and the
    /// plan-cache SqlQueriesVM of the database), health checks, tables, transaction log, default
    /// trace and files.
    /// </summary>
    public class SqlDbVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SqlDbVM(SqlServerVM parentSqlServerVM, SqlDb sqlDb)
        {
            ParentSqlServerVM = parentSqlServerVM;
            SqlDb = sqlDb;
            DbName = sqlDb.Name;

            var planCacheQueries = new SqlQueriesVM(parentSqlServerVM.ServerModel, sqlDb.Name);
            AddChild(new IndexesVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new SqlDbLocksVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new SqlDbMemoryVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new SqlDbQueriesVM(planCacheQueries));
            AddChild(new SqlDbHealthCheckVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new TablesVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new TranLogVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new DefaultTraceVM(sqlDb.ConnectionString, sqlDb.Name));
            AddChild(new FilesVM(parentSqlServerVM.ServerModel, sqlDb.Name));
            AddChild(planCacheQueries);
        }

        public SqlServerVM ParentSqlServerVM { get; private set; }
        public SqlDb SqlDb { get; private set; }
        public string DbName { get; private set; }

        /// <summary>
        /// When a client last asked for this database's metrics; the service sends a database's
        /// performance counters only while this is recent.
        /// </summary>
        public DateTime IncludeDatabaseMetricsSetTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// true marks the database's metrics as wanted from now, false as no longer wanted.
        /// </summary>
        public void SetIncludeDatabaseMetrics(bool include)
        {
            IncludeDatabaseMetricsSetTime = include ? DateTime.Now : DateTime.MinValue;
        }
    }
}
