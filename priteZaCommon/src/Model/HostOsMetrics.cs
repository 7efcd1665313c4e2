using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;

namespace priteZaCommon.Model
{
    /// <summary>
    /// Operating-system metrics of the host that a PostgreSQL or MySQL server runs on, read over
    /// SSH (port 22) with the OS login kept for that server. Sent as it stands in the server's
    /// status response, so the host and login are kept in non-public members that are never
    /// serialized.
    /// </summary>
    public class HostOsMetrics
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public const int SshPort = 22;

        private readonly object _loginLock = new object();

        /// <summary>
        /// The busy and total jiffies of the previous /proc/stat reading; 0 before the first.
        /// </summary>
        private ulong _lastBusy;
        private ulong _lastTotal;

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
        private string OsUserName { get; set; }
        private string OsPassword { get; set; }

        /// <summary>
        /// CPU use of the host in percent (for an AWS RDS instance, CloudWatch's CPUUtilization).
        /// </summary>
        public double CpuPc { get; set; }

        /// <summary>
        /// Why the last reading failed; null after a successful one.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Tries an OS login on the host. Returns a text containing "successful" when the login
        /// works, else the reason it failed. A login that works is kept for the host's metrics.
        /// </summary>
        public Task<string> TestLogin(string osUserName, string osPassword)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var client = new SshClient(HostName, SshPort, osUserName, osPassword))
                    {
                        client.Connect();
                        client.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    logger.Info("OS login " + osUserName + "@" + HostName + " failed: " + ex.Message);
                    return "OS login to " + HostName + " failed: " + ex.Message;
                }
                lock (_loginLock)
                {
                    OsUserName = osUserName;
                    OsPassword = osPassword;
                    _lastBusy = _lastTotal = 0;
                }
                return "OS login to " + HostName + " successful";
            });
        }

        /// <summary>
        /// Reads the host's CPU line of /proc/stat; from the second reading on, CpuPc is the busy
        /// share of the time between the two. Does nothing while no OS login is kept. A failure
        /// is kept in ErrorMessage.
        /// </summary>
        public Task Refresh()
        {
            string user, password;
            lock (_loginLock)
            {
                user = OsUserName;
                password = OsPassword;
            }
            if (string.IsNullOrEmpty(user))
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                try
                {
                    string line;
                    using (var client = new SshClient(HostName, SshPort, user, password))
                    {
                        client.Connect();
                        using (SshCommand command = client.RunCommand("head -n 1 /proc/stat"))
                        {
                            if (command.ExitStatus != 0)
                                throw new InvalidOperationException("head -n 1 /proc/stat: " + command.Error.Trim());
                            line = command.Result;
                        }
                        client.Disconnect();
                    }

                    // cpu user nice system idle iowait irq softirq steal ...
                    ulong[] jiffies = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Skip(1).Take(8).Select(x => ulong.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    if (jiffies.Length < 5)
                        throw new FormatException("Unexpected /proc/stat line: " + line.Trim());
                    ulong total = 0;
                    foreach (ulong j in jiffies)
                        total += j;
                    ulong busy = total - jiffies[3] - jiffies[4];

                    lock (_loginLock)
                    {
                        if (_lastTotal > 0 && total > _lastTotal)
                            CpuPc = 100.0 * (busy - _lastBusy) / (total - _lastTotal);
                        _lastBusy = busy;
                        _lastTotal = total;
                    }
                    ErrorMessage = null;
                }
                catch (Exception ex)
                {
                    ErrorMessage = "OS metrics of " + HostName + ": " + ex.Message;
                    logger.Warn(ErrorMessage);
                }
            });
        }
    }
}
