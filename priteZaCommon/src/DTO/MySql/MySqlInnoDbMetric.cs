namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// One enabled InnoDB counter of information_schema.INNODB_METRICS (the query names its
    /// columns as these properties).
    /// </summary>
    public class MySqlInnoDbMetric
    {
        public string Name { get; set; }
        public string Subsystem { get; set; }
        public long Count { get; set; }
        public string Type { get; set; }
        public string Comment { get; set; }
    }
}
