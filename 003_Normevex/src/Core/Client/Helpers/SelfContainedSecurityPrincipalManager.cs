using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Keeps its own users and groups instead of the machine's Windows accounts; passwords are
    /// held only as salted hashes. Names compare case-insensitively, as Windows account names do.
    /// </summary>
    public class SelfContainedSecurityPrincipalManager : ISecurityPrincipalManager
    {
        private readonly object _lock = new object();
        private readonly IDictionary<string, SelfContainedUser> users = new Dictionary<string, SelfContainedUser>(StringComparer.OrdinalIgnoreCase);
        private readonly IDictionary<string, SelfContainedGroup> groups = new Dictionary<string, SelfContainedGroup>(StringComparer.OrdinalIgnoreCase);

        public string GetCurrentUserName()
        {
            return Thread.CurrentPrincipal.Identity.Name;
        }

        public IUserSecurityPrincipal FindLocalUser(string name)
        {
            lock (_lock)
            {
                return users.TryGetValue(name, out var user) ? user : null;
            }
        }

        /// <summary>
        /// Removes the user and its group memberships; an unknown user is ignored.
        /// </summary>
        public void DeleteLocalWindowsAccount(string userName)
        {
            lock (_lock)
            {
                if (users.TryGetValue(userName, out var user))
                {
                    users.Remove(userName);
                    foreach (var group in groups.Values)
                    {
                        group.Members.Remove(user);
                    }
                }
            }
        }

        public bool ValidateLocalUserCredentials(string userName, string password)
        {
            lock (_lock)
            {
                return users.TryGetValue(userName, out var user) && user.PasswordHash == Hash(user.Salt, password);
            }
        }

        /// <summary>
        /// Returns null when the user already exists.
        /// </summary>
        public IUserSecurityPrincipal CreateLocalWindowsAccount(string username, string password, string displayName, string description)
        {
            lock (_lock)
            {
                if (users.ContainsKey(username))
                {
                    Log.AtError("Failed to create user, it already exists: " + username);
                    return null;
                }
                var salt = Guid.NewGuid().ToString("N");
                var user = new SelfContainedUser(username, salt, Hash(salt, password));
                users[username] = user;
                return user;
            }
        }

        /// <summary>
        /// A missing group or user is only logged, as the Windows manager does.
        /// </summary>
        public void AddLocalUserToGroup(string groupName, string userName)
        {
            lock (_lock)
            {
                if (groups.TryGetValue(groupName, out var group) && users.TryGetValue(userName, out var user))
                {
                    if (!group.Members.Contains(user))
                    {
                        group.Members.Add(user);
                    }
                }
                else
                {
                    Log.AtError("Failed to add member to group: " + groupName);
                }
            }
        }

        public bool IsLocalUserMemberOfGroup(string groupName, string userName)
        {
            lock (_lock)
            {
                return groups.TryGetValue(groupName, out var group) && group.Members.Any(m => string.Equals(m.Name, userName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Empty for a missing group.
        /// </summary>
        public IList<ISecurityPrincipal> GetGroupMembers(string groupName)
        {
            lock (_lock)
            {
                return groups.TryGetValue(groupName, out var group) ? group.Members.ToList() : new List<ISecurityPrincipal>();
            }
        }

        public IGroupSecurityPrincipal GetGroup(string groupName)
        {
            lock (_lock)
            {
                return groups.TryGetValue(groupName, out var group) ? group : null;
            }
        }

        /// <summary>
        /// Returns the existing group when the name is taken.
        /// </summary>
        public IGroupSecurityPrincipal CreateLocalGroup(string groupName, string groupDescription)
        {
            lock (_lock)
            {
                if (!groups.TryGetValue(groupName, out var group))
                {
                    groups[groupName] = group = new SelfContainedGroup(groupName);
                }
                return group;
            }
        }

        private static string Hash(string salt, string password)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
            }
        }

        /// <summary>
        /// An identity matches a principal by its account name, with or without the machine or
        /// domain in front ("MACHINE\user" matches "user").
        /// </summary>
        private static bool NameMatches(string name, WindowsIdentity identity)
        {
            if (identity == null || identity.Name == null)
            {
                return false;
            }
            var accountName = identity.Name.Substring(identity.Name.LastIndexOf('\\') + 1);
            return string.Equals(accountName, name, StringComparison.OrdinalIgnoreCase);
        }

        private class SelfContainedUser : IUserSecurityPrincipal
        {
            public SelfContainedUser(string name, string salt, string passwordHash)
            {
                Name = name;
                Salt = salt;
                PasswordHash = passwordHash;
            }

            public string Name { get; }
            public string Salt { get; }
            public string PasswordHash { get; }

            public bool Matches(WindowsIdentity identity)
            {
                return NameMatches(Name, identity);
            }
        }

        private class SelfContainedGroup : IGroupSecurityPrincipal
        {
            public SelfContainedGroup(string name)
            {
                Name = name;
            }

            public string Name { get; }
            public IList<ISecurityPrincipal> Members { get; } = new List<ISecurityPrincipal>();

            public bool Matches(WindowsIdentity identity)
            {
                return NameMatches(Name, identity);
            }

            /// <summary>
            /// Groups hold only users here, so recursive gives the same members.
            /// </summary>
            public IEnumerable<ISecurityPrincipal> GetMembers(bool recursive)
            {
                return Members.ToList();
            }
        }
    }
}
