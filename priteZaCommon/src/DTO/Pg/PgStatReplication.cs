/*
 * Carries one standby connection as plain properties. Positions are kept as text, as PostgreSQL
 * prints them.
 */
namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One replication connection's row of pg_stat_replication; lags in seconds.
    /// </summary>
    public class PgStatReplication
    {
        public int Pid { get; set; }
        public string UserName { get; set; }
        public string ApplicationName { get; set; }
        public string ClientAddr { get; set; }
        public string State { get; set; }
        public string SentLsn { get; set; }
        public string WriteLsn { get; set; }
        public string FlushLsn { get; set; }
        public string ReplayLsn { get; set; }
        /// <summary>
        /// Nullable because the view reports no lag, for example when the standby is idle or caught
        /// up.
        /// </summary>
        public double? WriteLagSecs { get; set; }
        public double? FlushLagSecs { get; set; }
        public double? ReplayLagSecs { get; set; }
        public string SyncState { get; set; }
    }
}
