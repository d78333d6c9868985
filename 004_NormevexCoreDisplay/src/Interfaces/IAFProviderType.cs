namespace Normevex.CoreDisplay.Interfaces
{
    /// <summary>
    /// One AF data source registered under this type; the connection service gathers every one of
    /// them behind IAFProvider.
    /// </summary>
    public interface IAFProviderType : IAFProvider
    {
    }
}
