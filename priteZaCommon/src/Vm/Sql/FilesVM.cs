using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The files part of a SQL Server's tree, or of one of its databases.
    /// </summary>
    public class FilesVM : TreeViewItemVM
    {
        /// <summary>
        /// A null dbName covers the whole server.
        /// </summary>
        public FilesVM(SqlServer server, string dbName = null)
        {
            Files = new SqlFiles(server, dbName);
        }

        public SqlFiles Files { get; private set; }
    }
}
