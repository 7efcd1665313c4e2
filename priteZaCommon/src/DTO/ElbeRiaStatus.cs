using System;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The service's own status: version, licence, start-up outcome, listening address and
    /// memory.
    /// </summary>
    public class ElbeRiaStatus
    {
        public string ServerVersion { get; set; }
        public DateTime ServerStartTime { get; set; }
        public string ListeningUrl { get; set; }
        public string StartupError { get; set; }
        public string ServerLogon { get; set; }
        public string InstallationId { get; set; }

        /// <summary>
        /// Whole megabytes, as Helper.GetCurrentMb gives them.
        /// </summary>
        public string ServerMemoryMb { get; set; }

        public string Licensee { get; set; }
        public string LicenseCode { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseStatusMessage { get; set; }
        public DateTime LicenseCreatedDt { get; set; }
        public DateTime LicenseExpiryDt { get; set; }
        public bool IsDemoLicense { get; set; }
        public DateTime DemoExpiryDt { get; set; }
        public int ServerConnections { get; set; }
    }
}
