using System;

namespace priteZaCommon
{
    /// <summary>
    /// A SQL Server Agent job that is running now.
    /// </summary>
    public class ActiveAgentJob
    {
        public Guid JobId { get; set; }
        public string JobName { get; set; }
        public DateTime StartTime { get; set; }
        public int? CurrentStepId { get; set; }
        public string CurrentStepName { get; set; }
    }
}
