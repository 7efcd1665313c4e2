using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Finds nodes in the tree of monitored objects. An Azure database is named by its server and
    /// its database joined with "::".
    /// </summary>
    public static class TVIHelper
    {
        public const string AzInstanceSeparator = "::";

        /// <summary>
        /// The first child of vm whose type is named vmTypeName, or null.
        /// </summary>
        public static TreeViewItemVM GetTVIChildVm(this TreeViewItemVM vm, string vmTypeName)
        {
            return vm?.Children.FirstOrDefault(c => c != null && c.GetType().Name == vmTypeName);
        }

        public static string GetAzServerNameFromInstance(string instance)
        {
            if (instance == null)
                return null;
            int i = instance.IndexOf(AzInstanceSeparator, StringComparison.Ordinal);
            return i < 0 ? instance : instance.Substring(0, i);
        }

        public static string GetAzDbNameFromInstance(string instance)
        {
            if (instance == null)
                return null;
            int i = instance.IndexOf(AzInstanceSeparator, StringComparison.Ordinal);
            return i < 0 ? "" : instance.Substring(i + AzInstanceSeparator.Length);
        }

        public static AzureServerVM GetAzureServerVm(string serverName, List<TreeViewItemVM> serverVms)
        {
            return serverVms.OfType<AzureServerVM>().FirstOrDefault(s => s.Name == serverName);
        }

        public static AzureDbVM GetAzureDbVm(string serverName, string dbName, List<TreeViewItemVM> serverVms)
        {
            return GetAzureServerVm(serverName, serverVms)?.Children.OfType<AzureDbVM>().FirstOrDefault(d => d.DbName == dbName);
        }
    }
}
