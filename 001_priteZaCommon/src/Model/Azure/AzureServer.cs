using System;
using System.Collections.Generic;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// A monitored Azure SQL logical server and its databases, as last read from its master
    /// database.
    /// </summary>
    public class AzureServer : Server
    {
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
            throw new NotImplementedException();
        }
    }
}
