namespace priteZaCommon
{
    /// <summary>
    /// One operator of a running query with its live progress, from sys.dm_exec_query_profiles.
    /// </summary>
    public class LiveQueryNode
    {
    }
}
