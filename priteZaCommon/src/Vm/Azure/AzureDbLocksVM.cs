/*
 * Lists the locks in the current Azure SQL database by running one query over sys.dm_tran_locks
 * through the AzureDb passed in, with each row mapped to a SqlLock. The view model keeps no
 * results of its own, so every GetLocks call queries the database again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The locks held and waited for in one Azure database (child "AzureDbLocksVM" of AzureDbVM).
    /// </summary>
    public class AzureDbLocksVM : TreeViewItemVM
    {
        private const string QueryLocks = @"
SELECT CONVERT(nvarchar(11), l.request_session_id) AS session_id, s.login_name, l.resource_type,
    l.resource_description, l.request_mode, l.request_type, l.request_status, l.request_owner_type,
    at.name, CONVERT(nvarchar(11), NULLIF(r.blocking_session_id, 0)) AS blocking_session_id,
    CONVERT(nvarchar(30), at.transaction_begin_time, 121) AS transaction_begin_time,
    CONVERT(nvarchar(11), DATEDIFF(second, at.transaction_begin_time, GETDATE())) AS trans_duration,
    CASE WHEN l.resource_type = 'OBJECT' THEN OBJECT_NAME(l.resource_associated_entity_id) ELSE OBJECT_NAME(p.object_id) END AS object_name,
    i.name AS [index], s.host_name AS host, s.program_name
FROM sys.dm_tran_locks l
LEFT JOIN sys.dm_exec_sessions s ON s.session_id = l.request_session_id
LEFT JOIN sys.dm_exec_requests r ON r.session_id = l.request_session_id
LEFT JOIN sys.dm_tran_active_transactions at ON at.transaction_id = l.request_owner_id AND l.request_owner_type = 'TRANSACTION'
LEFT JOIN sys.partitions p ON p.hobt_id = l.resource_associated_entity_id AND l.resource_type IN ('PAGE', 'KEY', 'RID', 'HOBT')
LEFT JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
WHERE l.resource_database_id = DB_ID() AND l.request_session_id <> @@SPID
ORDER BY l.request_session_id";

        private readonly AzureDb _azureDb;

        public AzureDbLocksVM(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>
        /// The current locks, from sys.dm_tran_locks.
        /// </summary>
        public Task<List<SqlLock>> GetLocks()
        {
            return _azureDb.QueryAsync<SqlLock>(QueryLocks);
        }
    }
}
