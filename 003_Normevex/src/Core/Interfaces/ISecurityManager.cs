/*
 * Extends the password-changed events with password handling and permission checks: a current
 * password, a lookup by PasswordType that can ignore the connection type, bulk password setting,
 * and checks for resource changes, required passwords, an authentication gate and config
 * authorization.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Interfaces
{
    public interface ISecurityManager : ISecurityPasswordEvents
    {
        string Password { get; set; }

        string GetPassword(PasswordType passwordType, bool ignoreConnectionType = false);

        /// <summary>
        /// The optional Tuple of Version and Guid defaults to null, so support can be checked
        /// without supplying it.
        /// </summary>
        bool SupportsSetPasswords(Tuple<Version, Guid> samInfo = null);
        void SetPasswords(IList<Tuple<PasswordType, string>> passwordList, bool addAll);
        bool UserMayChangeResource(Resource resource);

        bool PasswordRequired(Resource resource);

        /// <summary>
        /// Takes an Action for the failure path and returns a bool.
        /// </summary>
        bool PromptForAuthenticationGate(Action failedAction);

        bool UserIsAuthorizedForConfig();
    }
}
