/*
 * Manages Windows accounts and groups through System.DirectoryServices.AccountManagement. It finds
 * users on the domain or the local machine, creates and deletes local users, checks local
 * credentials, and creates, queries and edits local groups; it also reads a group SID from a
 * remote host through the WinNT directory provider. Every lookup or change builds its own context,
 * so no state is kept between calls. Adding, removing and membership checks share one pattern:
 * GetGroup finds the group on the local machine, then a delegate finds the user, either a domain
 * account by SID or a local account by name. Most methods log exceptions and return null, false,
 * an empty list or nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.DirectoryServices;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Normevex.Core.Client.Helpers
{
    public class AccountSettings : IUserAccount
    {
        public AccountSettings()
        {
 
        }

        /// <summary>
        /// Looks the identity up in a new context of the given type, domain or machine. A lookup
        /// that throws is logged and reported as null, the same as an identity that isn't there, so
        /// callers can't tell the two apart.
        /// </summary>
        private UserPrincipal FindUser(ContextType contextType, IdentityType identityType, String item)
        {
            UserPrincipal user = null;
            try
            {
                var principalContext = new PrincipalContext(contextType);
                user = UserPrincipal.FindByIdentity(principalContext, identityType, item);
            }
            catch (Exception e)
            {
                e.Log("Failed to find object: " + item);
            }
            return user;
        }
        /// <summary>
        /// Returns the current users name in the form "Domain\Account"
        /// </summary>
        public String GetCurrentUserName()
        {
            return Thread.CurrentPrincipal.Identity.Name;
        }

        /// <summary>
        /// Domain lookups use the SAM account name here and the SID string below; local lookups use
        /// the plain Name identity type against the machine store.
        /// </summary>
        public UserPrincipal FindUserByAccountName(String name)
        {
            return FindUser(ContextType.Domain, IdentityType.SamAccountName, name);
        }

        public UserPrincipal FindUserBySid(String sid)
        {
            return FindUser(ContextType.Domain, IdentityType.Sid, sid);
        }
        public UserPrincipal FindLocalUser(String name)
        {
          return FindUser(ContextType.Machine, IdentityType.Name, name);
        }

        /// <summary>
        /// Does nothing when the local user isn't found. Delete runs outside any try block, so a
        /// failure to delete reaches the caller, unlike most methods here.
        /// </summary>
        public void DeleteLocalWindowsAccount(String userName)
        {
            UserPrincipal user = FindLocalUser(userName);
            if(user != null)
            {
                user.Delete();
            }
        }
        /// <summary>
        /// False covers both rejected credentials and any exception, which is only logged.
        /// </summary>
        public bool ValidateLocalUserCredentials(String userName, String password)
        {
            Boolean result = false;
            try
            {
                PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
                result = principalContext.ValidateCredentials(userName, password);
            }
            catch(Exception e)
            {
                e.Log("Failed to validate user credentials");
            }
            return result;                   
        }

        /// <summary>
        /// The flags are set before Save so they are stored with the new account, and user is
        /// assigned only after Save returns, so a null result means the account was not created.
        /// </summary>
        public UserPrincipal CreateLocalWindowsAccount(String username, String password, String displayName, String description)
        {
            UserPrincipal user = null;
            try
            {
                PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
               
                UserPrincipal userPrincipal = new UserPrincipal(principalContext);
                userPrincipal.SetPassword(password);
                userPrincipal.DisplayName = displayName;
                userPrincipal.Name = username;
                userPrincipal.Description = description;
                userPrincipal.UserCannotChangePassword = true;
                userPrincipal.PasswordNeverExpires = true;
                userPrincipal.Save();
                user = userPrincipal;
            }
            catch (Exception e)
            {
                e.Log("Failed to create local windows account");
            }
            return user;
        }

        /// <summary>
        /// The group is always looked up on the local machine, and the user after it. A missing
        /// group fails at Members, and any exception is only logged, so callers get no sign that
        /// nothing was added.
        /// </summary>
        private void AddMemberToGroup(Func<UserPrincipal>  getUserFunction, String groupName)
        {
            try
            {
                GroupPrincipal group = GetGroup(groupName);
                UserPrincipal user = getUserFunction();
                group.Members.Add(user);
                group.Save();
            }
            catch(Exception e)
            {
                e.Log("Failed to add member to group: " + groupName);
            }
        }

        /// <summary>
        /// Adds a domain account, found by the string form of its SID, to a group on the local
        /// machine.
        /// </summary>
        public void AddDomainAccountToGroup(String groupName, SecurityIdentifier sid)
        {
            AddMemberToGroup(() => { return FindUserBySid(sid.Value); }, groupName);
        }

        public void AddLocalUserToGroup(String groupName, String userName)
        {
            AddMemberToGroup(() => { return FindLocalUser(userName); }, groupName);
        }

        /// <summary>
        /// Same lookup order and log-only failure handling as AddMemberToGroup.
        /// </summary>
        private void RemoveMemberFromGroup(Func<UserPrincipal> getUserFunction, String groupName)
        {
            try
            {
                GroupPrincipal group = GetGroup(groupName);
                UserPrincipal user = getUserFunction();
                group.Members.Remove(user);
                group.Save();
            }
            catch(Exception e)
            {
                e.Log("Failed to remote member from group: " + groupName);
            }
        }
        public void RemoveDomainAccountFromGroup(String groupName, SecurityIdentifier sid)
        {
            RemoveMemberFromGroup(() => { return FindUserBySid(sid.Value);}, groupName);
        }
        public void RemoveLocalUserFromGroup(String groupName, String userName)
        {
            RemoveMemberFromGroup(() => { return FindLocalUser(userName); }, groupName);
        }


        /// <summary>
        /// Compares SIDs against the group's direct members, since GetMembers() without arguments
        /// does not expand nested groups. Returns false when the group or user isn't found and when
        /// any step throws.
        /// </summary>
        private bool  IsMemberOfGroup(Func<UserPrincipal> getUserFunction, String groupName)
        {
            Boolean isMember = false;
            try
            {
                GroupPrincipal group = GetGroup(groupName);
                UserPrincipal user = getUserFunction();
                if(group.IsNotNull() && user.IsNotNull())
                {
                    var members = group.GetMembers();
                    var member = members.Where(p => p.Sid == user.Sid).FirstOrDefault();
                    isMember = (member != null);
                }
            }
            catch(Exception e)
            {
                e.Log("Failed to find member of group: " + groupName);
            }
            return isMember;
        }
   

        public bool IsDomainAccountMemberOfGroup(String groupName, SecurityIdentifier sid)
        {
            return IsMemberOfGroup(() => { return FindUserBySid(sid.Value); }, groupName);
        }

        public bool IsLocalUserMemberOfGroup(String groupName, String userName)
        {
            return IsMemberOfGroup(() => { return FindLocalUser(userName); }, groupName);
        }

      
        /// <summary>
        /// A missing group throws at GetMembers; the error is logged and the caller gets an empty
        /// list.
        /// </summary>
        public IList<Principal> GetGroupMembers(String groupName)
        {
            IList<Principal> result = new List<Principal>();
            try
            {
                GroupPrincipal group = GetGroup(groupName);
                var collection = group.GetMembers();
              
                foreach (var m in collection)
                {
                    result.Add(m);
                }
            }
            catch(Exception e)
            {
                e.Log("Failed to get group members: " + groupName);
            }
            return result;
        }      
        /// <summary>
        /// Searches only the local machine store; FindByIdentity without an IdentityType matches
        /// the name against any identity type it accepts. Returns null when nothing matches or the
        /// lookup throws.
        /// </summary>
        public GroupPrincipal GetGroup(String groupName)
        {
            GroupPrincipal group = null;
            try
            {
                PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
                group = GroupPrincipal.FindByIdentity(principalContext, groupName);
            }
            catch (Exception e)
            {
                e.Log("Failed to get group: " + groupName);
            }
            return group;
        }
        /// <summary>
        /// Creates a local windows group.
        /// </summary>
        /// <param name="groupName">The name of the group</param>
        /// <param name="groupDescription">A description if any for the group.</param>
        /// <returns>The group entity</returns>
        public GroupPrincipal CreateLocalGroup(String groupName, String groupDescription)
        {
            GroupPrincipal result = null;
            try
            {
                PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
                // result is set before Save, so if Save throws, the unsaved principal is still
                // returned; a non-null result doesn't prove the group exists, unlike
                // CreateLocalWindowsAccount.
                result = new GroupPrincipal(principalContext, groupName);
                result.Description = groupDescription;
                result.Save();
            }
            catch (Exception e)
            {
                e.Log("Failed to create local group: " + groupName);
            }
            return result;
        }

        public SecurityIdentifier GetRemoteLocalGroup(String hostName, String groupName)
        {
            SecurityIdentifier result = null;
            try
            {
                using (DirectoryEntry directoryEntry = new DirectoryEntry("WinNT://" + hostName))
                {
                    DirectoryEntry dirEntry = directoryEntry.Children.Find(groupName, "Group");
                    if (dirEntry != null)
                        result = new SecurityIdentifier(dirEntry.Properties["objectSid"][0] as byte[], 0);
                   
                }
            }
            catch (Exception e)
            {
                Log.AtWarning(String.Format("Failed to find group: {0}\\{1}. {2}", hostName, groupName, e.Message));
            }
            return result;
        }


    }
}
