/*
 * Pairs a server refresh callback with an admin flag and the server group names this subscriber
 * may see.
 */
using priteZaCommon;
using System.Collections.Generic;

namespace quaviRel
{
	public class SecureSubscriber
	{
		public bool IsInAdminRole { get; set; }
		public List<string> AllowedServerGroups { get; set; } = new List<string>();
		public IServerRefreshCallBack ServerRefreshCallBack { get; set; }
		public SecureSubscriber(IServerRefreshCallBack callback, bool isAdmin, List<string> serverGroupNames = null)
		{
			ServerRefreshCallBack = callback;
			IsInAdminRole = isAdmin;
			// A null argument keeps the empty default list, so AllowedServerGroups starts
			// non-null.
			if (serverGroupNames != null)
			{
				AllowedServerGroups = serverGroupNames;
			}
		}
	}
}
