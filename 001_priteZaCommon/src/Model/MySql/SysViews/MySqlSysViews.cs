using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.Model.MySql.Dapper.SysViews;

namespace priteZaCommon.Model.MySql.SysViews
{
    /// <summary>
    /// Reads the I/O and memory views of a MySQL or MariaDB server's sys schema on request; each
    /// Get method fills the list of the same name.
    /// </summary>
    public class MySqlSysViews
    {
        public MySqlSysViews(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        public List<io_global_by_file_by_latency> IoGlobalByFileByLatencies { get; set; } = new List<io_global_by_file_by_latency>();
        public List<io_global_by_wait_by_latency> IoGlobalByWaitByLatencies { get; set; } = new List<io_global_by_wait_by_latency>();
        public List<latest_file_io> LatestFileIos { get; set; } = new List<latest_file_io>();
        public List<memory_by_host_by_current_bytes> MemByHostByCurrentBytes { get; set; } = new List<memory_by_host_by_current_bytes>();
        public List<memory_by_user_by_current_bytes> MemByUserByCurrentBytes { get; set; } = new List<memory_by_user_by_current_bytes>();
        public List<memory_global_by_current_bytes> MemGlobalByCurrentBytes { get; set; } = new List<memory_global_by_current_bytes>();

        public Task GetIoGlobalByFileByLatencies()
        {
            throw new NotImplementedException();
        }

        public Task GetIoGlobalByWaitByLatencies()
        {
            throw new NotImplementedException();
        }

        public Task GetLatestFileIos()
        {
            throw new NotImplementedException();
        }

        public Task GetMemoryByHostByCurrentBytes()
        {
            throw new NotImplementedException();
        }

        public Task GetMemoryByUserByCurrentBytes()
        {
            throw new NotImplementedException();
        }

        public Task GetMemoryGlobalByCurrentBytes()
        {
            throw new NotImplementedException();
        }
    }
}
