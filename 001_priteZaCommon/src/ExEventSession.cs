namespace priteZaCommon
{
    /// <summary>
    /// An extended events session defined on a server.
    /// </summary>
    public class ExEventSession
    {
        public string Name { get; set; }
    }
}
