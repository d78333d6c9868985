/*
 * Supplies rack events to the shared event service base by merging three sources: events read from
 * the first active buffered data retrieval service, user events held in an event store, and
 * machine state events built from each asset's state values and its configured state names and
 * colors. Start subscribes to the store's new-database notification, which resets the buffered
 * time range and refetches events under the base class lock. User additions, edits and deletions
 * are turned into records and written back to the store in one transaction. Each query picks the
 * first retrieval service that reports itself active.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.DataSources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Normevex.Client.CMS.Services
{
    public class RackEventService : BaseEventService
    {
        /// <summary>
        /// Builds the state events that GetMachineStateEventsInDescendingOrder returns; created
        /// once per service against the same provider.
        /// </summary>
        private readonly AutomatedStateGenerator autoStateGenerator;
        /// <summary>
        /// Reads the raw numeric machine state values for an asset over a time window.
        /// </summary>
        private readonly MachineStatesReader machineStatesReader;
        /// <summary>
        /// Holds user-entered events; it is read by the queries below and written by
        /// UpdateEventsAtSource. When it is null, Start does not subscribe to it.
        /// </summary>
        protected IStore UserEventAndReferenceStore;
        /// <summary>
        /// Starts empty so lookups still work when the constructor receives null services; only the
        /// first entry whose IsActive is true is ever used.
        /// </summary>
        protected IList<IBufferedDataRetrieval> DataRetrievalList = new List<IBufferedDataRetrieval>();

        /// <summary>
        /// Translates retrieved EventView items into CmsEventRecordView, using the culture that is
        /// current when the service is constructed.
        /// </summary>
        private readonly PropertyMap propertyMap = new PropertyMap(CultureInfo.CurrentCulture);

        public RackEventService(IProvider provider, IProviderEvents providerEvents, IEnumerable<IBufferedDataRetrieval> dataRetrievalServices, IStore eventStore, IStore locations) : base(provider, providerEvents, locations)
        {
            UserEventAndReferenceStore = eventStore;
            if (dataRetrievalServices != null)
            {
                // Copied into a list so later lookups do not re-run the caller's sequence.
                DataRetrievalList = dataRetrievalServices.ToList();
            }
            autoStateGenerator = new AutomatedStateGenerator(Provider);
            machineStatesReader = new MachineStatesReader(Provider);
        }

        public override void Start()
        {
            base.Start();
            if (UserEventAndReferenceStore != null)
            {
                UserEventAndReferenceStore.NewDatabase += EventStoreNewDatabase;
            }
        }

        private void EventStoreNewDatabase()
        {
            // Ignored while the service is inactive, so nothing is refetched from a source that
            // cannot be read.
            if (!IsActive())
            {
                return;
            }

            lock (Lock)
            {
                // Collapsing the buffered range to an empty span at DateTime.MinValue discards
                // what was buffered from the old database, so the following fetch reloads up to
                // MaximumEvents from scratch. Both steps run under Lock, so other code holding
                // Lock never sees the emptied range alongside stale events.
                BufferedTimeRange = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
                GetEventsFromSource(MaximumEvents);
            }
        }

        protected override IList<CmsEventRecordView> GetExistingUserEvents(IList<CmsEventRecordView> userEvents)
        {
            // Keeps only those incoming events whose Id already exists in the store, checking each
            // one against a full store snapshot; an empty store yields an empty list.
            List<CmsEventRecordView> currentUserEvents = UserEventAndReferenceStore.All(new CmsEventRecordView()).ToList();
            return userEvents.Where(ev => currentUserEvents.Any(userEv => userEv.Id == ev.Id)).ToList();
        }

        protected override void UpdateEventsAtSource(IList<CmsEventRecordView> addEvents, IList<CmsEventRecordView> editEvents, IList<CmsEventRecordView> deleteEvents, bool useEventTimes)
        {
            var editEventRecords = new List<Record>();
            var addEventRecords = new List<Record>();
            var deleteEventRecords = new List<Record>();
            // Each view is flattened into its records via GetItems and appended to the matching
            // list.
            editEvents.Each(ev => editEventRecords.Append(ev.GetItems()));
            addEvents.Each(ev => addEventRecords.Append(ev.GetItems()));
            deleteEvents.Each(ev => deleteEventRecords.Append(ev.GetItems()));

            // All additions, edits and deletions go to the store in a single Transaction call.
            UserEventAndReferenceStore.Transaction(addEventRecords, editEventRecords, deleteEventRecords, false);
        }

        protected override bool GetIsSourceActive()
        {
            // The source counts as active only when the provider is active and its connection type
            // is anything other than XMLSDKFull.
            return Provider.IsActive() && Provider.ConnectionType != ConnectionType.XMLSDKFull;
        }

        protected override bool GetCanManageSource()
        {
            return IsActive();
        }

        /// <summary>
        /// Returns the events sorted in descending time order.
        /// </summary>
        protected override IList<CmsEventRecordView> GetEventsFromDataSource(DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IList<Location> assetList)
        {
            IList<CmsEventRecordView> result = new List<CmsEventRecordView>();
            // Only the first active retrieval service is queried; with none, the result is empty
            // even if the event store holds events.
            var activeDataRetrieval = DataRetrievalList.FirstOrDefault(dr => dr.IsActive());
            if (activeDataRetrieval == null)
            {
                return result;
            }

            // Plot-value retrieval with CacheId.Empty fetches up to maxCount events across the
            // whole window.
            var crashFileValues = activeDataRetrieval.GetValues(CrashFileTypes.Event, new List<CacheId> { CacheId.Empty }, fromTimeUtc, toTimeUtc, maxCount, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource());
            if (crashFileValues.Any())
            {
                ParseEvents(result, crashFileValues);
            }
            foreach (var asset in assetList)
            {
                // For each asset, values are read at the single time fromTimeUtc rather than over
                // the window.
                var dataCollectorValues = activeDataRetrieval.GetValue(CrashFileTypes.Event, new List<CacheId> { new CacheId(asset.AssetId, DataReference.HasData) }, fromTimeUtc);
                ParseEvents(result, dataCollectorValues);
             }
            // The whole store is loaded and sorted newest-first once, then filtered below for each
            // case.
            var eventStoreValues = UserEventAndReferenceStore.All(new CmsEventRecordView()).OrderByDescending(ev => ev.Event.CursorTime).ToList();

            // Without assets, every store event whose time lies in the inclusive window is added,
            // whatever its source.
            if (assetList.Count == 0)
            {
                List<CmsEventRecordView> storeEvents = eventStoreValues.Where(ev => ev.Event.CursorTime >= fromTimeUtc && ev.Event.CursorTime <= toTimeUtc).ToList();
                result.Append(storeEvents);
            }
            else
            {
                List<Guid<IAsset>> assetIds = assetList.Select(o => o.AssetId).ToList();
                // Distinct is needed because ToDictionary throws on a repeated key; an asset
                // listed twice shares one computed list.
                Dictionary<Guid<IAsset>, List<CmsEventRecordView>> eventStoreAssetValues = assetIds.Distinct()
                    .Select(assetId => (assetId, GetMachineStateEventsInDescendingOrder(activeDataRetrieval, assetId, fromTimeUtc, toTimeUtc, maxCount)))
                    .ToDictionary(t => t.Item1, t => t.Item2);

                foreach (Location asset in assetList)
                {
                    List<CmsEventRecordView> storeEvents = eventStoreValues.Where(ev =>
                    {
                        bool isRight = false;
                        // A store event belongs to the asset when its EventSourceId attribute
                        // string equals the asset id's string form; events lacking that attribute
                        // match no asset.
                        var keyValue = ev.Attributes.FirstOrDefault(att => att.Key == "EventSourceId");
                        if (keyValue is object)
                        {
                            isRight = asset.AssetId.ToString() == keyValue.StringValue;
                        }
                        return isRight;
                     }).ToList();


                    // Machine state events are merged with the matching store events before
                    // sorting, so the start-state event chosen below may come from either source.
                    storeEvents.Append(eventStoreAssetValues[asset.AssetId]);
                    storeEvents = storeEvents.OrderByDescending(ev => ev.Event.CursorTime).ToList();
                    // Both bounds are inclusive: an event at exactly fromTimeUtc or toTimeUtc is
                    // kept.
                    result.Append(storeEvents.Where(ev => ev.Event.CursorTime >= fromTimeUtc && ev.Event.CursorTime <= toTimeUtc));
                    // storeEvents is newest-first, so the first event before fromTimeUtc is
                    // the last state in effect when the window opens. It is added so the window
                    // has a starting state. Only one such event is added per asset.
                    var stateControlEvent = storeEvents.FirstOrDefault(ev => ev.Event.CursorTime < fromTimeUtc);
                    if (stateControlEvent is object)
                    {
                        result.Add(stateControlEvent);
                    }
                }
            }

            // The final sort interleaves all sources by time; for example, crash-file events at
            // 10:05 and 09:50 and a state event at 10:00 come out as 10:05, 10:00, 09:50.
            return result.OrderByDescending(ev => ev.Event.CursorTime).ToList();
        }

        /// <summary>
        /// Get state events from the supplied locations for the specified time length.
        /// </summary>
        protected override IList<CmsEventRecordView> GetStateEvents(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime)
        {
            // With no active retrieval service the result is empty.
            var dataRetrieval = DataRetrievalList.FirstOrDefault(dr => dr.IsActive());
            var stateEvents = new List<CmsEventRecordView>();
            if (dataRetrieval is object)
            {
                foreach (Guid<IAsset> id in topLevelElementId)
                {
                    // Each asset's list is already newest-first, but the lists are concatenated,
                    // so the result is grouped by asset rather than sorted overall. maxCount takes
                    // its default of 1000 per asset.
                    stateEvents.Append(GetMachineStateEventsInDescendingOrder(dataRetrieval, id, fromTime, toTime));
                }
            }
            return stateEvents;
        }

        private List<CmsEventRecordView> GetMachineStateEventsInDescendingOrder(IBufferedDataRetrieval dataRetrieval, Guid<IAsset> machineAssetId, DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount = 1000)
        {
            // Only assets with a Current State attribute produce state events.
            var assetAttribute = Provider.GetAttribute(machineAssetId, "Current State");
            if (assetAttribute == null)
            {
                return new List<CmsEventRecordView>();
            }

            // Both configuration lists are read at fromTimeUtc, so a name or color change inside
            // the window is not reflected.
            DateTime currentTimeUtc = fromTimeUtc;
            var configAttributeState = Provider.GetAttribute(machineAssetId, "AllStateNames");
            var configAttributeColor = Provider.GetAttribute(machineAssetId, "AllStateColors");
            string[] configStateArray = (configAttributeState is object) ? Provider.GetAttributeValue(machineAssetId, "AllStateNames", currentTimeUtc).ToString().Split(new[] { ';' }) : null;
            string[] configColorArray = (configAttributeColor is object) ? Provider.GetAttributeValue(machineAssetId, "AllStateColors", currentTimeUtc).ToString().Split(new[] { ';' }) : null;

            // Both the name and color lists are required; if either attribute is missing, no
            // events are generated.
            if (configColorArray is null || configStateArray is null)
            {
                return new List<CmsEventRecordView>();
            }

            var machineStateValues = machineStatesReader.GetMachineStateValues(machineAssetId, fromTimeUtc, toTimeUtc, maxCount, dataRetrieval);
            Location machineAssetLocation = Provider.GetElement(machineAssetId);
            var list = new List<CmsEventRecordView>(machineStateValues.Count);
            foreach (var value in machineStateValues)
            {
                // The numeric state value indexes both arrays; for example, with names
                // "Idle;Running;Fault", value 1 gives "Running", while 3 or -1 gives a null name.
                int stateNumber = (int)value.DataValue;
                string stateName = null;
                if (stateNumber >= 0 && stateNumber < configStateArray.Length)
                {
                    //State number maps to a descriptive name by its array location index
                    stateName = configStateArray[stateNumber];
                }
                string stateColor = null;
                if (stateNumber >= 0 && stateNumber < configColorArray.Length)
                {
                    //State number maps to a descriptive color by its array location index
                    stateColor = configColorArray[stateNumber];
                }
                // The asset's location name labels each generated state.
                list.Add(autoStateGenerator.NewState(machineAssetId, machineAssetLocation.Name, value.TimeValue, stateNumber, stateName, stateColor));
            }

            return list.OrderByDescending(ev => ev.Event.CursorTime).ToList();
        }


        private void ParseEvents(IList<CmsEventRecordView> result, IList<TimeSeriesData> alarmEvents)
        {
            // Each series may hold several points. An EventView description is translated through
            // propertyMap and the provider, a CmsEventRecordView is added as is, and any other
            // description is skipped.
            foreach (var elem in alarmEvents)
            {
                foreach (var evt in elem.Points)
                {
                    if (evt.Description is EventView ev)
                    {
                        result.Add(DataTranslationHelper.GetCmsEventViewFromMpsEventView(ev, propertyMap, Provider));
                    }
                    else if (evt.Description is CmsEventRecordView eventRecord)
                    {
                        result.Add(eventRecord);
                    }
                }
            }
        }

        protected override Range<DateTime> GetEventRangeFromDataSource()
        {
            // Stays at (MinValue, MinValue) when no service is active or no events are found.
            var result = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
            var dataRetrieval = DataRetrievalList.FirstOrDefault(dr => dr.IsActive());
            if (dataRetrieval is object)
            {
                IList<CmsEventRecordView> events = new List<CmsEventRecordView>();
                // Asks for a single plot value across the whole time span, intended as the
                // earliest event.
                var firstEvent = dataRetrieval.GetValues(CrashFileTypes.Event, new List<CacheId> { CacheId.Empty }, DateTime.MinValue, DateTime.MaxValue, 1, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource());
                ParseEvents(events, firstEvent);
                // Reads the value standing at DateTime.MaxValue, intended as the latest event.
                var lastEvent = dataRetrieval.GetValue(CrashFileTypes.Event, new List<CacheId> { CacheId.Empty }, DateTime.MaxValue);
                ParseEvents(events, lastEvent);
                if (events.Any())
                {
                    // The range runs from the first parsed event to the last, in parse order; if
                    // only one event is found, both ends share its time.
                    result = new Range<DateTime>(events.First().Event.CursorTime, events.Last().Event.CursorTime);
                }
            }
            return result;
        }
    }
}
