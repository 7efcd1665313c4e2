namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One session request in short form: session, blocking session, database, request, status
    /// and program. Sent instead of SessionRequest when no client looks at session details.
    /// </summary>
    public class BasicRequest
    {
        public int SId { get; set; }
        public string BlId { get; set; }
        public string Db { get; set; }
        public int RId { get; set; }
        public string St { get; set; }
        public string Pr { get; set; }
    }
}
