namespace priteZaCommon.Model.MySql.Dapper.SysViews
{
    /// <summary>
    /// A row of sys.latest_file_io: one recent file I/O operation, latency and size formatted by
    /// the view. Named as the view and its columns, for Dapper.
    /// </summary>
    public class latest_file_io
    {
        public string thread { get; set; }
        public string file { get; set; }
        public string latency { get; set; }
        public string operation { get; set; }
        public string requested { get; set; }
    }
}
