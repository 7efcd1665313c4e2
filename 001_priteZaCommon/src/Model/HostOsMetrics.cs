using System;
using System.Threading.Tasks;

namespace priteZaCommon.Model
{
    /// <summary>
    /// Operating-system metrics of the host that a PostgreSQL or MySQL server runs on, read with
    /// the OS login kept for that server. Sent as it stands in the server's status response, so
    /// the host and login are kept in non-public members that are never serialized.
    /// </summary>
    public class HostOsMetrics
    {
        public HostOsMetrics()
        {
        }

        public HostOsMetrics(string hostName, string osUserName, string osPassword)
        {
            HostName = hostName;
            OsUserName = osUserName;
            OsPassword = osPassword;
        }

        private string HostName { get; }
        private string OsUserName { get; }
        private string OsPassword { get; }

        /// <summary>
        /// CPU use of the host in percent (for an AWS RDS instance, CloudWatch's CPUUtilization).
        /// </summary>
        public double CpuPc { get; set; }

        /// <summary>
        /// Tries an OS login on the host. Returns a text containing "successful" when the login
        /// works, else the reason it failed.
        /// </summary>
        public Task<string> TestLogin(string osUserName, string osPassword)
        {
            throw new NotImplementedException();
        }
    }
}
