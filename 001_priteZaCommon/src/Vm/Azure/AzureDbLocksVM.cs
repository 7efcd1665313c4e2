using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The locks held and waited for in one Azure database (child "AzureDbLocksVM" of AzureDbVM).
    /// </summary>
    public class AzureDbLocksVM : TreeViewItemVM
    {
        private readonly AzureDb _azureDb;

        public AzureDbLocksVM(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The current locks, from sys.dm_tran_locks.
        /// </summary>
        public Task<List<SqlLock>> GetLocks()
        {
            throw new NotImplementedException();
        }
    }
}
