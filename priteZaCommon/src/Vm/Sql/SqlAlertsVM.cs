using System.Collections.Generic;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The alerts node of a SQL Server in the tree of monitored objects, over the server's
    /// AlerterVM.
    /// </summary>
    public class SqlAlertsVM : TreeViewItemVM
    {
        private readonly AlerterVM _alerterVm;

        public SqlAlertsVM(AlerterVM alerterVm)
        {
            _alerterVm = alerterVm;
        }

        /// <summary>
        /// Saves copies of the given triggers as this server's, each replacing the one of the same
        /// name.
        /// </summary>
        public void CopyLocalConfigFromTriggers(List<Trigger> triggers)
        {
            _alerterVm.SaveTriggers(triggers).GetAwaiter().GetResult();
        }
    }
}
