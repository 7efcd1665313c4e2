/*
 * Reads the lock rows of one database into a DataTable for display. Refresh runs a single query
 * with a 30-second timeout and puts the new table in LocksDt. Until the first call, LocksDt is an
 * empty table with no columns.
 */
using System.Data;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The locks held and waited for in one database. LocksDt has 16 columns in this order:
    /// session_id, login_name, resource_type, resource_description, request_mode, request_type,
    /// request_status, request_owner_type, name, blocking_session_id, transaction_begin_time,
    /// trans_duration, object_name, index, host, program_name.
    /// </summary>
    public class SqlDbLocksVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Locks are filtered by DB_ID(), the database the connection opens. Session, request and
        /// transaction columns come from left joins and stay NULL when no match exists. object_name
        /// takes the partition's object for KEY, PAGE, RID and HOBT locks, and the locked object
        /// itself for OBJECT locks. trans_duration is in seconds.
        /// </summary>
        private const string LocksSql = @"
SELECT l.request_session_id AS session_id, s.login_name, l.resource_type, l.resource_description, l.request_mode,
       l.request_type, l.request_status, l.request_owner_type, DB_NAME(l.resource_database_id) AS name,
       r.blocking_session_id, at.transaction_begin_time,
       DATEDIFF(SECOND, at.transaction_begin_time, GETDATE()) AS trans_duration,
       COALESCE(OBJECT_NAME(p.object_id), CASE WHEN l.resource_type = 'OBJECT' THEN OBJECT_NAME(l.resource_associated_entity_id) END) AS object_name,
       i.name AS [index], s.host_name AS host, s.program_name
FROM sys.dm_tran_locks l
LEFT JOIN sys.dm_exec_sessions s ON s.session_id = l.request_session_id
LEFT JOIN sys.dm_exec_requests r ON r.session_id = l.request_session_id
LEFT JOIN sys.dm_tran_session_transactions st ON st.session_id = l.request_session_id
LEFT JOIN sys.dm_tran_active_transactions at ON at.transaction_id = st.transaction_id
LEFT JOIN sys.partitions p ON p.hobt_id = l.resource_associated_entity_id AND l.resource_type IN ('KEY', 'PAGE', 'RID', 'HOBT')
LEFT JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
WHERE l.resource_database_id = DB_ID()
ORDER BY l.request_session_id";

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbLocksVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public DataTable LocksDt { get; set; } = new DataTable();


        /// <summary>
        /// Re-reads LocksDt; returns when it is filled.
        /// </summary>
        public void Refresh()
        {
            // LocksDt is replaced rather than filled in place, so a caller still holding the old
            // table keeps the previous rows.
            LocksDt = SqlDataAccess.GetDataTable(_connectionString, LocksSql, 30);
        }
    }
}
