namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One operator of an execution plan.
    /// </summary>
    public class SqlExecutionPlanOperation
    {
    }
}
