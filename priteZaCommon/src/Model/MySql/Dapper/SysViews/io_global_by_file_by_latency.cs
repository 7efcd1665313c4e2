namespace priteZaCommon.Model.MySql.Dapper.SysViews
{
    /// <summary>
    /// A row of sys.io_global_by_file_by_latency: the I/O of one file, latencies formatted by the
    /// view. Named as the view and its columns, for Dapper.
    /// </summary>
    public class io_global_by_file_by_latency
    {
        public string file { get; set; }
        public ulong total { get; set; }
        public string total_latency { get; set; }
        public ulong count_read { get; set; }
        public string read_latency { get; set; }
        public ulong count_write { get; set; }
        public string write_latency { get; set; }
        public ulong count_misc { get; set; }
        public string misc_latency { get; set; }
    }
}
