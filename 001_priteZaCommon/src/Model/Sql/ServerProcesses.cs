using System;
using System.Collections.Generic;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The processes and CPU cores of the machine of one SQL Server, read over WMI.
    /// </summary>
    public class ServerProcesses
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public ServerProcesses(SqlServer server)
        {
            _server = server;
            ListServerProcesses = new List<CpuProcess>();
            CpuCoresCollection = new List<CpuCore>();
        }

        public List<CpuProcess> ListServerProcesses { get; set; }
        public List<CpuCore> CpuCoresCollection { get; set; }

        /// <summary>
        /// True while the CPU use of the processes is being read.
        /// </summary>
        public bool IsReadingCpuProcesses { get; set; }
        public bool FailedWmiConnection { get; set; }

        /// <summary>
        /// Turns reading the CPU use of each process on or off.
        /// </summary>
        public void SetIncludeCpuData(bool include)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the processes and cores again.
        /// </summary>
        public void Refresh()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when WMI on the server machine answers.
        /// </summary>
        public bool TestWmiConnection()
        {
            throw new NotImplementedException();
        }
    }
}
