using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The health checks part of a SQL Server's tree: the built-in and custom checks and their
    /// last results.
    /// </summary>
    public class SqlServerHealthCheckVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public SqlServerHealthCheckVM(SqlServer server)
        {
            _server = server;
            ListServerHealthChecks = new List<HealthCheck>();
        }

        public List<HealthCheck> ListServerHealthChecks { get; private set; }

        /// <summary>
        /// Runs the checks again and returns ListServerHealthChecks.
        /// </summary>
        public Task<List<HealthCheck>> RefreshHealthChecks(bool includeBlitzDbObjects)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs one custom check on this server and writes its result into it.
        /// </summary>
        public Task TestCustomHealthCheckAsync(HealthCheck healthCheck)
        {
            throw new NotImplementedException();
        }
    }
}
