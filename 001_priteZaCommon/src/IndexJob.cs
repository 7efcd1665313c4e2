namespace priteZaCommon
{
    /// <summary>
    /// A saved index maintenance job.
    /// </summary>
    public class IndexJob
    {
    }
}
