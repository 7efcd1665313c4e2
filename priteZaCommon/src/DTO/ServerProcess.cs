namespace priteZaCommon.DTO
{
    /// <summary>
    /// One process running on the machine of a monitored server, with its memory and CPU use.
    /// </summary>
    public class ServerProcess
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string Description { get; set; }
        public long PhysicalMemorySize { get; set; }
        public long VirtualMemorySize { get; set; }
        public double CpuPc { get; set; }
    }
}
