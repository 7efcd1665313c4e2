using System.Collections.Generic;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The database files of one SQL Server, or of one of its databases, with their I/O.
    /// </summary>
    public class SqlFiles
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;
        private readonly string _dbName;

        /// <summary>
        /// A null dbName covers the whole server.
        /// </summary>
        public SqlFiles(SqlServer server, string dbName)
        {
            _server = server;
            _dbName = dbName;
            FileList = new List<File>();
        }

        public List<File> FileList { get; set; }

        /// <summary>
        /// Reads FileList again.
        /// </summary>
        public void RefreshData()
        {
            FileList = _server.ReadFiles(_dbName);
        }
    }
}
