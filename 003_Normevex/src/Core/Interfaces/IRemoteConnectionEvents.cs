/*
 * Adds a disconnect event and its matching HasDisconnected method to IClientEvents.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IRemoteConnectionEvents : IClientEvents
    {
        event Action HasDisconnectedEvent;
        void HasDisconnected();
    }
}
