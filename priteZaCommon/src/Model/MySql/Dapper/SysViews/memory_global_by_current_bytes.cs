namespace priteZaCommon.Model.MySql.Dapper.SysViews
{
    /// <summary>
    /// A row of sys.memory_global_by_current_bytes: the memory in use for one allocation event,
    /// sizes formatted by the view. Named as the view and its columns, for Dapper.
    /// </summary>
    public class memory_global_by_current_bytes
    {
        public string event_name { get; set; }
        public long current_count { get; set; }
        public string current_alloc { get; set; }
        public string current_avg_alloc { get; set; }
        public long high_count { get; set; }
        public string high_alloc { get; set; }
        public string high_avg_alloc { get; set; }
    }
}
