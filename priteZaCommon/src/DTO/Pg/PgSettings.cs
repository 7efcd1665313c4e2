namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One setting of the PostgreSQL server, as pg_settings shows it to the monitoring login.
    /// </summary>
    public class PgSettings
    {
        public string Name { get; set; }
        public string Setting { get; set; }
        public string Unit { get; set; }
        public string Category { get; set; }
        public string ShortDesc { get; set; }
        public string Context { get; set; }
        public string VarType { get; set; }
        public string Source { get; set; }
        public string BootVal { get; set; }
        public string ResetVal { get; set; }
        public bool PendingRestart { get; set; }
    }
}
