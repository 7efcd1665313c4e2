using System;

namespace priteZaCommon
{
    /// <summary>
    /// A coming run of a SQL Server Agent job, from its schedule.
    /// </summary>
    public class AgentJobScheduledExecution
    {
        public Guid JobId { get; set; }
        public string JobName { get; set; }
        public string ScheduleName { get; set; }
        public bool Enabled { get; set; }
        public DateTime? NextRunDateTime { get; set; }
    }
}
