using System;

namespace priteZaCommon
{
    public class FragmentIndexArgs : EventArgs
    {
    }
}
