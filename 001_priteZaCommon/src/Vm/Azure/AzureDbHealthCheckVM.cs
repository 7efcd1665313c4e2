using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The health checks of one Azure database (child "AzureDbHealthCheckVM" of AzureDbVM).
    /// </summary>
    public class AzureDbHealthCheckVM : TreeViewItemVM
    {
        private readonly AzureDb _azureDb;

        public AzureDbHealthCheckVM(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The results of the last RefreshHealthChecks.
        /// </summary>
        public List<HealthCheck> ListDbHealthChecks { get; private set; } = new List<HealthCheck>();

        public Task RefreshHealthChecks()
        {
            throw new NotImplementedException();
        }
    }
}
