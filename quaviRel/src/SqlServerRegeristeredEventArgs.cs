/*
 * Event argument type whose only payload is one public, settable SqlServerVM field.
 */
using System;
using priteZaCommon.Vm.Sql;

namespace quaviRel
{
    public class SqlServerRegeristeredEventArgs : EventArgs
    {
        public SqlServerVM SqlServerVm;
    }
}
