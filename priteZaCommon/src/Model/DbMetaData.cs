using System;

namespace priteZaCommon.Model
{
    /// <summary>
    /// The summary of one database of a SQL Server: state, settings, size and last backups.
    /// </summary>
    public class DbMetaData
    {
        public int DatabaseId { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
        public string RecoveryModel { get; set; }
        public int CompatibilityLevel { get; set; }
        public string Collation { get; set; }
        public DateTime CreateDate { get; set; }
        public decimal DataSizeMb { get; set; }
        public decimal LogSizeMb { get; set; }
        public decimal LogUsedPc { get; set; }
        public DateTime? LastFullBackup { get; set; }
        public DateTime? LastLogBackup { get; set; }
        public bool IsQueryStoreOn { get; set; }
    }
}
