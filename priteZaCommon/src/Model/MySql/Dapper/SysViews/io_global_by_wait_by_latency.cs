namespace priteZaCommon.Model.MySql.Dapper.SysViews
{
    /// <summary>
    /// A row of sys.io_global_by_wait_by_latency: the I/O of one wait event, latencies and sizes
    /// formatted by the view. Named as the view and its columns, for Dapper.
    /// </summary>
    public class io_global_by_wait_by_latency
    {
        public string event_name { get; set; }
        public ulong total { get; set; }
        public string total_latency { get; set; }
        public string avg_latency { get; set; }
        public string max_latency { get; set; }
        public string read_latency { get; set; }
        public string write_latency { get; set; }
        public string misc_latency { get; set; }
        public ulong count_read { get; set; }
        public string total_read { get; set; }
        public string avg_read { get; set; }
        public ulong count_write { get; set; }
        public string total_written { get; set; }
        public string avg_written { get; set; }
    }
}
