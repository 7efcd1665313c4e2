namespace priteZaCommon
{
    /// <summary>
    /// The state of one run of an index maintenance job.
    /// </summary>
    public class IndexJobState
    {
    }
}
