/*
 * Event argument type whose only payload is one public, settable AzureServerVM field.
 */
using System;
using priteZaCommon.Vm.Azure;

namespace quaviRel
{
    public class AzureServerRegeristeredEventArgs : EventArgs
    {
        public AzureServerVM AzureServerVm;
    }
}
