/*
 * Tracks SD card state per subscriber Guid: subscribe, push a uint state, and unsubscribe, each
 * returning a bool.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface ISDCardState
    {
        bool Subscribe(Guid subscriberId);
        bool UpdateSDCardState(Guid subscriberId, uint sdCardState);
        bool Unsubscribe(Guid subscriberId);
    }
}
