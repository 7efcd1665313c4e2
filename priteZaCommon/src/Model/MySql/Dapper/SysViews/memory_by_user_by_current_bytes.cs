namespace priteZaCommon.Model.MySql.Dapper.SysViews
{
    /// <summary>
    /// A row of sys.memory_by_user_by_current_bytes: the memory in use for one user, sizes
    /// formatted by the view. Named as the view and its columns, for Dapper.
    /// </summary>
    public class memory_by_user_by_current_bytes
    {
        public string user { get; set; }
        public decimal current_count_used { get; set; }
        public string current_allocated { get; set; }
        public string current_avg_alloc { get; set; }
        public string current_max_alloc { get; set; }
        public string total_allocated { get; set; }
    }
}
