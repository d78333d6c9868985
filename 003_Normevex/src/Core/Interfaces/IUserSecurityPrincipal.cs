namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A user principal (a local or domain account).
    /// </summary>
    public interface IUserSecurityPrincipal : ISecurityPrincipal
    {
    }
}
