using System;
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
            throw new NotImplementedException();
        }
    }
}
