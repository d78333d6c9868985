namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// One event data service registered under this type; the event data connection service gathers
    /// every one of them.
    /// </summary>
    public interface IEventDataServiceType : IEventDataService
    {
    }
}
