/*
 * Event argument type whose only payload is one public, settable MySqlServerVm field.
 */
using System;
using priteZaCommon.Vm.MySql;

namespace quaviRel
{
    public class MySqlServerRegeristeredEventArgs : EventArgs
    {
        public MySqlServerVm MySqlServerVm;
    }
}
