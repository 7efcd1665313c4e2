using System;
using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// A saved index maintenance job: which indexes of which database, the thresholds that choose
    /// between reorganize and rebuild, its schedule and, once loaded, its run history.
    /// </summary>
    public class IndexJob
    {
        public string JobId { get; set; }
        public string Name { get; set; }
        public string ServerName { get; set; }
        public InstanceType InstanceType { get; set; }
        public string DbName { get; set; }
        public List<FragmentIndex> Indexes { get; set; } = new List<FragmentIndex>();

        /// <summary>
        /// An index at or above this fragmentation is reorganized.
        /// </summary>
        public double ReorganizeThresholdPc { get; set; }

        /// <summary>
        /// An index at or above this fragmentation is rebuilt instead.
        /// </summary>
        public double RebuildThresholdPc { get; set; }

        /// <summary>
        /// Smaller indexes are skipped.
        /// </summary>
        public long MinPageCount { get; set; }
        public bool OnlineRebuild { get; set; }
        public bool UpdateStatistics { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime? NextRunTime { get; set; }

        /// <summary>
        /// 0 runs the job once.
        /// </summary>
        public int RepeatIntervalHours { get; set; }
        public DateTime? LastRunTime { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Filled by IndexManager.LoadJobHistory, newest run first.
        /// </summary>
        public List<IndexJobState> History { get; set; } = new List<IndexJobState>();
    }
}
