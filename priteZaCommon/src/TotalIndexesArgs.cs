using System;

namespace priteZaCommon
{
    /// <summary>
    /// The number of indexes the index manager now knows of.
    /// </summary>
    public class TotalIndexesArgs : EventArgs
    {
        public int TotalIndexes { get; set; }
    }
}
