namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// The buffer pool pages that one object of a database holds.
    /// </summary>
    public class Buffer
    {
    }
}
