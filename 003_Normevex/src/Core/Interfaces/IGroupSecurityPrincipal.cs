/*
 * Extends ISecurityPrincipal with a member listing that takes a recursive flag.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    public interface IGroupSecurityPrincipal : ISecurityPrincipal
    {
        IEnumerable<ISecurityPrincipal> GetMembers(bool recursive);
    }
}
