namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The events of one data source registered under this type; the connection service listens to
    /// every one of them through IProviderEvents.
    /// </summary>
    public interface IProviderEventsType
    {
    }
}
