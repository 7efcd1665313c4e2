namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// A request running on a server: its command, query text, user and estimated plan.
    /// </summary>
    public class Request
    {
        public string Command { get; set; }
        public string Query { get; set; }
        public string User { get; set; }
        public string EstimatedPlan { get; set; }
    }
}
