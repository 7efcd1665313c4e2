namespace priteZaCommon
{
    /// <summary>
    /// The detail of one session: its SQL text and plan.
    /// </summary>
    public class SessionDetail
    {
        public string SqlText { get; set; }
    }
}
