using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The tables of one Azure database (child "AzureTablesVM" of AzureDbVM).
    /// </summary>
    public class AzureTablesVM : TreeViewItemVM
    {
        public AzureTablesVM(AzureDb azureDb)
        {
            Tables = new AzureDbTables(azureDb);
        }

        public AzureDbTables Tables { get; private set; }
    }
}
