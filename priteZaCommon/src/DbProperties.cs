/*
 * Carries one database's settings from sys.databases. The property names match the columns, so a
 * mapper fills them by name.
 */
namespace priteZaCommon
{
    /// <summary>
    /// The properties of one database, from sys.databases. Every column is text.
    /// </summary>
    public class DbProperties
    {
        public string name { get; set; }
        public string state_desc { get; set; }
        public string user_access_desc { get; set; }
        public string recovery_model_desc { get; set; }
        public string collation_name { get; set; }
        /// <summary>
        /// The compatibility level is text, so it must be parsed before comparing it with a number.
        /// </summary>
        public string compatibility_level { get; set; }
        /// <summary>
        /// The is_ flags are text too, so test them against the string the query returns, not as
        /// bool.
        /// </summary>
        public string is_in_standby { get; set; }
        public string is_read_only { get; set; }
        /// <summary>
        /// Tells what keeps the log from being reused, as SQL Server reports it.
        /// </summary>
        public string log_reuse_wait_desc { get; set; }
        public string is_auto_shrink_on { get; set; }
        /// <summary>
        /// Desc columns hold SQL Server's description text, not codes.
        /// </summary>
        public string snapshot_isolation_state_desc { get; set; }
        public string is_auto_create_stats_on { get; set; }
        public string is_auto_update_stats_on { get; set; }
        public string is_auto_update_stats_async_on { get; set; }
        public string is_ansi_null_default_on { get; set; }
        public string is_ansi_nulls_on { get; set; }
        public string is_ansi_padding_on { get; set; }
        public string is_ansi_warnings_on { get; set; }
        public string is_arithabort_on { get; set; }
        public string is_concat_null_yields_null_on { get; set; }
        public string is_numeric_roundabort_on { get; set; }
        public string is_quoted_identifier_on { get; set; }
        public string is_fulltext_enabled { get; set; }
        public string is_published { get; set; }
        public string is_subscribed { get; set; }
        public string is_merge_published { get; set; }
        public string is_distributor { get; set; }
        public string is_sync_with_backup { get; set; }
        /// <summary>
        /// The last flag; the column set ends here.
        /// </summary>
        public string is_broker_enabled { get; set; }
    }
}
