using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One table of a database with its row count and space.
    /// </summary>
    public class DbTable
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public long RowCount { get; set; }
        public decimal TotalSpaceMb { get; set; }
        public decimal UsedSpaceMb { get; set; }
        public decimal DataSpaceMb { get; set; }
        public decimal IndexSpaceMb { get; set; }
        public int PartitionCount { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ModifyDate { get; set; }
    }
}
