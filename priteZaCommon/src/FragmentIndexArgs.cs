using System;

namespace priteZaCommon
{
    /// <summary>
    /// An index that the index manager has analysed or moved on in its processing.
    /// </summary>
    public class FragmentIndexArgs : EventArgs
    {
        public FragmentIndex Index { get; set; }
    }
}
