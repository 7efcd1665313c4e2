/*
 * Reads MySQL's sys.statement_analysis view into a list of statement statistics, using the
 * connection string it was given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using priteZaCommon.DTO.MySql;

namespace priteZaCommon.Model.MySql
{
    /// <summary>
    /// The statement statistics of a MySQL or MariaDB server (sys.statement_analysis).
    /// </summary>
    public class MySqlQueries
    {
        public MySqlQueries(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// Filled by GetStatementAnalysis.
        /// </summary>
        public List<MySqlStatementAnalysis> StatementAnalysisList { get; set; } = new List<MySqlStatementAnalysis>();

        /// <summary>
        /// Reads sys.statement_analysis into StatementAnalysisList.
        /// </summary>
        public async Task GetStatementAnalysis()
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                // The column aliases match the property names of MySqlStatementAnalysis, which is
                // how Dapper maps each row; Dapper opens the closed connection for the query.
                var rows = await connection.QueryAsync<MySqlStatementAnalysis>(
                    "SELECT query AS Query, db AS Db, full_scan AS FullScan, exec_count AS ExecCount, err_count AS ErrCount, " +
                    "warn_count AS WarnCount, total_latency AS TotalLatency, max_latency AS MaxLatency, avg_latency AS AvgLatency, " +
                    "lock_latency AS LockLatency, rows_sent AS RowsSent, rows_sent_avg AS RowsSentAvg, rows_examined AS RowsExamined, " +
                    "rows_examined_avg AS RowsExaminedAvg, rows_affected AS RowsAffected, rows_affected_avg AS RowsAffectedAvg, " +
                    "tmp_tables AS TmpTables, tmp_disk_tables AS TmpDiskTables, rows_sorted AS RowsSorted, " +
                    "sort_merge_passes AS SortMergePasses, digest AS Digest, first_seen AS FirstSeen, last_seen AS LastSeen " +
                    "FROM sys.statement_analysis").ConfigureAwait(false);
                // The list is replaced only after the query succeeds, so a failure leaves the
                // previous statistics in place.
                StatementAnalysisList = rows.ToList();
            }
        }
    }
}
