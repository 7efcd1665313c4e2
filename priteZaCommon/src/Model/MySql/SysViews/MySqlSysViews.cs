/*
 * Reads six I/O and memory views of the server's sys schema into lists of row objects. Each Get
 * method runs one fixed SELECT through ReadView and replaces the matching list with the rows it
 * returns. ReadView opens a connection of its own for every call, and the calls share nothing but
 * the connection string, so the Get methods can be called alone or in any order. A list stays
 * empty until its Get method first succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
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

        /// <summary>
        /// Each list starts empty and is replaced whole, never appended to, so a Get that throws
        /// leaves the previous contents in place.
        /// </summary>
        public List<io_global_by_file_by_latency> IoGlobalByFileByLatencies { get; set; } = new List<io_global_by_file_by_latency>();
        public List<io_global_by_wait_by_latency> IoGlobalByWaitByLatencies { get; set; } = new List<io_global_by_wait_by_latency>();
        public List<latest_file_io> LatestFileIos { get; set; } = new List<latest_file_io>();
        public List<memory_by_host_by_current_bytes> MemByHostByCurrentBytes { get; set; } = new List<memory_by_host_by_current_bytes>();
        public List<memory_by_user_by_current_bytes> MemByUserByCurrentBytes { get; set; } = new List<memory_by_user_by_current_bytes>();
        public List<memory_global_by_current_bytes> MemGlobalByCurrentBytes { get; set; } = new List<memory_global_by_current_bytes>();

        public async Task GetIoGlobalByFileByLatencies()
        {
            IoGlobalByFileByLatencies = await ReadView<io_global_by_file_by_latency>("SELECT * FROM sys.io_global_by_file_by_latency");
        }

        public async Task GetIoGlobalByWaitByLatencies()
        {
            IoGlobalByWaitByLatencies = await ReadView<io_global_by_wait_by_latency>("SELECT * FROM sys.io_global_by_wait_by_latency");
        }

        public async Task GetLatestFileIos()
        {
            LatestFileIos = await ReadView<latest_file_io>("SELECT * FROM sys.latest_file_io");
        }

        public async Task GetMemoryByHostByCurrentBytes()
        {
            MemByHostByCurrentBytes = await ReadView<memory_by_host_by_current_bytes>("SELECT * FROM sys.memory_by_host_by_current_bytes");
        }

        public async Task GetMemoryByUserByCurrentBytes()
        {
            MemByUserByCurrentBytes = await ReadView<memory_by_user_by_current_bytes>("SELECT * FROM sys.memory_by_user_by_current_bytes");
        }

        public async Task GetMemoryGlobalByCurrentBytes()
        {
            MemGlobalByCurrentBytes = await ReadView<memory_global_by_current_bytes>("SELECT * FROM sys.memory_global_by_current_bytes");
        }

        /// <summary>
        /// Dapper maps each column of the SELECT * to the property of T with the same name, so T's
        /// properties must follow the view's column names. Dapper opens the closed connection for
        /// the query, and the using block disposes it even when the query throws.
        /// </summary>
        private async Task<List<T>> ReadView<T>(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                return (await connection.QueryAsync<T>(sql).ConfigureAwait(false)).ToList();
            }
        }
    }
}
