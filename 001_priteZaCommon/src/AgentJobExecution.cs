namespace priteZaCommon
{
    /// <summary>
    /// One run of a SQL Server Agent job.
    /// </summary>
    public class AgentJobExecution
    {
    }
}
