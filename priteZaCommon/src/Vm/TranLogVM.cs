/*
 * Reads the active transaction log of the connection's database into ListTranLogEntries.
 * RefreshData queries on a new connection and replaces the list with one TranLogEntry per log
 * record.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The active transaction log of one database.
    /// </summary>
    public class TranLogVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public TranLogVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public List<TranLogEntry> ListTranLogEntries { get; set; } = new List<TranLogEntry>();

        /// <summary>
        /// Calling fn_dblog with two NULLs reads every active log record. The bracketed column
        /// names are aliased to the TranLogEntry names, and the record length is converted to int.
        /// </summary>
        private const string TranLogSql = @"
            SELECT [Current LSN] AS CurrentLsn, Operation, Context, [Transaction ID] AS TransactionId,
                [Transaction Name] AS TransactionName, [Begin Time] AS BeginTime, [End Time] AS EndTime,
                AllocUnitName, CONVERT(int, [Log Record Length]) AS LogRecordLength, Description
            FROM sys.fn_dblog(NULL, NULL)";

        /// <summary>
        /// Re-reads ListTranLogEntries; returns when it is filled.
        /// </summary>
        public void RefreshData()
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                ListTranLogEntries = conn.Query<TranLogEntry>(TranLogSql).ToList();
            }
        }
    }
}
