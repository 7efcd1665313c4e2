using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Runs the health checks of one database.
    /// </summary>
    public class SqlDbHealthChecks
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbHealthChecks(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        /// <summary>
        /// Runs the checks that mode selects and returns their results.
        /// </summary>
        public Task<List<HealthCheck>> RefreshHealthChecks(Helper.DbHealthcheckMode mode)
        {
            throw new NotImplementedException();
        }
    }
}
