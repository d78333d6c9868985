/*
 * Keeps an in-memory key/value cache behind a WCF service and passes change notifications to
 * registered clients. Register asks the injected factory for the calling client's callback channel
 * and adds it to clientEventsCollection. Set and SetNotify then hand a CacheChanged call to that
 * collection when a key is added or its value changes. Every read and write locks the dictionary,
 * and notifications are raised while that lock is held.
 */
namespace Normevex.Core.Cache
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    using Normevex.Core.Cache;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Wcf;

    /// <summary>
    /// <para>
    /// Implemented cache service
    /// </para>
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = true)]
    public class CacheService : ICacheService, IService
    {
        /// <summary>
        /// Invoked on each Register call to get the callback channel of the client making that
        /// call.
        /// </summary>
        private Func<ICacheServiceEvents> clientFactory;
        private Dictionary<string, object> cache = new Dictionary<string, object>();
        private ClientEventsCollection<ICacheServiceEvents> clientEventsCollection = new ClientEventsCollection<ICacheServiceEvents>();

        public CacheService(Func<ICacheServiceEvents> clientFactory)
        {
            this.clientFactory = clientFactory;
        }

        /// <summary>
        /// Must run inside a WCF operation from the client that wants CacheChanged calls, because
        /// the factory reads the current operation context.
        /// </summary>
        public void Register()
        {
            this.clientEventsCollection.AddEvent(this.clientFactory.Invoke());   
        }
        public void HeartBeat()
        {   
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value, so callers
        /// cannot tell the two apart.
        /// </summary>
        public object Get(string Id)
        {
            // The lock covers the whole if statement below it. A null Id makes ContainsKey throw
            // ArgumentNullException.
            lock (this.cache)
            if (cache.ContainsKey(Id))
            {
                return cache[Id];
            }
            return null;
        }

        public void Set(string Id, object value)
        {
            // A value equal to the stored one, by object.Equals, leaves the entry untouched and
            // raises no event, so setting the same value again is silent. A new key is always
            // added and announced, and on that new-key path a CommunicationException from
            // notifying is swallowed.
            lock (this.cache)
            if (cache.ContainsKey(Id))
            {
                // A stored null is compared without being dereferenced.
                if (!object.Equals(this.cache[Id], value))
                {
                    this.cache[Id] = value;
                    this.clientEventsCollection.RaiseEvent(x => x.CacheChanged(Id, value));
                }
            }
            else
            {
                this.cache.Add(Id, value);
                try
                {
                    this.clientEventsCollection.RaiseEvent(x => x.CacheChanged(Id, value));
                }
                catch (CommunicationException)
                {
                }
            }
        }

        /// <summary>
        /// Like Set, but notifyClients chooses whether clients hear of a new key or a changed one.
        /// </summary>
        public void SetNotify(string Id, object value, bool notifyClients)
        {
            lock (this.cache)
            if (cache.ContainsKey(Id))
            {
                if (!object.Equals(this.cache[Id], value))
                {
                    this.cache[Id] = value;
                    // With notifyClients false the cache still changes, but no CacheChanged call
                    // is made.
                    if (notifyClients)
                        this.clientEventsCollection.RaiseEvent(x => x.CacheChanged(Id, value));
                }
            }
            else
            { 
                this.cache.Add(Id, value);

                if (notifyClients)
                {
                    try
                    {
                        this.clientEventsCollection.RaiseEvent(x => x.CacheChanged(Id, value));
                    }
                    catch (CommunicationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Removing a key raises no CacheChanged call, and a missing key is ignored.
        /// </summary>
        public void Remove(string Id)
        {
            lock (this.cache)
            if (cache.ContainsKey(Id))
            {
                cache.Remove(Id);
            }
        }
    }
}
