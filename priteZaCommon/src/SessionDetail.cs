namespace priteZaCommon
{
    /// <summary>
    /// The detail of one session: its SQL text and plan.
    /// </summary>
    public class SessionDetail
    {
        public string SqlText { get; set; }

        /// <summary>
        /// The showplan XML of the plan handle asked for, or null when it is no longer cached.
        /// </summary>
        public string QueryPlan { get; set; }
    }
}
