using System;

namespace priteZaCommon
{
    /// <summary>
    /// An object created, altered or dropped in a database, from the default trace.
    /// </summary>
    public class DefaultTraceSchema
    {
        public DateTime StartTime { get; set; }
        public string EventName { get; set; }
        public string DatabaseName { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string ApplicationName { get; set; }
    }
}
