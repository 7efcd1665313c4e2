/*
 * Tree node for one database's health checks: it builds a SqlDbHealthChecks over the given
 * connection string and database name and exposes it as Healthchecks.
 */
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The health checks of one database.
    /// </summary>
    public class SqlDbHealthCheckVM : TreeViewItemVM
    {
        public SqlDbHealthCheckVM(string connectionString, string dbName)
        {
            Healthchecks = new SqlDbHealthChecks(connectionString, dbName);
        }

        public SqlDbHealthChecks Healthchecks { get; private set; }
    }
}
