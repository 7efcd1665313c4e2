/*
 * Carries one vacuum's progress. The table is named only by its relation OID in RelId, and the
 * block counts show how far the heap scan has come.
 */
namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One running vacuum's row of pg_stat_progress_vacuum.
    /// </summary>
    public class PgStatProgressVacuum
    {
        public int Pid { get; set; }
        public string DatName { get; set; }
        public long RelId { get; set; }
        public string Phase { get; set; }
        public long HeapBlksTotal { get; set; }
        public long HeapBlksScanned { get; set; }
        public long HeapBlksVacuumed { get; set; }
        public long IndexVacuumCount { get; set; }
    }
}
