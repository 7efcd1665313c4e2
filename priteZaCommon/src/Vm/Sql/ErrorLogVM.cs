using System;
using System.Data;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The error log part of a SQL Server's tree: its error log archives and their content.
    /// </summary>
    public class ErrorLogVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string ArchivesSql = "EXEC master.sys.sp_enumerrorlogs";

        /// <summary>
        /// The SQL Server log (type 1) of one archive, filtered by a search text when given.
        /// </summary>
        private const string ContentSql = "EXEC master.sys.xp_readerrorlog @archive, 1, @search";

        private readonly SqlServer _server;

        public ErrorLogVM(SqlServer server)
        {
            _server = server;
        }

        private int Timeout
        {
            get { return _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10; }
        }

        /// <summary>
        /// One row per archive; columns by position: archive number, date, size in bytes.
        /// </summary>
        public DataTable GetErrorLogsFromSql()
        {
            return SqlDataAccess.GetDataTable(_server.ConnectionString, ArchivesSql, Timeout);
        }

        /// <summary>
        /// The lines of one archive that contain searchString (all when it is empty); a failure
        /// to read it is given back in ErrorMessage.
        /// </summary>
        public ErrorLogResponse GetErrorLogContentFromSql(string searchString, int archiveNumber, bool suppressDlls)
        {
            try
            {
                var rows = SqlDataAccess.GetDataTable(_server.ConnectionString, ContentSql, Timeout,
                    new SqlParameter("@archive", archiveNumber),
                    new SqlParameter("@search", SqlDbType.NVarChar, 4000) { Value = string.IsNullOrEmpty(searchString) ? (object)DBNull.Value : searchString });
                return BuildResponse(rows, suppressDlls);
            }
            catch (Exception ex)
            {
                logger.Warn("Error log of " + _server.Name + " not read: " + ex.Message);
                return new ErrorLogResponse { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// The entries of xp_readerrorlog's rows (LogDate, ProcessInfo, Text), in their order. With
        /// suppressDlls, the lines that report loading a DLL ("Using 'xxx.dll' version ...") are
        /// left out.
        /// </summary>
        public static ErrorLogResponse BuildResponse(DataTable rows, bool suppressDlls)
        {
            var response = new ErrorLogResponse();
            foreach (DataRow row in rows.Rows)
            {
                var entry = new ErrorLogEntry
                {
                    LogDate = row["LogDate"] == DBNull.Value ? (DateTime?)null : (DateTime)row["LogDate"],
                    ProcessInfo = row["ProcessInfo"].ToString(),
                    Text = row["Text"].ToString()
                };
                if (suppressDlls && entry.Text.StartsWith("Using '", StringComparison.Ordinal)
                    && entry.Text.IndexOf(".dll' version", StringComparison.OrdinalIgnoreCase) > 0)
                    continue;
                response.Entries.Add(entry);
            }
            return response;
        }
    }
}
