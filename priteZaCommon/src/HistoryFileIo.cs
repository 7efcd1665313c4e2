using System;

namespace priteZaCommon
{
    /// <summary>
    /// The I/O of one database file at one sample, with the drive (e.g. "C:") holding the file.
    /// </summary>
    public class HistoryFileIo
    {
        public DateTime SampleTime { get; set; }
        public string Drive { get; set; }
        public int DbId { get; set; }
        public int Id { get; set; }
        public long NumOfReads { get; set; }
        public long NumOfWrites { get; set; }
        public long IoReadStallMs { get; set; }
        public long IoWriteStallMs { get; set; }
    }
}
