using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon
{
    /// <summary>
    /// The service-wide store of alert recipients, recipient groups and server groups, kept in
    /// trig.db. One instance, built by Instantiate on the service's start.
    /// </summary>
    public class TriggerManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly object _instanceLock = new object();

        private readonly TriggerDbFileLite _triggerDb;

        private TriggerManager(string appDataFolder)
        {
            try
            {
                _triggerDb = new TriggerDbFileLite(appDataFolder + "\\trig.db");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not open the trigger file in " + appDataFolder);
            }
        }

        /// <summary>
        /// The instance built by the last Instantiate, or null before it.
        /// </summary>
        public static TriggerManager Instance { get; private set; }

        /// <summary>
        /// Builds the instance on the trig.db of the service's data folder.
        /// </summary>
        public static void Instantiate(string appDataFolder)
        {
            lock (_instanceLock)
            {
                Instance = new TriggerManager(appDataFolder);
            }
        }

        #region Recipients

        /// <summary>
        /// The recipients; refreshFromDb reads trig.db again instead of the list last read.
        /// </summary>
        public Task<List<Recipient>> GetRecipients(bool refreshFromDb)
        {
            throw new NotImplementedException();
        }

        public void AddRecipient(Recipient recipient)
        {
            throw new NotImplementedException();
        }

        public void UpdateRecipient(Recipient recipient)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the recipient with this email address.
        /// </summary>
        public void DeleteRecipient(string email)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The recipient groups; refreshFromDb reads trig.db again instead of the list last read.
        /// </summary>
        public Task<List<RecipientGroup>> GetRecipientGroups(bool refreshFromDb)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds the group and returns its new id.
        /// </summary>
        public Task<int> AddRecipientGroupAsync(RecipientGroup group)
        {
            throw new NotImplementedException();
        }

        public void UpdateRecipientGroup(RecipientGroup group)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the group with this name.
        /// </summary>
        public void DeleteRecipientGroup(string name)
        {
            throw new NotImplementedException();
        }

        public void AddRecipientGroupMember(RecipientGroup group, Recipient recipient)
        {
            throw new NotImplementedException();
        }

        public void DeleteRecipientGroupMember(int groupId, int recipientId)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Server groups

        public Task<List<ServerInstance>> GetInstances()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The server groups that these Windows principals belong to.
        /// </summary>
        public Task<List<ServerGroup>> GetServerGroups(List<string> winPrincipals)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds or renames the group and returns its id.
        /// </summary>
        public Task<int> UpsertServerGroup(ServerGroup group)
        {
            throw new NotImplementedException();
        }

        public Task DeleteServerGroup(ServerGroup group)
        {
            throw new NotImplementedException();
        }

        public Task<List<ServerGroupInstance>> GetServerGroupsInstances()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The name of the group that this server belongs to.
        /// </summary>
        public Task<string> GetServerGroupName(string serverName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds the server to the group and returns the membership's id.
        /// </summary>
        public Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance)
        {
            throw new NotImplementedException();
        }

        public Task DeleteServerGroupInstance(ServerGroupInstance groupInstance)
        {
            throw new NotImplementedException();
        }

        public Task<List<ServerGroupUser>> GetServerGroupUsers()
        {
            throw new NotImplementedException();
        }

        public Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName)
        {
            throw new NotImplementedException();
        }

        public Task DeleteServerGroupUser(ServerGroupUser groupUser)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
