using System;

namespace priteZaCommon
{
    public class IndexJobArgs : EventArgs
    {
        public IndexJob Job { get; set; }
    }
}
