namespace priteZaCommon.Model.MySql
{
    /// <summary>
    /// One connection of a MySQL or MariaDB server, a row of information_schema.PROCESSLIST, with
    /// the plan of its running statement once GetQueryPlan has read it.
    /// </summary>
    public class MySqlSession
    {
        /// <summary>
        /// The connection id, as KILL takes it.
        /// </summary>
        public long Id { get; set; }
        public string User { get; set; }
        public string Host { get; set; }
        public string Db { get; set; }
        public string Command { get; set; }

        /// <summary>
        /// Seconds in the current state.
        /// </summary>
        public int Time { get; set; }
        public string State { get; set; }

        /// <summary>
        /// The running statement, or null.
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// The plan of the running statement (EXPLAIN for the connection), or null.
        /// </summary>
        public string QueryPlan { get; set; }
    }
}
