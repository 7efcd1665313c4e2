namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One Always On availability group of a server.
    /// </summary>
    public class AlwaysOnGroup
    {
        public string GroupName { get; set; }
        public string PrimaryReplica { get; set; }
        public string SynchronizationHealth { get; set; }
    }
}
