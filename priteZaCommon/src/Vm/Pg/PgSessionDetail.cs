namespace priteZaCommon.Vm.Pg
{
    /// <summary>
    /// Detail of one PostgreSQL session's query, with its plan, for the session detail view.
    /// </summary>
    public class PgSessionDetail
    {
        public string Query { get; set; }

        /// <summary>
        /// The estimated plan, as EXPLAIN writes it in text.
        /// </summary>
        public string Plan { get; set; }
    }
}
