using System;

namespace priteZaCommon.Model
{
    /// <summary>
    /// An extended event raised on a server, passed on to the clients.
    /// </summary>
    public class ExEvent
    {
        public string ServerName { get; set; }
        public string SessionName { get; set; }
        public string Name { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// In microseconds; null when the event carries no duration.
        /// </summary>
        public long? Duration { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string BatchText { get; set; }
    }
}
