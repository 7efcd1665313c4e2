using System;

namespace priteZaCommon
{
    /// <summary>
    /// The execution plan of a session that ran longer than the log threshold, as logged at a
    /// sample time.
    /// </summary>
    public class SessionExePlan
    {
        public DateTime SampleTime { get; set; }
        public int SessionId { get; set; }
        public string DatabaseName { get; set; }
        public string LoginName { get; set; }
        public double ElapsedSeconds { get; set; }
        public string QueryText { get; set; }

        /// <summary>
        /// The showplan XML.
        /// </summary>
        public string ExePlan { get; set; }
    }
}
