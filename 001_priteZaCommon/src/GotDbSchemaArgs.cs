using System;

namespace priteZaCommon
{
    public class GotDbSchemaArgs : EventArgs
    {
    }
}
