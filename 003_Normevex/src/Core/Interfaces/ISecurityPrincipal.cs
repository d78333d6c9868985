/*
 * A named principal that can test itself against a WindowsIdentity from System.Security.Principal.
 */
using System;
using System.Security.Principal;
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Interfaces
{
    public interface ISecurityPrincipal
    {
        String Name { get; }

        bool Matches(WindowsIdentity identity);
    }
}
