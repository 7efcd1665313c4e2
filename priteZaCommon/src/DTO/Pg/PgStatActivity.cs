/*
 * Carries one PostgreSQL session as plain properties. BlockedBy lists the pids the session waits
 * on, so a blocking chain can be followed from pid to pid.
 */
using System;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One session's row of pg_stat_activity, with the pids that block it (pg_blocking_pids).
    /// </summary>
    public class PgStatActivity
    {
        public int Pid { get; set; }
        public string DatName { get; set; }
        public string UserName { get; set; }
        public string ApplicationName { get; set; }
        public string ClientAddr { get; set; }
        /// <summary>
        /// These times are nullable because the view leaves them empty, for example XactStart when
        /// no transaction is open.
        /// </summary>
        public DateTime? BackendStart { get; set; }
        public DateTime? XactStart { get; set; }
        public DateTime? QueryStart { get; set; }
        public DateTime? StateChange { get; set; }
        public string WaitEventType { get; set; }
        public string WaitEvent { get; set; }
        public string State { get; set; }
        public string BackendType { get; set; }
        public string Query { get; set; }
        public int[] BlockedBy { get; set; }
    }
}
