using System;
using System.Collections.ObjectModel;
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

        public SqlDbSummaryVM(SqlServer sqlServer)
        {
            ServerModel = sqlServer;
        }

        public SqlServer ServerModel { get; private set; }

        public ObservableCollection<DbMetaData> DbMetaDataList { get; } = new ObservableCollection<DbMetaData>();

        /// <summary>
        /// Brings the SqlDbVM children and DbMetaDataList in line with the server's current
        /// databases: adds the new ones, drops the gone ones, refreshes the summaries.
        /// </summary>
        public void UpdateCollections()
        {
            throw new NotImplementedException();
        }
    }
}
