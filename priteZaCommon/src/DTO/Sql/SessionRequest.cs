namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// A session of a server with its current request, blocking session and query.
    /// </summary>
    public class SessionRequest
    {
        public int SessionId { get; set; }
        public int RequestId { get; set; }
        public string BlockingSpid { get; set; }
        public string DbName { get; set; }
        public string Status { get; set; }
        public string Program { get; set; }
        public string User { get; set; }
        public string Command { get; set; }
        public string Query { get; set; }
        public string PlanHandle { get; set; }
        public string EstimatedPlan { get; set; }
    }
}
