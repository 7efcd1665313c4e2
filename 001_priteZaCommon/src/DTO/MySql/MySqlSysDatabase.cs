namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// One database (schema) of the MySQL or MariaDB server.
    /// </summary>
    public class MySqlSysDatabase
    {
    }
}
