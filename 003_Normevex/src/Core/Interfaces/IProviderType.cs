namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// One source of data (a file, a rack, a historian) registered under this type; the connection
    /// service gathers every one of them behind IProvider.
    /// </summary>
    public interface IProviderType : IProvider
    {
    }
}
