using priteZaCommon;
using priteZaCommon.Helpers;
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
            if (instanceType == InstanceType.OnPremSQL)
                return (IServerIndexVM)TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "IndexesVM");

            if (instanceType == InstanceType.AzureDbSQL)
                return (IServerIndexVM)TVIHelper.GetTVIChildVm(GetAzureDbVm(server, db), "AzureDbIndexesVM");

            return null;
        }
    }
}
