namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One replica of an Always On availability group.
    /// </summary>
    public class AlwaysOnReplica
    {
    }
}
