using System;
using System.Collections.Generic;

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
        /// Re-reads ListTranLogEntries; returns when it is filled.
        /// </summary>
        public void RefreshData()
        {
            throw new NotImplementedException();
        }
    }
}
