using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// A monitored Azure SQL logical server and its databases, as last read from its master
    /// database.
    /// </summary>
    public class AzureServer : Server
    {
        private const string QueryPoolHistory = @"
SELECT start_time, end_time, elastic_pool_name, avg_cpu_percent, avg_data_io_percent, avg_log_write_percent,
    avg_storage_percent, avg_allocated_storage_percent, max_worker_percent, max_session_percent,
    elastic_pool_dtu_limit, elastic_pool_cpu_limit, elastic_pool_storage_limit_mb
FROM sys.elastic_pool_resource_stats
WHERE elastic_pool_name = @poolName AND start_time >= DATEADD(day, -@days, SYSUTCDATETIME())
ORDER BY start_time";

        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }

        /// <summary>
        /// The login's access to the server, as the status reply shows it.
        /// </summary>
        public string AccessLevel { get; set; }

        public bool HasViewServerPerformanceState { get; set; }

        /// <summary>
        /// The server-level permissions of the login, by permission name.
        /// </summary>
        public Dictionary<string, bool> MyServerPerms { get; set; } = new Dictionary<string, bool>();

        public int RefreshIntervalSecs { get; set; }
        public int QueryTimeoutSeconds { get; set; } = 10;
        public bool IncludeQueryWaits { get; set; }
        public List<WaitChange> ListCurrentWaits { get; set; } = new List<WaitChange>();

        /// <summary>
        /// The models of the server's user databases.
        /// </summary>
        public List<AzureDb> ChildAzureDbs { get; set; } = new List<AzureDb>();

        /// <summary>
        /// The resource use of one elastic pool over the last days, from
        /// sys.elastic_pool_resource_stats.
        /// </summary>
        public List<ResourceStat> GetPoolResourceHistory(string poolName, int days)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var reader = conn.ExecuteReader(QueryPoolHistory, new { poolName, days }, commandTimeout: QueryTimeoutSeconds))
            {
                var rows = new DataTable();
                rows.Load(reader);
                return ShapePoolHistory(rows);
            }
        }

        /// <summary>
        /// One ResourceStat per row of sys.elastic_pool_resource_stats. A limit or figure that the
        /// pool's purchase model does not have (NULL) reads as 0.
        /// </summary>
        internal static List<ResourceStat> ShapePoolHistory(DataTable rows)
        {
            return rows.Rows.Cast<DataRow>().Select(r => new ResourceStat
            {
                StartTime = r.Field<DateTime>("start_time"),
                EndTime = r.Field<DateTime>("end_time"),
                ElasticPoolName = r.Field<string>("elastic_pool_name"),
                AvgCpuPercent = Number(r, "avg_cpu_percent"),
                AvgDataIoPercent = Number(r, "avg_data_io_percent"),
                AvgLogWritePercent = Number(r, "avg_log_write_percent"),
                AvgStoragePercent = Number(r, "avg_storage_percent"),
                AvgAllocatedStoragePercent = Number(r, "avg_allocated_storage_percent"),
                MaxWorkerPercent = Number(r, "max_worker_percent"),
                MaxSessionPercent = Number(r, "max_session_percent"),
                ElasticPoolDtuLimit = (int)Number(r, "elastic_pool_dtu_limit"),
                ElasticPoolCpuLimit = Number(r, "elastic_pool_cpu_limit"),
                ElasticPoolStorageLimitMb = (long)Number(r, "elastic_pool_storage_limit_mb")
            }).ToList();
        }

        private static decimal Number(DataRow row, string column)
        {
            return row[column] == DBNull.Value ? 0 : Convert.ToDecimal(row[column]);
        }
    }
}
