namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// A monitored Azure SQL logical server and its databases.
    /// </summary>
    public class AzureServer : Server
    {
    }
}
