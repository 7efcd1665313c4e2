namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// The sessions waiting on one wait event at the sample.
    /// </summary>
    public class PgWait
    {
        public string WaitEventType { get; set; }
        public string WaitEvent { get; set; }
        public int Sessions { get; set; }
    }
}
