/*
 * Event argument type whose only payload is one public, settable PgServerVm field.
 */
using System;
using priteZaCommon.Vm.Pg;

namespace quaviRel
{
    public class PgServerRegeristeredEventArgs : EventArgs
    {
        public PgServerVm PgServerVm;
    }
}
