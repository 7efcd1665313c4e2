using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// The health checks part of a SQL Server's tree: the built-in and custom checks and their
    /// last results. The built-in checks are the server's best practice checks, and the findings
    /// of sp_Blitz when the server has it in master.
    /// </summary>
    public class SqlServerHealthCheckVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string HasBlitzSql = "SELECT OBJECT_ID(N'master.dbo.sp_Blitz')";

        private const string BlitzSql = "EXEC master.dbo.sp_Blitz @CheckUserDatabaseObjects = @checkUserDatabaseObjects, @CheckServerInfo = 0";

        private readonly SqlServer _server;

        public SqlServerHealthCheckVM(SqlServer server)
        {
            _server = server;
            ListServerHealthChecks = new List<HealthCheck>();
        }

        public List<HealthCheck> ListServerHealthChecks { get; private set; }

        private int Timeout
        {
            get { return _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10; }
        }

        /// <summary>
        /// Runs the checks again and returns ListServerHealthChecks. includeBlitzDbObjects lets
        /// sp_Blitz check the objects inside the user databases too.
        /// </summary>
        public async Task<List<HealthCheck>> RefreshHealthChecks(bool includeBlitzDbObjects)
        {
            var checks = new List<HealthCheck>();
            var bpa = await _server.GetBPA();
            int order = 0;
            foreach (DataTable table in bpa.Tables)
            {
                checks.Add(new HealthCheck
                {
                    Name = table.TableName,
                    SortOrder = ++order,
                    Passed = table.Rows.Count == 0,
                    Details = FindingsText(table)
                });
            }

            var blitz = await SqlDataAccess.ExecuteScalarAsync(_server.ConnectionString, HasBlitzSql, Timeout);
            if (blitz != null && blitz != DBNull.Value)
            {
                var findings = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, BlitzSql, Math.Max(Timeout, 300),
                    new SqlParameter("@checkUserDatabaseObjects", includeBlitzDbObjects));
                // Priority 0 and 255 rows are sp_Blitz's own header and closing notes.
                foreach (DataRow row in findings.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["Priority"]) > 0 && Convert.ToInt32(r["Priority"]) < 255))
                {
                    checks.Add(new HealthCheck
                    {
                        Name = row["FindingsGroup"] + ": " + row["Finding"],
                        SortOrder = order + Convert.ToInt32(row["Priority"]),
                        Passed = false,
                        Details = (row["DatabaseName"] == DBNull.Value ? "" : row["DatabaseName"] + ": ") + row["Details"]
                    });
                }
            }

            ListServerHealthChecks = checks.OrderBy(c => c.SortOrder).ToList();
            return ListServerHealthChecks;
        }

        /// <summary>
        /// Runs one custom check on this server and writes its result into it: passed when its
        /// query returns no row, otherwise the rows are its details; an error fails it.
        /// </summary>
        public async Task TestCustomHealthCheckAsync(HealthCheck healthCheck)
        {
            try
            {
                var rows = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, healthCheck.Query, Timeout);
                healthCheck.Passed = rows.Rows.Count == 0;
                healthCheck.Details = FindingsText(rows);
            }
            catch (Exception ex)
            {
                healthCheck.Passed = false;
                healthCheck.Details = ex.Message;
            }
        }

        /// <summary>
        /// One line per row: "column: value" pairs joined by "; ".
        /// </summary>
        private static string FindingsText(DataTable table)
        {
            return string.Join(Environment.NewLine, table.Rows.Cast<DataRow>().Select(row =>
                string.Join("; ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ": " + row[c]))));
        }
    }
}
