namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// A server login with its roles and permissions.
    /// </summary>
    public class SqlRolePerm
    {
    }
}
