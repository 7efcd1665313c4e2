using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon.Model.MySql.MySqlServer;

namespace priteZaCommon.Vm.MySql
{
    /// <summary>
    /// View-model of one monitored MySQL or MariaDB server: its model (ServerModel) and its child
    /// view-models, sampled by the refresh loop of AbstractServerVm. The conf.xml settings are
    /// applied after construction by ConfHelper.SetMySqlServerVmFromXElement.
    /// </summary>
    public class MySqlServerVm : AbstractServerVm
    {
        /// <param name="name">"host" or "host:port".</param>
        /// <param name="osUserName">OS login of the server's host, for its OS metrics ("" when none).</param>
        /// <param name="serverElement">This server's element of conf.xml, or null for a server not yet saved.</param>
        /// <param name="isService">True when the view-model runs inside the service; every caller
        /// passes true and nothing depends on it yet.</param>
        /// <param name="isLicensed">False when the server is beyond the licence's connection count.</param>
        public MySqlServerVm(string name, string userName, string password, string osUserName, string osPassword,
            int refreshIntervalSecs, string appDataFolder, LogManager logManager, XElement serverElement,
            bool isService, bool isLicensed)
            : base(name, userName, password, refreshIntervalSecs, appDataFolder, logManager, serverElement, isLicensed)
        {
            ServerModel = new MySqlServer(name, userName, password, osUserName, osPassword, refreshIntervalSecs);
            AddChild(new MySqlServerHealthCheckVm(ServerModel));
        }

        public override InstanceType InstanceType
        {
            get { return InstanceType.MySqlMariaDB; }
        }

        public MySqlServer ServerModel { get; private set; }

        /// <summary>
        /// The rolling average of each sampled counter, by counter name; sent as the status
        /// response's CounterHourlyBaselines.
        /// </summary>
        public Dictionary<string, double> RACountersDic { get; private set; } = new Dictionary<string, double>();

        protected override Task RefreshServerAsync()
        {
            throw new NotImplementedException();
        }
    }
}
