using System;
using System.Data;
using priteZaCommon.DTO;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The error log part of a SQL Server's tree: its error log archives and their content.
    /// </summary>
    public class ErrorLogVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public ErrorLogVM(SqlServer server)
        {
            _server = server;
        }

        /// <summary>
        /// One row per archive; columns by position: archive number, date, size in bytes.
        /// </summary>
        public DataTable GetErrorLogsFromSql()
        {
            throw new NotImplementedException();
        }

        public ErrorLogResponse GetErrorLogContentFromSql(string searchString, int archiveNumber, bool suppressDlls)
        {
            throw new NotImplementedException();
        }
    }
}
