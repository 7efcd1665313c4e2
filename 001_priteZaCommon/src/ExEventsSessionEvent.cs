namespace priteZaCommon
{
    /// <summary>
    /// One event captured by an extended events session.
    /// </summary>
    public class ExEventsSessionEvent
    {
    }
}
