namespace priteZaCommon
{
    /// <summary>
    /// One event an extended events session captures, with its predicate.
    /// </summary>
    public class ExEventsSessionEvent
    {
        public string SessionName { get; set; }
        public string Package { get; set; }
        public string Name { get; set; }
        public string Predicate { get; set; }
    }
}
