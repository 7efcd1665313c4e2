using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Reads the tables of one database with their sizes and partitions, and keeps the last
    /// results.
    /// </summary>
    public class SqlDbTables
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public SqlDbTables(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public List<DbTable> TableList { get; set; } = new List<DbTable>();

        /// <summary>
        /// The reserved size of all the tables, in MB.
        /// </summary>
        public decimal TablesTotalSize { get; set; }
        public List<DbTablePartition> TablesPartitionList { get; set; } = new List<DbTablePartition>();

        /// <summary>
        /// The names of the schemas that hold tables.
        /// </summary>
        public List<string> TableSchemas { get; set; } = new List<string>();

        /// <summary>
        /// Re-reads every list. Returns null on success, else the error message.
        /// </summary>
        public Task<string> RefreshData()
        {
            throw new NotImplementedException();
        }
    }
}
