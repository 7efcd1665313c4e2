/*
 * Manages recipients, recipient groups and server groups through connections that
 * TriggerDbFileLite hands out, and reads the monitored servers from conf.xml in the same data
 * folder. Instantiate must run before Instance is used, and each call replaces any earlier
 * instance. The recipient and recipient-group lists are cached, and every method that changes them
 * clears the cache, so the next Get reads the file again. Server-group methods always query the
 * file, and those that change a group or a server's membership raise ServerGroupsChanged after the
 * write. Groups link to their servers and users by name, so a rename must rewrite those links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dapper;

namespace priteZaCommon
{
    /// <summary>
    /// The service-wide store of alert recipients, recipient groups and server groups, kept in
    /// trig.db. One instance, built by Instantiate on the service's start.
    /// </summary>
    public class TriggerManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the assignment in Instantiate takes this lock; reads of Instance do not.
        /// </summary>
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// Stays null when the constructor could not open trig.db; the error is only logged, and
        /// every later call that uses this field then throws.
        /// </summary>
        private readonly TriggerDbFileLite _triggerDb;
        private readonly string _appDataFolder;
        /// <summary>
        /// Null means not read yet or out of date; the Get methods fill it on demand, and writers
        /// set it back to null.
        /// </summary>
        private List<Recipient> _recipients;
        private List<RecipientGroup> _recipientGroups;

        private TriggerManager(string appDataFolder)
        {
            _appDataFolder = appDataFolder;
            try
            {
                // The path is joined with a backslash, a Windows-style separator.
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
        /// Raised after a server group, or a server's membership of one, was added, changed or
        /// deleted.
        /// </summary>
        public event EventHandler ServerGroupsChanged;

        /// <summary>
        /// Builds the instance on the trig.db of the service's data folder.
        /// </summary>
        public static void Instantiate(string appDataFolder)
        {
            lock (_instanceLock)
            {
                // Handlers attached to an earlier instance's ServerGroupsChanged stay on that
                // instance and see no events from the new one.
                Instance = new TriggerManager(appDataFolder);
            }
        }

        #region Recipients

        /// <summary>
        /// The recipients; refreshFromDb reads trig.db again instead of the list last read.
        /// </summary>
        public async Task<List<Recipient>> GetRecipients(bool refreshFromDb)
        {
            // The cached list itself is returned, so a caller that changes it changes what later
            // calls see until the cache is cleared.
            if (refreshFromDb || _recipients == null)
            {
                using (var conn = _triggerDb.Open())
                {
                    // The column aliases match the Recipient property names for Dapper's mapping.
                    _recipients = (await conn.QueryAsync<Recipient>("SELECT id AS Id, email AS Email FROM recipients ORDER BY email")).ToList();
                }
            }
            return _recipients;
        }

        public void AddRecipient(Recipient recipient)
        {
            using (var conn = _triggerDb.Open())
            {
                // email is UNIQUE, so adding an existing address throws; the reset below is then
                // skipped and the cache is kept.
                conn.Execute("INSERT INTO recipients (email) VALUES (@Email)", recipient);
            }
            _recipients = null;
        }

        public void UpdateRecipient(Recipient recipient)
        {
            using (var conn = _triggerDb.Open())
            {
                conn.Execute("UPDATE recipients SET email = @Email WHERE id = @Id", recipient);
            }
            _recipients = null;
            // Recipient groups carry their own Recipient objects with emails, so that cache goes
            // stale too.
            _recipientGroups = null;
        }

        /// <summary>
        /// Deletes the recipient with this email address.
        /// </summary>
        public void DeleteRecipient(string email)
        {
            using (var conn = _triggerDb.Open())
            {
                // Memberships go first, found through the email, because the schema has no cascade
                // and the recipient row is still needed to find its id.
                conn.Execute("DELETE FROM recipient_group_members WHERE recipient_id IN (SELECT id FROM recipients WHERE email = @email)", new { email });
                conn.Execute("DELETE FROM recipients WHERE email = @email", new { email });
            }
            _recipients = null;
            _recipientGroups = null;
        }

        /// <summary>
        /// The recipient groups with their members; refreshFromDb reads trig.db again instead of
        /// the list last read.
        /// </summary>
        public async Task<List<RecipientGroup>> GetRecipientGroups(bool refreshFromDb)
        {
            if (refreshFromDb || _recipientGroups == null)
            {
                using (var conn = _triggerDb.Open())
                {
                    var groups = (await conn.QueryAsync<RecipientGroup>("SELECT id AS Id, name AS Name FROM recipient_groups ORDER BY name")).ToList();
                    foreach (var group in groups)
                    {
                        // One more query per group fills its members, ordered by email; a group
                        // without members gets an empty list.
                        group.Recipients = (await conn.QueryAsync<Recipient>(
                            "SELECT r.id AS Id, r.email AS Email FROM recipient_group_members m JOIN recipients r ON r.id = m.recipient_id WHERE m.group_id = @Id ORDER BY r.email",
                            group)).ToList();
                    }
                    // The cache is set only after every group has its members, so a failure midway
                    // leaves the old value.
                    _recipientGroups = groups;
                }
            }
            return _recipientGroups;
        }

        /// <summary>
        /// Adds the group and returns its new id.
        /// </summary>
        public async Task<int> AddRecipientGroupAsync(RecipientGroup group)
        {
            _recipientGroups = null;
            using (var conn = _triggerDb.Open())
            {
                // last_insert_rowid is read on the same connection in the same command, so it is
                // this insert's id, and the long is cast to int. A duplicate name throws, as name
                // is UNIQUE.
                return (int)await conn.ExecuteScalarAsync<long>("INSERT INTO recipient_groups (name) VALUES (@Name); SELECT last_insert_rowid();", group);
            }
        }

        public void UpdateRecipientGroup(RecipientGroup group)
        {
            using (var conn = _triggerDb.Open())
            {
                conn.Execute("UPDATE recipient_groups SET name = @Name WHERE id = @Id", group);
            }
            _recipientGroups = null;
        }

        /// <summary>
        /// Deletes the group with this name.
        /// </summary>
        public void DeleteRecipientGroup(string name)
        {
            using (var conn = _triggerDb.Open())
            {
                // Membership rows are removed first, while the group row still lets the name be
                // turned into an id.
                conn.Execute("DELETE FROM recipient_group_members WHERE group_id IN (SELECT id FROM recipient_groups WHERE name = @name)", new { name });
                conn.Execute("DELETE FROM recipient_groups WHERE name = @name", new { name });
            }
            _recipientGroups = null;
        }

        public void AddRecipientGroupMember(RecipientGroup group, Recipient recipient)
        {
            using (var conn = _triggerDb.Open())
            {
                // OR IGNORE with the (group_id, recipient_id) key makes adding an existing member
                // a no-op.
                conn.Execute("INSERT OR IGNORE INTO recipient_group_members (group_id, recipient_id) VALUES (@groupId, @recipientId)",
                    new { groupId = group.Id, recipientId = recipient.Id });
            }
            _recipientGroups = null;
        }

        public void DeleteRecipientGroupMember(int groupId, int recipientId)
        {
            using (var conn = _triggerDb.Open())
            {
                conn.Execute("DELETE FROM recipient_group_members WHERE group_id = @groupId AND recipient_id = @recipientId", new { groupId, recipientId });
            }
            _recipientGroups = null;
        }

        #endregion

        #region Server groups

        /// <summary>
        /// The servers listed in the service's conf.xml.
        /// </summary>
        public Task<List<ServerInstance>> GetInstances()
        {
            // The file is read synchronously, and the result is wrapped in a finished Task.
            XElement conf;
            using (var stream = File.OpenRead(_appDataFolder + "\\conf.xml"))
            {
                conf = XElement.Load(stream);
            }
            // Server elements at any depth count; a missing Name or Type attribute gives null, as
            // casting a null XAttribute to string does.
            return Task.FromResult(conf.Descendants("Server")
                .Select(x => new ServerInstance { instancename = (string)x.Attribute("Name"), instancetype = (string)x.Attribute("Type") })
                .OrderBy(x => x.instancename).ToList());
        }

        /// <summary>
        /// The server groups that these Windows principals belong to; every group when
        /// winPrincipals is null.
        /// </summary>
        public async Task<List<ServerGroup>> GetServerGroups(List<string> winPrincipals)
        {
            using (var conn = _triggerDb.Open())
            {
                if (winPrincipals == null)
                {
                    return (await conn.QueryAsync<ServerGroup>("SELECT id, name FROM server_groups ORDER BY name")).ToList();
                }
                // username is declared COLLATE NOCASE, so principals match in any case. DISTINCT
                // keeps a group once when several principals belong to it, and an empty list
                // matches nothing.
                return (await conn.QueryAsync<ServerGroup>(
                    "SELECT DISTINCT g.id, g.name FROM server_groups g JOIN server_group_users u ON u.groupname = g.name WHERE u.username IN @winPrincipals ORDER BY g.name",
                    new { winPrincipals })).ToList();
            }
        }

        /// <summary>
        /// Adds or renames the group and returns its id.
        /// </summary>
        public async Task<int> UpsertServerGroup(ServerGroup group)
        {
            int id;
            using (var conn = _triggerDb.Open())
            using (var tran = conn.BeginTransaction())
            {
                // The id decides between insert and rename: an id with no row, such as 0 for a new
                // group, takes the insert branch and gets a fresh id.
                string oldName = await conn.ExecuteScalarAsync<string>("SELECT name FROM server_groups WHERE id = @id", group, tran);
                if (oldName == null)
                {
                    id = (int)await conn.ExecuteScalarAsync<long>("INSERT INTO server_groups (name) VALUES (@name); SELECT last_insert_rowid();", group, tran);
                }
                else
                {
                    id = group.id;
                    // The name links three tables, so all three are rewritten inside the
                    // transaction and either every link moves or none does; renaming G1 to G2
                    // moves its servers and users to G2.
                    var rename = new { oldName, group.name };
                    await conn.ExecuteAsync("UPDATE server_groups SET name = @name WHERE name = @oldName", rename, tran);
                    await conn.ExecuteAsync("UPDATE server_group_instances SET groupname = @name WHERE groupname = @oldName", rename, tran);
                    await conn.ExecuteAsync("UPDATE server_group_users SET groupname = @name WHERE groupname = @oldName", rename, tran);
                }
                tran.Commit();
            }
            // Raised only after the commit, and before the id is returned.
            ServerGroupsChanged?.Invoke(this, EventArgs.Empty);
            return id;
        }

        /// <summary>
        /// Deletes the group with its servers' and users' memberships.
        /// </summary>
        public async Task DeleteServerGroup(ServerGroup group)
        {
            using (var conn = _triggerDb.Open())
            {
                // One command with three statements removes the links by the group's name before
                // removing the group itself.
                await conn.ExecuteAsync("DELETE FROM server_group_instances WHERE groupname = @name; DELETE FROM server_group_users WHERE groupname = @name; DELETE FROM server_groups WHERE name = @name", group);
            }
            ServerGroupsChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task<List<ServerGroupInstance>> GetServerGroupsInstances()
        {
            using (var conn = _triggerDb.Open())
            {
                return (await conn.QueryAsync<ServerGroupInstance>("SELECT id, groupname, instancename FROM server_group_instances ORDER BY groupname, instancename")).ToList();
            }
        }

        /// <summary>
        /// The name of the group that this server belongs to; empty when none.
        /// </summary>
        public async Task<string> GetServerGroupName(string serverName)
        {
            using (var conn = _triggerDb.Open())
            {
                // instancename is UNIQUE, so there is at most one row; no row gives null, which
                // becomes an empty string.
                return await conn.ExecuteScalarAsync<string>("SELECT groupname FROM server_group_instances WHERE instancename = @serverName", new { serverName }) ?? "";
            }
        }

        /// <summary>
        /// Puts the server in the group, out of any other (a server belongs to one group), and
        /// returns the membership's id.
        /// </summary>
        public async Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance)
        {
            int id;
            using (var conn = _triggerDb.Open())
            {
                // instancename is UNIQUE, so OR REPLACE deletes the server's old row in any group
                // and inserts a new one. For example, server S in G1 as row 4, added to G2, loses
                // row 4 and gets a new, higher id, since AUTOINCREMENT does not reuse ids.
                id = (int)await conn.ExecuteScalarAsync<long>("INSERT OR REPLACE INTO server_group_instances (groupname, instancename) VALUES (@groupname, @instancename); SELECT last_insert_rowid();", groupInstance);
            }
            ServerGroupsChanged?.Invoke(this, EventArgs.Empty);
            return id;
        }

        public async Task DeleteServerGroupInstance(ServerGroupInstance groupInstance)
        {
            using (var conn = _triggerDb.Open())
            {
                // Both the group and the server must match, so naming the wrong group deletes
                // nothing; the event is raised anyway.
                await conn.ExecuteAsync("DELETE FROM server_group_instances WHERE groupname = @groupname AND instancename = @instancename", groupInstance);
            }
            ServerGroupsChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task<List<ServerGroupUser>> GetServerGroupUsers()
        {
            using (var conn = _triggerDb.Open())
            {
                return (await conn.QueryAsync<ServerGroupUser>("SELECT id, groupname, username FROM server_group_users ORDER BY groupname, username")).ToList();
            }
        }

        public async Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName)
        {
            var groupUser = new ServerGroupUser { groupname = group.name, username = userName };
            using (var conn = _triggerDb.Open())
            {
                // (groupname, username) is UNIQUE regardless of case, so adding the same user
                // again throws; unlike the group and server methods, user changes raise no
                // ServerGroupsChanged.
                groupUser.id = (int)await conn.ExecuteScalarAsync<long>("INSERT INTO server_group_users (groupname, username) VALUES (@groupname, @username); SELECT last_insert_rowid();", groupUser);
            }
            return groupUser;
        }

        public async Task DeleteServerGroupUser(ServerGroupUser groupUser)
        {
            using (var conn = _triggerDb.Open())
            {
                // Deletes by id alone; the argument's other fields are not used.
                await conn.ExecuteAsync("DELETE FROM server_group_users WHERE id = @id", groupUser);
            }
        }

        #endregion
    }
}
