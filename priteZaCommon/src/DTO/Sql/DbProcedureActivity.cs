namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// Stored procedure executions and I/O of one database, from sys.dm_exec_procedure_stats.
    /// </summary>
    public class DbProcedureActivity
    {
        public string dbname { get; set; }
        public long execution_count { get; set; }
        public long physical_reads { get; set; }
        public long logical_reads { get; set; }
        public long logical_writes { get; set; }
    }
}
