namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The alerts node of an Azure SQL database in the tree of monitored objects; it shows the
    /// alerts of the database's AlerterVM.
    /// </summary>
    public class AzureDbAlertsVM : TreeViewItemVM
    {
        public AzureDbAlertsVM(AlerterVM alerterVm)
        {
            Alerts = alerterVm.Alerts;
        }

        public Alerts Alerts { get; private set; }
    }
}
