using System;

namespace priteZaCommon
{
    public class TotalIndexesArgs : EventArgs
    {
    }
}
