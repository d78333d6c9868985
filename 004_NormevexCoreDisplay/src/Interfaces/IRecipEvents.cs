/*
 * Signals, with no payload, that a recip attribute has been created.
 */
using System;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IRecipEvents : IClientEvents
    {
        event Action RecipAttributeCreatedEvent;
        void RecipAttributeCreated();
    }
}
