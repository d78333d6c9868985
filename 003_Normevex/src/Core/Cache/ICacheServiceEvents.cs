/*
 * Callback contract for the cache service. Only CacheChanged is marked as an operation; the event
 * of the same shape is for local subscribers.
 */
using System;
using System.ServiceModel;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Cache
{
    public interface ICacheServiceEvents : IClientEvents
    {
        event Action<string, object> CacheChangedEvent;
        
        [OperationContract]
        void CacheChanged( string Id, object value );

    }
}
