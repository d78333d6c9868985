namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The events of one event data service registered under this type; the event data connection
    /// service listens to every one of them.
    /// </summary>
    public interface IEventDataServiceEventsType : IEventDataServiceEvents
    {
    }
}
