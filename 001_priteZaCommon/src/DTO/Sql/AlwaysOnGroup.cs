namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One Always On availability group of a server.
    /// </summary>
    public class AlwaysOnGroup
    {
    }
}
