namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One query from the plan cache with its statistics.
    /// </summary>
    public class SqlQuery
    {
    }
}
