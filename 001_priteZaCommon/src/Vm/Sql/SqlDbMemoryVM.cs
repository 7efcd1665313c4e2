using System;
using System.Collections.Generic;
using Buffer = priteZaCommon.DTO.Sql.Buffer;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// What one database holds in the buffer pool.
    /// </summary>
    public class SqlDbMemoryVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbMemoryVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public List<Buffer> BuffersList { get; set; } = new List<Buffer>();

        /// <summary>
        /// Re-reads BuffersList; returns when it is filled.
        /// </summary>
        public void RefreshData()
        {
            throw new NotImplementedException();
        }
    }
}
