using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The databases node of a SQL Server: one SqlDbVM child per database, and the summary row of
    /// each database in DbMetaDataList.
    /// </summary>
    public class SqlDbSummaryVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// State, settings, data and log sizes (8 KB pages), log use and last backups of the named
        /// databases.
        /// </summary>
        private const string SummarySql = @"
            SELECT d.database_id AS DatabaseId, d.name AS Name, d.state_desc AS State,
                d.recovery_model_desc AS RecoveryModel, CONVERT(int, d.compatibility_level) AS CompatibilityLevel,
                d.collation_name AS Collation, d.create_date AS CreateDate,
                CONVERT(decimal(18,2), ISNULL(f.data_pages, 0) * 8 / 1024.0) AS DataSizeMb,
                CONVERT(decimal(18,2), ISNULL(f.log_pages, 0) * 8 / 1024.0) AS LogSizeMb,
                CONVERT(decimal(18,2), ISNULL(lu.cntr_value, 0)) AS LogUsedPc,
                (SELECT MAX(b.backup_finish_date) FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type = 'D') AS LastFullBackup,
                (SELECT MAX(b.backup_finish_date) FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type = 'L') AS LastLogBackup,
                d.is_query_store_on AS IsQueryStoreOn
            FROM sys.databases d
            LEFT JOIN (SELECT database_id,
                    SUM(CASE WHEN type = 0 THEN CONVERT(bigint, size) END) AS data_pages,
                    SUM(CASE WHEN type = 1 THEN CONVERT(bigint, size) END) AS log_pages
                FROM sys.master_files GROUP BY database_id) f ON f.database_id = d.database_id
            LEFT JOIN sys.dm_os_performance_counters lu
                ON lu.counter_name = 'Percent Log Used' AND lu.instance_name = d.name
            WHERE d.name IN @names
            ORDER BY d.name";

        public SqlDbSummaryVM(SqlServer sqlServer)
        {
            ServerModel = sqlServer;
        }

        public SqlServer ServerModel { get; private set; }

        public ObservableCollection<DbMetaData> DbMetaDataList { get; } = new ObservableCollection<DbMetaData>();

        /// <summary>
        /// Brings the SqlDbVM children and DbMetaDataList in line with the server's current
        /// databases (ServerModel.ChildSqlDbs): adds the new ones, drops the gone ones, and, when
        /// a database requires its summary data, reads the summaries from the server. A failed
        /// read throws.
        /// </summary>
        public void UpdateCollections()
        {
            SqlDb[] dbs;
            lock (ServerModel.ChildSqlDbs)
            {
                dbs = ServerModel.ChildSqlDbs.ToArray();
            }

            foreach (var gone in Children.OfType<SqlDbVM>().Where(c => dbs.All(d => d.Name != c.DbName)).ToList())
                Children.Remove(gone);
            foreach (var db in dbs.Where(d => Children.OfType<SqlDbVM>().All(c => c.DbName != d.Name)))
                AddChild(new SqlDbVM((SqlServerVM)Parent, db));

            if (!dbs.Any(d => d.RequiresSummaryData))
                return;

            using (var conn = new SqlConnection(ServerModel.ConnectionString))
            {
                var summaries = conn.Query<DbMetaData>(SummarySql, new { names = dbs.Select(d => d.Name).ToArray() }).ToList();
                DbMetaDataList.Clear();
                foreach (var summary in summaries)
                    DbMetaDataList.Add(summary);
            }

            foreach (var db in dbs)
                db.RequiresSummaryData = false;
        }

        /// <summary>
        /// Re-reads the current index usage of the databases a client looks at: those whose
        /// metrics were wanted in the last two minutes, as the status response counts them. The
        /// server's sample calls it while a client asks for the current index usage.
        /// </summary>
        public async Task RefreshIndexCurrentUsage()
        {
            foreach (var db in Children.OfType<SqlDbVM>().Where(d => d.IncludeDatabaseMetricsSetTime > DateTime.Now.AddMinutes(-2)).ToList())
                await ((IndexesVM)db.GetTVIChildVm("IndexesVM")).RefreshCurrentUsage();
        }
    }
}
