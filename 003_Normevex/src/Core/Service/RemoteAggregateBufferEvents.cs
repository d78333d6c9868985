/*
 * Collects buffer event sources keyed by Guid and re-raises their new-data and new-event
 * notifications through this object's own two events. AddOrUpdateItem subscribes this object's
 * relay handlers to a newly registered source. When a different instance arrives under a known id,
 * it moves those handlers from the old source to the new one, and RemoveItem detaches them.
 * Handler changes happen only after a successful TryAdd, TryUpdate or TryRemove on the concurrent
 * map, so when calls race, only the winning call subscribes or unsubscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service
{
    public class RemoteAggregateBufferEvents :
        ISetpointRackBufferEvents, IClientEvents, IRemoteAggregator
    {
        /// <summary>
        /// One source per id; the entry held here is the instance whose events currently carry this
        /// object's handlers.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ISetpointRackBufferEvents> bufferEventsMap = new ConcurrentDictionary<Guid, ISetpointRackBufferEvents>();

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
        }

        public event Action<IList<Guid>, DateTime> HasNewDataEvent;
        public event Action<IList<EventView>> HasNewEventsEvent;

        /// <summary>
        /// The relay runs on a task, so subscribers run away from the raising source's thread and
        /// their exceptions do not reach it. The same list instance is handed on and is read later
        /// on that task.
        /// </summary>
        public void HasNewData(IList<Guid> newDataList, DateTime timestamp)
        {
            Task.Factory.StartNew(() => 
            HasNewDataEvent?.Invoke(newDataList, timestamp));
        }

        public void HasNewEvents(IList<EventView> newEventList)
        {
            Task.Factory.StartNew(() =>
            HasNewEventsEvent?.Invoke(newEventList));
        }

        public void AddOrUpdateItem(Guid itemId, object item)
        {
            ISetpointRackBufferEvents bufferEvents = item as ISetpointRackBufferEvents;
            if (bufferEvents != null)
            {
                ISetpointRackBufferEvents existing;
                // If TryAdd loses a race to another thread adding the same id, this call
                // subscribes nothing; the thread that added the entry does the subscribing.
                if (!bufferEventsMap.TryGetValue(itemId, out existing))
                {
                    existing = bufferEvents;
                    if (bufferEventsMap.TryAdd(itemId, existing))
                    {
                        Log.AtWarning($"Remote: Updating {itemId} with online buffer events");
                        existing.HasNewDataEvent += HasNewData;
                        existing.HasNewEventsEvent += HasNewEvents;
                    }
                }
                else if (!ReferenceEquals(existing, bufferEvents) && bufferEventsMap.TryUpdate(itemId, bufferEvents, existing))
                {
                    Log.AtWarning($"Remote: Updating {itemId} with online buffer events");
                    existing.HasNewDataEvent -= HasNewData;
                    existing.HasNewEventsEvent -= HasNewEvents;
                    bufferEvents.HasNewDataEvent += HasNewData;
                    bufferEvents.HasNewEventsEvent += HasNewEvents;
                }
            }
        }

        public void RemoveItem(Guid itemId)
        {
             ISetpointRackBufferEvents existing;
            // TryRemove overwrites existing with the value actually removed, so handlers come off
            // the instance that left the map.
            if (bufferEventsMap.TryGetValue(itemId, out existing) && bufferEventsMap.TryRemove(itemId, out existing))
            {
                Log.AtWarning($"Remote: Removing {itemId} from online buffer events");
                existing.HasNewDataEvent -= HasNewData;
                existing.HasNewEventsEvent -= HasNewEvents;
            }
        }
    }
}
