using System;

namespace priteZaCommon
{
    /// <summary>
    /// A full-text crawl started, stopped or aborted in a database, from the default trace.
    /// </summary>
    public class DefaultTraceFullText
    {
        public DateTime StartTime { get; set; }
        public string EventName { get; set; }
        public string DatabaseName { get; set; }
        public string ObjectName { get; set; }
        public string TextData { get; set; }
        public string LoginName { get; set; }
    }
}
