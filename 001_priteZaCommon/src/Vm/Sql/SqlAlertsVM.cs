using System;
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
        /// Gives this server's triggers the settings of the given triggers of the same names.
        /// </summary>
        public void CopyLocalConfigFromTriggers(List<Trigger> triggers)
        {
            throw new NotImplementedException();
        }
    }
}
