using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Manages the local Windows accounts and groups of this machine through AccountSettings.
    /// </summary>
    public class WindowsSecurityPrincipalManager : ISecurityPrincipalManager
    {
        private readonly AccountSettings accounts = new AccountSettings();

        public string GetCurrentUserName()
        {
            return accounts.GetCurrentUserName();
        }

        public IUserSecurityPrincipal FindLocalUser(string name)
        {
            return (IUserSecurityPrincipal)WindowsSecurityPrincipal.From(accounts.FindLocalUser(name));
        }

        public void DeleteLocalWindowsAccount(string userName)
        {
            accounts.DeleteLocalWindowsAccount(userName);
        }

        public bool ValidateLocalUserCredentials(string userName, string password)
        {
            return accounts.ValidateLocalUserCredentials(userName, password);
        }

        public IUserSecurityPrincipal CreateLocalWindowsAccount(string username, string password, string displayName, string description)
        {
            return (IUserSecurityPrincipal)WindowsSecurityPrincipal.From(accounts.CreateLocalWindowsAccount(username, password, displayName, description));
        }

        public void AddLocalUserToGroup(string groupName, string userName)
        {
            accounts.AddLocalUserToGroup(groupName, userName);
        }

        public bool IsLocalUserMemberOfGroup(string groupName, string userName)
        {
            return accounts.IsLocalUserMemberOfGroup(groupName, userName);
        }

        public IList<ISecurityPrincipal> GetGroupMembers(string groupName)
        {
            return accounts.GetGroupMembers(groupName).Select(WindowsSecurityPrincipal.From).ToList();
        }

        public IGroupSecurityPrincipal GetGroup(string groupName)
        {
            return (IGroupSecurityPrincipal)WindowsSecurityPrincipal.From(accounts.GetGroup(groupName));
        }

        public IGroupSecurityPrincipal CreateLocalGroup(string groupName, string groupDescription)
        {
            return (IGroupSecurityPrincipal)WindowsSecurityPrincipal.From(accounts.CreateLocalGroup(groupName, groupDescription));
        }
    }

    /// <summary>
    /// A Windows user or group; an identity matches it by SID.
    /// </summary>
    public class WindowsSecurityPrincipal : ISecurityPrincipal
    {
        protected readonly Principal Principal;

        protected WindowsSecurityPrincipal(Principal principal)
        {
            Principal = principal;
        }

        /// <summary>
        /// Wraps a principal as a group or a user; null stays null.
        /// </summary>
        public static ISecurityPrincipal From(Principal principal)
        {
            if (principal == null)
            {
                return null;
            }
            return principal is GroupPrincipal group ? new WindowsGroupSecurityPrincipal(group) : (ISecurityPrincipal)new WindowsUserSecurityPrincipal(principal);
        }

        public string Name => Principal.Name;

        public bool Matches(WindowsIdentity identity)
        {
            return identity != null && Principal.Sid == identity.User;
        }
    }

    public class WindowsUserSecurityPrincipal : WindowsSecurityPrincipal, IUserSecurityPrincipal
    {
        public WindowsUserSecurityPrincipal(Principal user) : base(user)
        {
        }
    }

    public class WindowsGroupSecurityPrincipal : WindowsSecurityPrincipal, IGroupSecurityPrincipal
    {
        public WindowsGroupSecurityPrincipal(GroupPrincipal group) : base(group)
        {
        }

        public IEnumerable<ISecurityPrincipal> GetMembers(bool recursive)
        {
            return ((GroupPrincipal)Principal).GetMembers(recursive).Select(From).ToList();
        }
    }
}
