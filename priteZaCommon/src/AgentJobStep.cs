using System;

namespace priteZaCommon
{
    /// <summary>
    /// One step of a SQL Server Agent job run, from msdb's job history.
    /// </summary>
    public class AgentJobStep
    {
        public int StepId { get; set; }
        public string StepName { get; set; }
        public int RunStatus { get; set; }
        public DateTime RunDateTime { get; set; }
        public int DurationSeconds { get; set; }
        public string Message { get; set; }
    }
}
