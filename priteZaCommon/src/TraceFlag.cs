namespace priteZaCommon
{
    /// <summary>
    /// One trace flag of a server and where it is on, from DBCC TRACESTATUS.
    /// </summary>
    public class TraceFlag
    {
        public long flag { get; set; }
        public long status { get; set; }
        public long global { get; set; }
        public long session { get; set; }
    }
}
