namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One extension installed in the maintenance database (pg_extension).
    /// </summary>
    public class PgExtension
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
