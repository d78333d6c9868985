/*
 * Signals, with no payload, that a bandpass has been created.
 */
using System;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IBandpassEvents : IClientEvents
    {
        event Action BandpassCreatedEvent;
        void BandpassCreated();
    }
}
