namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// Executions and I/O of one trigger, from sys.dm_exec_trigger_stats.
    /// </summary>
    public class DbTriggerActivity
    {
        public string dbname { get; set; }
        public string object_id { get; set; }
        public long execution_count { get; set; }
        public long total_physical_reads { get; set; }
        public long total_logical_reads { get; set; }
        public long total_logical_writes { get; set; }
    }
}
