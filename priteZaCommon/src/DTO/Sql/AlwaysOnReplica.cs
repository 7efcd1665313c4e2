namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One replica of an Always On availability group.
    /// </summary>
    public class AlwaysOnReplica
    {
        public string GroupName { get; set; }
        public string ReplicaServerName { get; set; }
        public string Role { get; set; }
        public string AvailabilityMode { get; set; }
        public string FailoverMode { get; set; }
        public string ConnectedState { get; set; }
        public string SynchronizationHealth { get; set; }
    }
}
