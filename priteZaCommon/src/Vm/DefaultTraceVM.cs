using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The events of the server's default trace that concern one database, by kind.
    /// </summary>
    public class DefaultTraceVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The rows of the default trace (from its current file on) about @db, newest first,
        /// joined with the name of each event and of its category; each refresh adds its columns
        /// and its condition.
        /// </summary>
        private const string TraceSql = @"
            DECLARE @path nvarchar(260) = (SELECT path FROM sys.traces WHERE is_default = 1);
            SELECT t.StartTime, te.name AS EventName, t.DatabaseName, {0}
            FROM sys.fn_trace_gettable(@path, DEFAULT) t
            INNER JOIN sys.trace_events te ON te.trace_event_id = t.EventClass
            INNER JOIN sys.trace_categories tc ON tc.category_id = te.category_id
            WHERE t.DatabaseName = @db AND {1}
            ORDER BY t.StartTime DESC";

        private readonly string _connectionString;
        private readonly string _dbName;

        public DefaultTraceVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public List<DefaultTraceSchema> ListSchema { get; set; } = new List<DefaultTraceSchema>();
        public List<DefaultTraceSecurity> ListSecurity { get; set; } = new List<DefaultTraceSecurity>();
        public List<DefaultTraceGrowth> ListGrowths { get; set; } = new List<DefaultTraceGrowth>();
        public List<DefaultTraceError> ListErrors { get; set; } = new List<DefaultTraceError>();
        public List<DefaultTraceFullText> ListFullText { get; set; } = new List<DefaultTraceFullText>();

        private async Task<List<T>> ReadTrace<T>(string columns, string condition)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                var rows = await conn.QueryAsync<T>(string.Format(TraceSql, columns, condition), new { db = _dbName });
                return rows.ToList();
            }
        }

        /// <summary>
        /// Objects created, deleted or altered; ObjectType is the trace's numeric object type.
        /// </summary>
        public async Task RefreshSchema()
        {
            ListSchema = await ReadTrace<DefaultTraceSchema>(
                "t.ObjectName, CONVERT(varchar(12), t.ObjectType) AS ObjectType, t.LoginName, t.HostName, t.ApplicationName",
                "tc.name = 'Objects'");
        }

        public async Task RefreshSecurity()
        {
            ListSecurity = await ReadTrace<DefaultTraceSecurity>(
                "t.LoginName, t.TargetLoginName, t.TargetUserName, t.RoleName, t.ObjectName, t.HostName, t.ApplicationName, CONVERT(bit, ISNULL(t.Success, 0)) AS Success",
                "tc.name = 'Security Audit'");
        }

        /// <summary>
        /// Data and log file auto grow and auto shrink; IntegerData counts 8 KB pages and Duration
        /// microseconds.
        /// </summary>
        public async Task RefreshGrowths()
        {
            ListGrowths = await ReadTrace<DefaultTraceGrowth>(
                "t.FileName, CONVERT(decimal(18,2), ISNULL(t.IntegerData, 0) * 8 / 1024.0) AS ChangeMb, ISNULL(t.Duration, 0) / 1000 AS DurationMs, t.LoginName, t.HostName, t.ApplicationName",
                "t.EventClass IN (92, 93, 94, 95)");
        }

        public async Task RefreshErrors()
        {
            ListErrors = await ReadTrace<DefaultTraceError>(
                "ISNULL(t.Error, 0) AS Error, ISNULL(t.Severity, 0) AS Severity, CONVERT(nvarchar(max), t.TextData) AS TextData, t.LoginName, t.HostName, t.ApplicationName",
                "tc.name = 'Errors and Warnings'");
        }

        public async Task RefreshFullText()
        {
            ListFullText = await ReadTrace<DefaultTraceFullText>(
                "t.ObjectName, CONVERT(nvarchar(max), t.TextData) AS TextData, t.LoginName",
                "tc.name = 'Full text'");
        }
    }
}
