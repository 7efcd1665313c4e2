using System;
using System.Data;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The memory part of a SQL Server's tree: its memory caches, memory clerks and the buffer
    /// pool use per database.
    /// </summary>
    public class SqlServerMemoryVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public SqlServerMemoryVM(SqlServer server)
        {
            _server = server;
            MemoryCaches = new DataTable("MemoryCaches");
            MemoryClerks = new DataTable("MemoryClerks");
        }

        /// <summary>
        /// Columns: name, pages_mb, pages_used_mb, entries.
        /// </summary>
        public DataTable MemoryCaches { get; private set; }

        /// <summary>
        /// Columns: type, name, pages_mb.
        /// </summary>
        public DataTable MemoryClerks { get; private set; }

        public void LoadCachesTableFromSql()
        {
            throw new NotImplementedException();
        }

        public void LoadClerksTableFromSql()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Columns: db_name, the size in megabytes, and c, the page count. The query can run long;
        /// CancelBuffersQuery stops it.
        /// </summary>
        public DataTable LoadBuffersTableFromSql()
        {
            throw new NotImplementedException();
        }

        public void CancelBuffersQuery()
        {
            throw new NotImplementedException();
        }
    }
}
