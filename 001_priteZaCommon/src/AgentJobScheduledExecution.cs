namespace priteZaCommon
{
    /// <summary>
    /// A coming run of a SQL Server Agent job, from its schedule.
    /// </summary>
    public class AgentJobScheduledExecution
    {
    }
}
