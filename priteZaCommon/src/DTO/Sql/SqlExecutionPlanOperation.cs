/*
 * Carries one operator of a plan. Operators link into the plan tree through NodeId and
 * ParentNodeId.
 */
namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One operator (RelOp) of an execution plan with its estimates.
    /// </summary>
    public class SqlExecutionPlanOperation
    {
        public int NodeId { get; set; }
        /// <summary>
        /// Null marks an operator without a parent.
        /// </summary>
        public int? ParentNodeId { get; set; }
        public string PhysicalOp { get; set; }
        public string LogicalOp { get; set; }
        public string ObjectName { get; set; }
        public double EstimateRows { get; set; }
        public double EstimateIO { get; set; }
        public double EstimateCpu { get; set; }
        public double EstimatedTotalSubtreeCost { get; set; }
        /// <summary>
        /// Null when the plan holds estimates only, with no runtime counts.
        /// </summary>
        public long? ActualRows { get; set; }
        public long? ActualExecutions { get; set; }
    }
}
