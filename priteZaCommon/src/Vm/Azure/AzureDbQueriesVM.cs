/*
 * Reads query statistics and cached execution plans from an Azure SQL database through AzureDb.
 * The four list methods differ only in the sort expression they hand to TopStatements, which
 * formats it into one query over sys.dm_exec_query_stats. Each returned row carries a plan handle
 * as text, and GetExePlan and GetExePlanOperations take that handle back to fetch the plan XML or
 * its operators. Nothing is cached, so every call queries the database.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The costly and recent queries of one Azure database and their plans (child
    /// "AzureDbQueriesVM" of AzureDbVM).
    /// </summary>
    public class AzureDbQueriesVM : TreeViewItemVM
    {
        // The top 50 cached statements in the order given by {0}.
        private const string QueryTopStatements = @"
SELECT TOP (50) CONVERT(varchar(130), qs.plan_handle, 1) AS PlanHandle,
    SUBSTRING(st.text, qs.statement_start_offset / 2 + 1,
        (CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END
            - qs.statement_start_offset) / 2 + 1) AS QueryText,
    qs.execution_count AS ExecutionCount,
    qs.total_worker_time / 1000 AS TotalCpuMs, qs.total_worker_time / 1000 / qs.execution_count AS AvgCpuMs,
    qs.total_elapsed_time / 1000 AS TotalElapsedMs, qs.total_elapsed_time / 1000 / qs.execution_count AS AvgElapsedMs,
    qs.total_logical_reads AS TotalLogicalReads, qs.total_logical_reads / qs.execution_count AS AvgLogicalReads,
    qs.total_logical_writes AS TotalLogicalWrites, qs.creation_time AS CreationTime,
    qs.last_execution_time AS LastExecutionTime
FROM sys.dm_exec_query_stats qs
CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
ORDER BY {0} DESC";

        /// <summary>
        /// The handle arrives as the text that the top-statements query made with CONVERT style 1:
        /// '0x' followed by hex digits, up to 130 characters for 64 bytes. Converting it back with
        /// style 1 restores the binary handle that the plan function needs.
        /// </summary>
        private const string QueryPlan = @"
SELECT CONVERT(nvarchar(max), query_plan)
FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planHandle, 1))";

        /// <summary>
        /// Returns one row per RelOp element anywhere in the plan XML. The showplan namespace is
        /// set as the default, so the unprefixed paths match; a NULL plan yields no rows.
        /// </summary>
        private const string QueryPlanOperations = @"
WITH XMLNAMESPACES (DEFAULT 'http://schemas.microsoft.com/sqlserver/2004/07/showplan')
SELECT n.value('@NodeId', 'int') AS NodeId, n.value('@PhysicalOp', 'nvarchar(128)') AS PhysicalOp,
    n.value('@LogicalOp', 'nvarchar(128)') AS LogicalOp, n.value('@EstimateRows', 'float') AS EstimateRows,
    n.value('@EstimateIO', 'float') AS EstimateIO, n.value('@EstimateCPU', 'float') AS EstimateCpu,
    n.value('@EstimatedTotalSubtreeCost', 'float') AS EstimatedTotalSubtreeCost
FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planHandle, 1)) qp
CROSS APPLY qp.query_plan.nodes('//RelOp') r(n)";

        private readonly AzureDb _azureDb;

        public AzureDbQueriesVM(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The XML of the cached plan with this handle; empty when it is no longer cached.
        /// </summary>
        public async Task<string> GetExePlan(string planHandle)
        {
            // FirstOrDefault gives null both when no row comes back and when the plan column is
            // NULL, and in either case the caller gets an empty string.
            return (await _azureDb.QueryAsync<string>(QueryPlan, new { planHandle })).FirstOrDefault() ?? "";
        }

        public Task<List<SqlExecutionPlanOperation>> GetExePlanOperations(string planHandle)
        {
            return _azureDb.QueryAsync<SqlExecutionPlanOperation>(QueryPlanOperations, new { planHandle });
        }

        public Task<List<SqlQuery>> GetSlowQueries()
        {
            return TopStatements("qs.total_elapsed_time / qs.execution_count");
        }

        public Task<List<SqlQuery>> GetRecentQueries()
        {
            return TopStatements("qs.last_execution_time");
        }

        public Task<List<SqlQuery>> GetExpensiveCpu()
        {
            return TopStatements("qs.total_worker_time");
        }

        public Task<List<SqlQuery>> GetExpensiveReads()
        {
            return TopStatements("qs.total_logical_reads");
        }

        /// <summary>
        /// orderBy is pasted into the SQL as text, so only the fixed expressions of the four
        /// methods above reach it, each sorted descending. The statement is cut from the batch text
        /// with byte offsets halved to characters. For example, start 100 and end 140 give
        /// SUBSTRING(text, 51, 21), and an end of -1 runs to the end of the batch.
        /// </summary>
        private Task<List<SqlQuery>> TopStatements(string orderBy)
        {
            return _azureDb.QueryAsync<SqlQuery>(string.Format(QueryTopStatements, orderBy));
        }
    }
}
