namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// Server-wide metrics of the MySQL or MariaDB server from its last sample.
    /// </summary>
    public class MySqlMetrics
    {
    }
}
