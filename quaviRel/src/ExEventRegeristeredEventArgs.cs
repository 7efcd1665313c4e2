/*
 * Event argument type whose only payload is one public, settable ExEvent field.
 */
using System;
using priteZaCommon.Model;

namespace quaviRel
{
    public class ExEventRegeristeredEventArgs : EventArgs
    {
        public ExEvent ExEvent;
    }
}
