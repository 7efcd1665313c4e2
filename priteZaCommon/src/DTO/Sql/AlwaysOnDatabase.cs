namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One database of an Always On availability group.
    /// </summary>
    public class AlwaysOnDatabase
    {
        public string GroupName { get; set; }
        public string ReplicaServerName { get; set; }
        public string DatabaseName { get; set; }
        public string SynchronizationState { get; set; }
        public bool IsSuspended { get; set; }
        public long? LogSendQueueKb { get; set; }
        public long? RedoQueueKb { get; set; }
    }
}
