/*
 * Manages local Windows accounts and groups: it reads the current user name, finds, creates,
 * deletes and validates local users, adds users to groups and checks their membership, and looks
 * up or creates groups. Lookups and creation of users return IUserSecurityPrincipal, groups return
 * IGroupSecurityPrincipal, and group members come back as the broader ISecurityPrincipal.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace Normevex.Core.Interfaces
{
    public interface ISecurityPrincipalManager
    {
        string GetCurrentUserName();
        IUserSecurityPrincipal FindLocalUser(string name);
        void DeleteLocalWindowsAccount(string userName);
        bool ValidateLocalUserCredentials(string userName, string password);
        IUserSecurityPrincipal CreateLocalWindowsAccount(string username, string password, string displayName, string description);
        void AddLocalUserToGroup(string groupName, string userName);
        bool IsLocalUserMemberOfGroup(string groupName, string userName);
        IList<ISecurityPrincipal> GetGroupMembers(string groupName);
        IGroupSecurityPrincipal GetGroup(string groupName);
        IGroupSecurityPrincipal CreateLocalGroup(string groupName, string groupDescription);
    }
}
