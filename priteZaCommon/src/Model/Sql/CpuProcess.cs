namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// One process of the machine of a monitored SQL Server, as read over WMI. Memory sizes are
    /// in bytes.
    /// </summary>
    public class CpuProcess
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string Description { get; set; }
        public double PhysicalMemorySize { get; set; }
        public double VirtualMemorySize { get; set; }
        public double CpuPc { get; set; }
    }
}
