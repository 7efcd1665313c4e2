namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// One row of the server's global status variables (SHOW GLOBAL STATUS).
    /// </summary>
    public class MySqlStatusVariable
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
