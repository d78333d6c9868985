using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Manages the local Windows accounts and groups of this machine through its WinNT directory.
    /// Failures are logged and give null, false or nothing (a failing delete throws to the
    /// caller); where the machine has no WinNT directory, no account or group is found.
    /// </summary>
    public class WindowsSecurityPrincipalManager : ISecurityPrincipalManager
    {
        private const int PasswordCannotChange = 0x40;
        private const int PasswordNeverExpires = 0x10000;

        private static string MachinePath => "WinNT://" + Environment.MachineName;

        private static DirectoryEntry Machine()
        {
            return new DirectoryEntry(MachinePath + ",computer");
        }

        /// <summary>
        /// The machine's "user" or "group" entry of that name; null when there is none.
        /// </summary>
        private static DirectoryEntry Find(string name, string schemaClass)
        {
            try
            {
                using (var machine = Machine())
                {
                    return machine.Children.Find(name, schemaClass);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to find " + schemaClass + ": " + name);
                return null;
            }
        }

        public string GetCurrentUserName()
        {
            return Thread.CurrentPrincipal.Identity.Name;
        }

        public IUserSecurityPrincipal FindLocalUser(string name)
        {
            return (IUserSecurityPrincipal)WindowsSecurityPrincipal.From(Find(name, "user"));
        }

        /// <summary>
        /// Missing users are ignored.
        /// </summary>
        public void DeleteLocalWindowsAccount(string userName)
        {
            var user = Find(userName, "user");
            if (user != null)
            {
                using (var machine = Machine())
                {
                    machine.Children.Remove(user);
                }
            }
        }

        /// <summary>
        /// The user's entry binds only with the right password.
        /// </summary>
        public bool ValidateLocalUserCredentials(string userName, string password)
        {
            var result = false;
            try
            {
                using (var user = new DirectoryEntry(MachinePath + "/" + userName + ",user", userName, password))
                {
                    result = user.NativeObject != null;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to validate user credentials");
            }
            return result;
        }

        /// <summary>
        /// The account is fixed: users cannot change the password and it never expires.
        /// </summary>
        public IUserSecurityPrincipal CreateLocalWindowsAccount(string username, string password, string displayName, string description)
        {
            DirectoryEntry user = null;
            try
            {
                using (var machine = Machine())
                {
                    user = machine.Children.Add(username, "user");
                    user.Invoke("SetPassword", password);
                    user.Properties["FullName"].Value = displayName;
                    user.Properties["Description"].Value = description;
                    user.Properties["UserFlags"].Value = PasswordCannotChange | PasswordNeverExpires;
                    user.CommitChanges();
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to create local windows account");
                user = null;
            }
            return (IUserSecurityPrincipal)WindowsSecurityPrincipal.From(user);
        }

        public void AddLocalUserToGroup(string groupName, string userName)
        {
            try
            {
                Find(groupName, "group").Invoke("Add", Find(userName, "user").Path);
            }
            catch (Exception e)
            {
                e.Log("Failed to add member to group: " + groupName);
            }
        }

        public bool IsLocalUserMemberOfGroup(string groupName, string userName)
        {
            var group = Find(groupName, "group");
            var user = Find(userName, "user");
            try
            {
                return group != null && user != null && (bool)group.Invoke("IsMember", user.Path);
            }
            catch (Exception e)
            {
                e.Log("Failed to find member of group: " + groupName);
                return false;
            }
        }

        public IList<ISecurityPrincipal> GetGroupMembers(string groupName)
        {
            var group = (WindowsGroupSecurityPrincipal)GetGroup(groupName);
            return group == null ? new List<ISecurityPrincipal>() : group.GetMembers(false).ToList();
        }

        public IGroupSecurityPrincipal GetGroup(string groupName)
        {
            return (IGroupSecurityPrincipal)WindowsSecurityPrincipal.From(Find(groupName, "group"));
        }

        /// <summary>
        /// Creating a group that already exists fails on commit; the error is logged and the
        /// uncommitted group is still returned.
        /// </summary>
        public IGroupSecurityPrincipal CreateLocalGroup(string groupName, string groupDescription)
        {
            DirectoryEntry group = null;
            try
            {
                using (var machine = Machine())
                {
                    group = machine.Children.Add(groupName, "group");
                    group.Properties["Description"].Value = groupDescription;
                    group.CommitChanges();
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to create local group: " + groupName);
            }
            return (IGroupSecurityPrincipal)WindowsSecurityPrincipal.From(group);
        }
    }

    /// <summary>
    /// A Windows user or group; an identity matches it by SID.
    /// </summary>
    public class WindowsSecurityPrincipal : ISecurityPrincipal
    {
        protected readonly DirectoryEntry Entry;

        protected WindowsSecurityPrincipal(DirectoryEntry entry)
        {
            Entry = entry;
        }

        /// <summary>
        /// Wraps an entry as a group or a user; null stays null.
        /// </summary>
        public static ISecurityPrincipal From(DirectoryEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            return string.Equals(entry.SchemaClassName, "group", StringComparison.OrdinalIgnoreCase) ? new WindowsGroupSecurityPrincipal(entry) : new WindowsUserSecurityPrincipal(entry);
        }

        public string Name => Entry.Name;

        public bool Matches(WindowsIdentity identity)
        {
            return identity != null && Entry.Properties["objectSid"].Value is byte[] sid && new SecurityIdentifier(sid, 0) == identity.User;
        }
    }

    public class WindowsUserSecurityPrincipal : WindowsSecurityPrincipal, IUserSecurityPrincipal
    {
        public WindowsUserSecurityPrincipal(DirectoryEntry user) : base(user)
        {
        }
    }

    public class WindowsGroupSecurityPrincipal : WindowsSecurityPrincipal, IGroupSecurityPrincipal
    {
        public WindowsGroupSecurityPrincipal(DirectoryEntry group) : base(group)
        {
        }

        /// <summary>
        /// Recursive: the members of member groups stand in their group's place.
        /// </summary>
        public IEnumerable<ISecurityPrincipal> GetMembers(bool recursive)
        {
            var members = new List<ISecurityPrincipal>();
            try
            {
                foreach (var member in ((IEnumerable)Entry.Invoke("Members")).Cast<object>().Select(m => From(new DirectoryEntry(m))))
                {
                    members.AddRange(recursive && member is WindowsGroupSecurityPrincipal group ? group.GetMembers(true) : new[] { member });
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to get group members: " + Name);
            }
            return members;
        }
    }
}
