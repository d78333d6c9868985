/*
 * Declares Windows account management over System.DirectoryServices.AccountManagement: finding,
 * creating, deleting and validating local users, reading and creating groups, and adding, removing
 * and checking group membership.
 */
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Normevex.Core.Interfaces {
    public interface IUserAccount {
        string GetCurrentUserName();
        UserPrincipal FindUserByAccountName( string name );
        UserPrincipal FindUserBySid( string sid );
        UserPrincipal FindLocalUser( string name );
        void DeleteLocalWindowsAccount( string userName );
        bool ValidateLocalUserCredentials( string userName, string password );
        UserPrincipal CreateLocalWindowsAccount( string username, string password, string displayName, string description );
        /// <summary>
        /// Group membership methods come in pairs: domain accounts are identified by
        /// SecurityIdentifier, local users by account name.
        /// </summary>
        void AddDomainAccountToGroup( string groupName, SecurityIdentifier sid );
        void AddLocalUserToGroup( string groupName, string userName );
        void RemoveDomainAccountFromGroup( string groupName, SecurityIdentifier sid );
        void RemoveLocalUserFromGroup( string groupName, string userName );
        bool IsDomainAccountMemberOfGroup( string groupName, SecurityIdentifier sid );
        bool IsLocalUserMemberOfGroup( string groupName, string userName );
        IList<Principal> GetGroupMembers( string groupName );
        GroupPrincipal GetGroup( string groupName );
        GroupPrincipal CreateLocalGroup( string groupName, string groupDescription );
        /// <summary>
        /// Unlike the other methods, this takes a host name and returns a SecurityIdentifier rather
        /// than a principal.
        /// </summary>
        SecurityIdentifier GetRemoteLocalGroup( string hostName, string groupName );
    }
}
