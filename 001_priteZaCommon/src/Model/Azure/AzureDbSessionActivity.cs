using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Reads the detail and the live query statistics of the sessions of one Azure database.
    /// </summary>
    public class AzureDbSessionActivity
    {
        private readonly AzureDb _azureDb;

        public AzureDbSessionActivity(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        public Task<SessionDetail> GetSessionDetailAsync(string spid, string planHandle)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The operators of a running request's plan with their progress
        /// (sys.dm_exec_query_profiles).
        /// </summary>
        public Task<List<LiveQueryNode>> GetLiveSessionStatsAsync(int spid, int requestId)
        {
            throw new NotImplementedException();
        }
    }
}
