namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One database of an Always On availability group.
    /// </summary>
    public class AlwaysOnDatabase
    {
    }
}
