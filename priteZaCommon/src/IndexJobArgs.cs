using System;

namespace priteZaCommon
{
    /// <summary>
    /// An index maintenance job whose status changed or whose history was loaded.
    /// </summary>
    public class IndexJobArgs : EventArgs
    {
        public IndexJob Job { get; set; }
    }
}
