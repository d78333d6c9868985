/*
 * Adds, updates or removes untyped items keyed by Guid.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IRemoteAggregator
    {
        void AddOrUpdateItem(Guid id, object item);
        void RemoveItem(Guid itemId);
    }
}
