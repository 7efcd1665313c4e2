namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// What one server process (pid) is waiting on, from pg_stat_activity.
    /// </summary>
    public class PgWaitTypeByPid
    {
        public int Pid { get; set; }
        public string WaitEventType { get; set; }
        public string WaitEvent { get; set; }
        public string State { get; set; }
        public int[] BlockedBy { get; set; }
    }
}
