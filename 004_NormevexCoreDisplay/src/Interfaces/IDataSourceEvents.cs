/*
 * Raises a refresh for one subscription, identified by its Guid.
 */
using System;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IDataSourceEvents : IClientEvents
    {
        event Action<Guid/*subscription*/> RefreshEvent;
        void Refresh(Guid subscriptionId);
    }
}
