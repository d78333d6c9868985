/*
 * Adds a password-changed event and its matching raising method to IClientEvents.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface ISecurityPasswordEvents : IClientEvents
    {
        event Action PasswordChangedEvent;
        void PasswordChanged();
    }
}
