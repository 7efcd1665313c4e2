namespace priteZaCommon
{
    /// <summary>
    /// The load of one CPU core of a server machine, in percent.
    /// </summary>
    public class CpuCore
    {
        public string Id { get; set; }
        public double PcProcessorTime { get; set; }
        public double PcPrivilegedTime { get; set; }
        public double PcUserTime { get; set; }
    }
}
