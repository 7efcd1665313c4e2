using System.Collections.Generic;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The state of one monitored Azure SQL logical server, as the service last built it.
    /// </summary>
    public class AzureServerStatusResponse : ServerResponse
    {
        public string UserName { get; set; }
        public bool ServerFound { get; set; }
        public bool IsLicensed { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorMessageShort { get; set; }
        public string AccessLevel { get; set; }
        public bool HasViewServerPerformanceState { get; set; }
        public Dictionary<string, bool> MyServerPerms { get; set; }

        /// <summary>
        /// Null when the server model was not found; otherwise the names of its databases.
        /// </summary>
        public List<string> ChildDbNames { get; set; }

        /// <summary>
        /// Seconds between samples.
        /// </summary>
        public int RefreshInterval { get; set; }

        /// <summary>
        /// Memory used by the service process, in MB.
        /// </summary>
        public string elbeRiaMemoryMb { get; set; }
    }
}
