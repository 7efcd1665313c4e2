namespace priteZaCommon
{
    /// <summary>
    /// An extended events session defined on a server.
    /// </summary>
    public class ExEventSession
    {
        public string Name { get; set; }
        public bool IsRunning { get; set; }

        /// <summary>
        /// True while the service reads the session's events and passes them on.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Events that carry a duration shorter than this are not passed on; 0 passes every event.
        /// </summary>
        public long MinDurationMicroseconds { get; set; }
    }
}
