/*
 * Collects rack record-event sources keyed by Guid and re-raises their configuration, added,
 * updated and deleted notifications through this object's own events, each raised on a task.
 * AddOrUpdateItem subscribes this object's relay handlers to a new source, or moves them from the
 * old to the new instance for a known id. RemoveItem detaches them. Each successful add, swap or
 * removal also raises NewConfiguration, so subscribers learn that the set of sources changed. Map
 * changes go through TryAdd, TryUpdate and TryRemove, so only the call that wins a race changes
 * subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normevex.Core.Collection;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service
{
    public class RemoteAggregateRackEvents :
        ISetpointRackRecordEvents, IClientEvents, IRemoteAggregator
    {
        private readonly ConcurrentDictionary<Guid, ISetpointRackRecordEvents> rackEventsMap = new ConcurrentDictionary<Guid, ISetpointRackRecordEvents>();

        /// <summary>
        /// Subscribes a source without recording it in the map, so RemoveItem cannot later detach
        /// it. A source also passed to AddOrUpdateItem gets a second set of handlers, and each of
        /// its notifications is then relayed twice.
        /// </summary>
        public void AddEvents(ISetpointRackRecordEvents rackEvents)
        {
            rackEvents.NewConfigurationEvent += NewConfiguration;
            rackEvents.AddedRecordsEvent += AddedRecords;
            rackEvents.UpdatedRecordsEvent += UpdatedRecords;
            rackEvents.DeletedRecordsEvent += DeletedRecords;
        }

        public event Action NewConfigurationEvent;
        public event Action<IList<Record>> AddedRecordsEvent;
        public event Action<IList<Record>> UpdatedRecordsEvent;
        public event Action<IList<Record>> DeletedRecordsEvent;


        /// <summary>
        /// Raised on a task, so the caller does not wait for subscribers, and subscriber exceptions
        /// stay on that task.
        /// </summary>
        public void NewConfiguration()
        {
            Task.Factory.StartNew(() => NewConfigurationEvent?.Invoke());
        }

        public void AddedRecords(IList<Record> records)
        {
            Task.Factory.StartNew(() => AddedRecordsEvent?.Invoke(records));
        }

        public void UpdatedRecords(IList<Record> records)
        {
            Task.Factory.StartNew(() =>  UpdatedRecordsEvent?.Invoke(records));
        }

        public void DeletedRecords(IList<Record> records)
        {
            Task.Factory.StartNew(() => DeletedRecordsEvent?.Invoke(records));
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
        }

        public void AddOrUpdateItem(Guid itemId, object item)
        {
            ISetpointRackRecordEvents rackEvents = item as ISetpointRackRecordEvents;
            if (rackEvents != null)
            {
                ISetpointRackRecordEvents existing;
                if (!rackEventsMap.TryGetValue(itemId, out existing))
                {
                    existing = rackEvents;
                    // If another thread added the id first, TryAdd fails and this call neither
                    // subscribes nor raises NewConfiguration.
                    if (rackEventsMap.TryAdd(itemId, existing))
                    {
                        Log.AtWarning($"Remote: Updating {itemId} with online rack events");
                        existing.NewConfigurationEvent += NewConfiguration;
                        existing.AddedRecordsEvent += AddedRecords;
                        existing.UpdatedRecordsEvent += UpdatedRecords;
                        existing.DeletedRecordsEvent += DeletedRecords;
                        // Tells subscribers that a new source joined and the configuration may
                        // have changed.
                        NewConfiguration();
                    }
                }
                else if (!ReferenceEquals(existing, rackEvents) && rackEventsMap.TryUpdate(itemId, rackEvents, existing))
                {
                    Log.AtWarning($"Remote: Updating {itemId} with online rack events");
                    existing.NewConfigurationEvent -= NewConfiguration;
                    existing.AddedRecordsEvent -= AddedRecords;
                    existing.UpdatedRecordsEvent -= UpdatedRecords;
                    existing.DeletedRecordsEvent -= DeletedRecords;
                    rackEvents.NewConfigurationEvent += NewConfiguration;
                    rackEvents.AddedRecordsEvent += AddedRecords;
                    rackEvents.UpdatedRecordsEvent += UpdatedRecords;
                    rackEvents.DeletedRecordsEvent += DeletedRecords;
                    // A swapped source may carry a different configuration, so subscribers are
                    // told to reload.
                    NewConfiguration();
                }
            }
        }

        public void RemoveItem(Guid itemId)
        {
            ISetpointRackRecordEvents existing;
            // TryRemove overwrites existing with the value actually removed, so handlers come off
            // the instance that left the map.
            if (rackEventsMap.TryGetValue(itemId, out existing) && rackEventsMap.TryRemove(itemId, out existing))
            {
                Log.AtWarning($"Remote: Removing {itemId} from online rack events");
                existing.NewConfigurationEvent -= NewConfiguration;
                existing.AddedRecordsEvent -= AddedRecords;
                existing.UpdatedRecordsEvent -= UpdatedRecords;
                existing.DeletedRecordsEvent -= DeletedRecords;
                // Raised after removal so subscribers can drop records that came from the departed
                // source.
                NewConfiguration();
            }
        }
    }
}
