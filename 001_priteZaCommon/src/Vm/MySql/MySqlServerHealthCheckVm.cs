using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.Model.MySql.MySqlServer;

namespace priteZaCommon.Vm.MySql
{
    /// <summary>
    /// Child of MySqlServerVm that runs the health checks of its MySQL or MariaDB server.
    /// </summary>
    public class MySqlServerHealthCheckVm : TreeViewItemVM
    {
        public MySqlServerHealthCheckVm(MySqlServer server)
        {
            Server = server;
        }

        private MySqlServer Server { get; }

        /// <summary>
        /// The results of the last RefreshHealthChecks.
        /// </summary>
        public List<HealthCheck> HealthChecksList { get; set; } = new List<HealthCheck>();

        /// <summary>
        /// Runs the health checks on the server and puts their results in HealthChecksList.
        /// </summary>
        public Task RefreshHealthChecks()
        {
            throw new NotImplementedException();
        }
    }
}
