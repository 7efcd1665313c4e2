using System.Collections.Generic;
using priteZaCommon;

namespace quaviRel
{
    public class SecureSubscriber
    {
        public bool IsInAdminRole { get; set; }
        public IServerRefreshCallBack ServerRefreshCallBack { get; set; }
        /// <summary>
        /// Starts empty, so a subscriber built without group names has an empty list, never null.
        /// </summary>
        public List<string> AllowedServerGroups { get; set; } = new List<string>();

        public SecureSubscriber(IServerRefreshCallBack callback, bool isAdmin, List<string> serverGroupNames = null)
        {
            ServerRefreshCallBack = callback;
            IsInAdminRole = isAdmin;
            if (serverGroupNames != null)
            {

                // The caller's list is kept by reference, so later changes to it apply to this
                // subscriber.
                AllowedServerGroups = serverGroupNames;
            }
        }
    }
}
