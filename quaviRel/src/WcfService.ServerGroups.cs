using System;
using System.Linq;
using priteZaCommon.Vm;

namespace quaviRel
{
    public partial class WcfService
    {
        /// <summary>
        /// Gives each monitored server the name of the server group that trig.db puts it in (the
        /// name its status responses carry to the subscribers' group filter), and keeps it in
        /// conf.xml.
        /// </summary>
        private void TriggerManager_ServerGroupsChanged(object sender, EventArgs e)
        {
            try
            {
                var groupInstances = _TriggerManager.GetServerGroupsInstances().Result;
                foreach (var serverVm in _winService.ServerVmsList.OfType<AbstractServerVm>().ToList())
                {
                    string groupName = groupInstances.Where(x => x.instancename == serverVm.Name).Select(x => x.groupname).FirstOrDefault() ?? "";
                    if (serverVm.ServerGroupName == groupName)
                        continue;
                    serverVm.ServerGroupName = groupName;
                    WriteServersFileAttribute(serverVm.Name, serverVm.InstanceType.ToString(), "ServerGroup", groupName);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
    }
}
