using System;

namespace priteZaCommon
{
    /// <summary>
    /// A security audit event of a database (login, user, role or permission change), from the
    /// default trace.
    /// </summary>
    public class DefaultTraceSecurity
    {
        public DateTime StartTime { get; set; }
        public string EventName { get; set; }
        public string DatabaseName { get; set; }
        public string LoginName { get; set; }
        public string TargetLoginName { get; set; }
        public string TargetUserName { get; set; }
        public string RoleName { get; set; }
        public string ObjectName { get; set; }
        public string HostName { get; set; }
        public string ApplicationName { get; set; }
        public bool Success { get; set; }
    }
}
