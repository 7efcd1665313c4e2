using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The CPU part of a SQL Server's tree: the processes and cores of its machine.
    /// </summary>
    public class SqlServerCpuVM : TreeViewItemVM
    {
        public SqlServerCpuVM(SqlServer server)
        {
            Processes = new ServerProcesses(server);
        }

        public ServerProcesses Processes { get; private set; }
    }
}
