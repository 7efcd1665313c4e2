using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The costly and recent queries of one Azure database and their plans (child
    /// "AzureDbQueriesVM" of AzureDbVM).
    /// </summary>
    public class AzureDbQueriesVM : TreeViewItemVM
    {
        private readonly AzureDb _azureDb;

        public AzureDbQueriesVM(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The XML of the cached plan with this handle.
        /// </summary>
        public Task<string> GetExePlan(string planHandle)
        {
            throw new NotImplementedException();
        }

        public Task<List<SqlExecutionPlanOperation>> GetExePlanOperations(string planHandle)
        {
            throw new NotImplementedException();
        }

        public Task<List<SqlQuery>> GetSlowQueries()
        {
            throw new NotImplementedException();
        }

        public Task<List<SqlQuery>> GetRecentQueries()
        {
            throw new NotImplementedException();
        }

        public Task<List<SqlQuery>> GetExpensiveCpu()
        {
            throw new NotImplementedException();
        }

        public Task<List<SqlQuery>> GetExpensiveReads()
        {
            throw new NotImplementedException();
        }
    }
}
