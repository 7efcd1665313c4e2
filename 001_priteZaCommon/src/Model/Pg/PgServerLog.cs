using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Pg;

namespace priteZaCommon.Model.Pg
{
    /// <summary>
    /// Reads a PostgreSQL server's log: its logging settings, its entries and the deadlocks it
    /// recorded.
    /// </summary>
    public class PgServerLog
    {
        public PgServerLog(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// The logging settings found by the last TestLogSettings; null before the first.
        /// </summary>
        public PgLogSettings Settings { get; set; }

        /// <summary>
        /// Reads the server's logging settings into Settings.
        /// </summary>
        public Task TestLogSettings()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The log entries of the last previousSeconds seconds; -1 asks for the whole log.
        /// </summary>
        public Task<List<LogEntry>> ReadLog(int previousSeconds)
        {
            throw new NotImplementedException();
        }

        public Task<List<PgDeadlock>> GetAllDeadlocks()
        {
            throw new NotImplementedException();
        }
    }
}
