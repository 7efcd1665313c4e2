namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// One database (schema) of the MySQL or MariaDB server, with the sizes of its tables from
    /// information_schema (the query names its columns as these properties).
    /// </summary>
    public class MySqlSysDatabase
    {
        public string Name { get; set; }
        public string CharacterSet { get; set; }
        public long TableCount { get; set; }
        public long DataBytes { get; set; }
        public long IndexBytes { get; set; }
    }
}
