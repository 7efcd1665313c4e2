/*
 * Wraps a SqlDbTables that is built once, at construction, from the connection string and database
 * name.
 */
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The tables of one database.
    /// </summary>
    public class TablesVM : TreeViewItemVM
    {
        public TablesVM(string connectionString, string dbName)
        {
            Tables = new SqlDbTables(connectionString, dbName);
        }

        public SqlDbTables Tables { get; private set; }
    }
}
