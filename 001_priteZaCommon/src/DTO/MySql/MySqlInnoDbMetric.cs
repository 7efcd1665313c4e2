namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// One InnoDB counter of information_schema.INNODB_METRICS.
    /// </summary>
    public class MySqlInnoDbMetric
    {
    }
}
