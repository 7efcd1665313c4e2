using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.Model.Pg.PgServer;

namespace priteZaCommon.Vm.Pg
{
    /// <summary>
    /// Child of PgServerVm that runs the health checks of its PostgreSQL server.
    /// </summary>
    public class PgServerHealthCheckVm : TreeViewItemVM
    {
        public PgServerHealthCheckVm(PgServer server)
        {
            Server = server;
        }

        private PgServer Server { get; }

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
