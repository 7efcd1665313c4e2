/*
 * Reads the processes and logical processors of a SQL Server's machine through WMI's root\cimv2
 * namespace and keeps the results in two public lists. Refresh connects once and runs up to three
 * WQL queries on that scope. Win32_Process gives every process with its memory sizes, and the
 * formatted per-process perf data adds CPU use only while IsReadingCpuProcesses is set. The
 * formatted processor data gives one CpuCore per row. Results are built in locals and then swapped
 * into each list under a lock on that list, so readers that take the same lock never see a
 * half-filled list. FailedWmiConnection records whether the last Refresh or TestWmiConnection
 * reached WMI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The processes and CPU cores of the machine of one SQL Server, read over WMI with the
    /// service's own Windows account.
    /// </summary>
    public class ServerProcesses
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The server whose MachineName, or failing that its Name, decides which machine WMI is
        /// queried on.
        /// </summary>
        private readonly SqlServer _server;

        public ServerProcesses(SqlServer server)
        {
            _server = server;
            // Refresh only clears and refills these two lists and never replaces them, so a reader
            // locking a list locks the same object Refresh locks.
            ListServerProcesses = new List<CpuProcess>();
            CpuCoresCollection = new List<CpuCore>();
        }

        public List<CpuProcess> ListServerProcesses { get; set; }
        public List<CpuCore> CpuCoresCollection { get; set; }

        /// <summary>
        /// True while the CPU use of the processes is being read.
        /// </summary>
        public bool IsReadingCpuProcesses { get; set; }
        /// <summary>
        /// Set to true by a failed Refresh or TestWmiConnection and to false by a successful one.
        /// </summary>
        public bool FailedWmiConnection { get; set; }

        /// <summary>
        /// The machine of the server: the one SQL Server reports once connected, else the host
        /// part of the server name.
        /// </summary>
        private string MachineName
        {
            get
            {
                if (!string.IsNullOrEmpty(_server.MachineName))
                    return _server.MachineName;
                // Name may be "host\instance" or "host,port". Splitting on both separators and
                // keeping the first part gives the host, so "db01\sql2" and "db01,1433" both yield
                // "db01".
                return _server.Name.Split('\\', ',')[0];
            }
        }

        /// <summary>
        /// Turns reading the CPU use of each process on or off.
        /// </summary>
        public void SetIncludeCpuData(bool include)
        {
            IsReadingCpuProcesses = include;
        }

        /// <summary>
        /// Reads the processes and cores again; a failure sets FailedWmiConnection and is logged.
        /// </summary>
        public void Refresh()
        {
            try
            {
                var scope = Connect();
                // Keyed by process id so the CPU rows can be matched to their process. A repeated
                // id overwrites the earlier entry.
                var processes = new Dictionary<int, CpuProcess>();
                foreach (ManagementObject mo in Select(scope, "SELECT ProcessId, Name, Description, WorkingSetSize, VirtualSize FROM Win32_Process"))
                {
                    // A null WorkingSetSize or VirtualSize is read as 0.
                    var process = new CpuProcess
                    {
                        ProcessId = Convert.ToInt32(mo["ProcessId"]),
                        ProcessName = (string)mo["Name"],
                        Description = (string)mo["Description"],
                        PhysicalMemorySize = Convert.ToDouble(mo["WorkingSetSize"] ?? 0),
                        VirtualMemorySize = Convert.ToDouble(mo["VirtualSize"] ?? 0)
                    };
                    processes[process.ProcessId] = process;
                }
                // Per-process CPU is read only when it was turned on with SetIncludeCpuData.
                // Otherwise every process keeps the CpuPc it was built with, so the ordering below
                // falls back to name alone.
                if (IsReadingCpuProcesses)
                {
                    foreach (ManagementObject mo in Select(scope, "SELECT IDProcess, PercentProcessorTime FROM Win32_PerfFormattedData_PerfProc_Process"))
                    {
                        CpuProcess process;
                        // A perf row whose IDProcess is not among the processes just read is
                        // skipped, for example a process that started between the two queries.
                        if (processes.TryGetValue(Convert.ToInt32(mo["IDProcess"]), out process))
                            process.CpuPc = Convert.ToDouble(mo["PercentProcessorTime"]);
                    }
                }
                var cores = new List<CpuCore>();
                // One CpuCore per processor instance that WMI returns, kept in WMI's order.
                foreach (ManagementObject mo in Select(scope, "SELECT Name, PercentProcessorTime, PercentPrivilegedTime, PercentUserTime FROM Win32_PerfFormattedData_PerfOS_Processor"))
                {
                    cores.Add(new CpuCore
                    {
                        Id = (string)mo["Name"],
                        PcProcessorTime = Convert.ToDouble(mo["PercentProcessorTime"]),
                        PcPrivilegedTime = Convert.ToDouble(mo["PercentPrivilegedTime"]),
                        PcUserTime = Convert.ToDouble(mo["PercentUserTime"])
                    });
                }
                // The lists are touched only after every query has succeeded. A failure anywhere
                // throws to the catch first, so readers keep the previous sample.
                lock (ListServerProcesses)
                {
                    ListServerProcesses.Clear();
                    // Highest CPU comes first and ties sort by name. A process at 40 comes before
                    // one at 5, and two processes at 0 sort alphabetically.
                    ListServerProcesses.AddRange(processes.Values.OrderByDescending(p => p.CpuPc).ThenBy(p => p.ProcessName));
                }
                lock (CpuCoresCollection)
                {
                    CpuCoresCollection.Clear();
                    CpuCoresCollection.AddRange(cores);
                }
                FailedWmiConnection = false;
            }
            catch (Exception ex)
            {
                // Any exception, whether from connecting or from a query, ends here. It is logged
                // and not rethrown, and the lists keep their previous contents.
                FailedWmiConnection = true;
                logger.Warn("WMI of " + MachineName + " not read: " + ex.Message);
            }
        }

        /// <summary>
        /// True when WMI on the server machine answers.
        /// </summary>
        public bool TestWmiConnection()
        {
            try
            {
                // Only the connection is attempted; no query is run.
                Connect();
                FailedWmiConnection = false;
                return true;
            }
            catch (Exception ex)
            {
                FailedWmiConnection = true;
                logger.Info("WMI connection to " + MachineName + " failed: " + ex.Message);
                return false;
            }
        }

        private ManagementScope Connect()
        {
            // No ConnectionOptions are passed, so the process's own credentials are used. For
            // example, machine "db01" gives \\db01\root\cimv2.
            var scope = new ManagementScope(@"\\" + MachineName + @"\root\cimv2");
            scope.Connect();
            return scope;
        }

        private static ManagementObjectCollection Select(ManagementScope scope, string wql)
        {
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                return searcher.Get();
            }
        }
    }
}
