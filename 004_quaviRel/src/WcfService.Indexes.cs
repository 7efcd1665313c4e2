using System;
using priteZaCommon;
using priteZaCommon.Vm;

namespace quaviRel
{
    public partial class WcfService
    {
        /// <summary>
        /// The indexes view-model of a database: the "IndexesVM" child of the SQL Server
        /// database (instanceType OnPremSQL) or the "AzureDbIndexesVM" child of the Azure
        /// database (AzureDbSQL); null when the database is unknown.
        /// </summary>
        private IServerIndexVM GetIndexVm(string server, string db, InstanceType instanceType)
        {
            throw new NotImplementedException();
        }
    }
}
