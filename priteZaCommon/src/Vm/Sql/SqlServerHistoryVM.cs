using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// Reads the sampled history of a monitored server back from the log databases.
    /// </summary>
    public class SqlServerHistoryVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SqlServerHistoryVM(LogManager logManager)
        {
            LogManager = logManager;
        }

        public LogManager LogManager { get; private set; }

        /// <summary>
        /// The kind of the result follows instanceType (a PgHistory for PostgreSQL).
        /// </summary>
        public Task<HistoryDataBase> GetHistory(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            return LogManager.GetHistory(instanceName, instanceType, requiredDates, startTime, endTime, alertTime);
        }
    }
}
