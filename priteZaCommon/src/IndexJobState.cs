using System;

namespace priteZaCommon
{
    /// <summary>
    /// The state of one run of an index maintenance job; a manual defragmentation runs under one
    /// too, and is stopped by its JobId.
    /// </summary>
    public class IndexJobState
    {
        public string JobId { get; set; }
        public string RunId { get; set; }
        public DefragActionType DefragAction { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Status { get; set; }
        public int IndexesTotal { get; set; }
        public int IndexesDone { get; set; }
        public string CurrentIndex { get; set; }
        public bool IsCancelRequested { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The run's execution log under the jobs folder, read by GetJobExecutionLogContent.
        /// </summary>
        public string LogFileName { get; set; }
    }
}
