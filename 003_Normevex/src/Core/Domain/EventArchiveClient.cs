namespace Normevex.Core.Domain
{
    /// <summary>
    /// What the event archive is told about events raised by discrete contacts.
    /// </summary>
    public static class EventArchiveClient
    {
        /// <summary>
        /// Kind of an archived contact event; a contact stores it as ContactEventType.
        /// </summary>
        public enum EventType
        {
            NONE,
            ScreenEvent,
            ContactEvent,
            BypassEvent,
            WarningEvent,
        }
    }
}
