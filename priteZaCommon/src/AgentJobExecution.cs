/*
 * Holds one SQL Server Agent job run as plain settable properties. Its steps sit in a list that
 * starts empty rather than null, so callers can add to it or loop over it at once.
 */
using System;
using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// One run of a SQL Server Agent job.
    /// </summary>
    public class AgentJobExecution
    {
        public Guid JobId { get; set; }
        public string JobName { get; set; }
        public int InstanceId { get; set; }
        public DateTime RunDateTime { get; set; }
        public int DurationSeconds { get; set; }
        public int RunStatus { get; set; }
        public string Message { get; set; }
        public List<AgentJobStep> Steps { get; set; } = new List<AgentJobStep>();
    }
}
