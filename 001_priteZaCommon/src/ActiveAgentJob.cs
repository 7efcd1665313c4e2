namespace priteZaCommon
{
    /// <summary>
    /// A SQL Server Agent job that is running now.
    /// </summary>
    public class ActiveAgentJob
    {
    }
}
