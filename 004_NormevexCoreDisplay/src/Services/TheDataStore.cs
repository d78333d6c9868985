/*
 * Keeps a registry of display subscribers, each a set of cache ids, and drives the injected data
 * sources to fetch history for them and stream live updates. Callers register with Subscribe,
 * change the element set with AddItems and RemoveItems, and stop with Unsubscribe; the first three
 * return placeholder series flagged ClearData for the current user time. After Start wires the
 * events, changes in user or edit time, display mode, preferences, reference data, events,
 * locations and collection ranges select the subscribers they touch and refetch them through
 * UpdateSubscriber. UpdateSubscriber queues each historical fetch on the static Request scheduler.
 * The subscriber dictionary is shared across threads and is read mostly through snapshot copies
 * taken under one lock.
 */
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Threading;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// One instance owns one subscriber registry and one preference cache, and serves both the
    /// store and the client-service roles.
    /// </summary>
    public class TheDataStore : IDataStore, IClientService
    {
        /// <summary>
        /// Set in Start to the first User time source. Until then, or when there is none,
        /// GetUserTimes falls back to MinValue times in Historical mode.
        /// </summary>
        private ITimeService userTimeSource;

        /// <summary>
        /// Used only to label the error messages of Subscribe and Unsubscribe.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Maps each preference record id to its writable property names and the last value seen
        /// for each. SetupPreferencesCacheInitialState fills it once, and UpdatePreferenceCache
        /// then keeps it current and compares against it to decide whether a preference really
        /// changed.
        /// </summary>
        private readonly IDictionary<Guid, IDictionary<string, object>> preferenceCaches = new Dictionary<Guid, IDictionary<string, object>>();

        /// <summary>
        /// Registered subscribers by id. Every read and write goes under subscriberListLock, and
        /// most readers work on GetSubscriberCopy snapshots.
        /// </summary>
        private readonly IDictionary<Guid, DataSourceSubscriptionInfo> subscriberList;

        /// <summary>
        /// C# locks are reentrant, so a method already holding this lock may call GetSubscriberCopy
        /// or RemoveSubscriber, which take it again on the same thread.
        /// </summary>
        private readonly object subscriberListLock = new();

        /// <summary>
        /// Queried for element attributes and preferred scales while cache ids are built and speed
        /// or synchronous elements are resolved.
        /// </summary>
        private readonly IProvider provider;

        private readonly IStore prefStore;

        /// <summary>
        /// Watched from Start. Selection changes and added records refresh the alarm-event
        /// subscribers.
        /// </summary>
        private readonly IStore locationStore;

        private readonly IStore crashStore;

        /// <summary>
        /// For fetches and live subscriptions, a source is asked only when IsActive returns true.
        /// Unsubscription goes to every source.
        /// </summary>
        private readonly IList<IDataSource> dataSources;

        /// <summary>
        /// Their RefreshEvent, wired in Start, refetches one subscriber by id.
        /// </summary>
        private readonly IList<IDataSourceEvents> dataSourcesEvents;

        /// <summary>
        /// Every fetch passes every time source, each paired with the TimeChanges flags that apply
        /// to it.
        /// </summary>
        private readonly IList<ITimeService> timeSources;

        private readonly IList<ITimeServiceEvents> timeSourcesEvents;

        private readonly IList<IReferenceDataServiceEvents> referenceDataServiceEvents;

        private readonly IList<IEventDataServiceEvents> eventDataServiceEvents;

        private readonly IList<ICollectionRangeServiceEvents> collectionRangeServiceEvents;

        /// <summary>
        /// Preference records whose stored instances seed the preference cache.
        /// </summary>
        private readonly List<Record> registeredPreferences;

        /// <summary>
        /// Static, so it is shared by all instances. GetData queues each subscriber's fetch here
        /// under the subscriber id, and Unsubscribe removes that id.
        /// </summary>
        public static ISchedulerService? Request { get; set; }

        /// <summary>
        /// Static. In this class only Unsubscribe touches it, removing the subscriber id.
        /// </summary>
        public static ISchedulerService? Callback { get; set; }

        /// <summary>
        /// Only stores its dependencies. No event is wired until Start, except the migrator hook
        /// below.
        /// </summary>
        public TheDataStore(
            IProvider provider,
            IRevisionMigrator migrator,
            IStore preferenceStore,
            IStore locationStore,
            IStore crashStore,
            IEnumerable<IDataSource> dataSources,
            IEnumerable<IDataSourceEvents> dataSourcesEvents,
            IEnumerable<ITimeService> timeSources,
            IEnumerable<ITimeServiceEvents> timeSourcesEvents,
            IEnumerable<IReferenceDataServiceEvents> referenceDataServiceEvents,
            IEnumerable<IEventDataServiceEvents> eventDataServiceEvents,
            IEnumerable<ICollectionRangeServiceEvents> collectionRangeServiceEvents,
            List<Record> registeredPreferences,
            string name = "")
        {
            // ToList snapshots each injected sequence once. A null sequence leaves its list null,
            // and Start skips wiring for event lists that are null.
            this.dataSources = dataSources?.ToList();
            this.dataSourcesEvents = dataSourcesEvents?.ToList();
            this.timeSources = timeSources?.ToList();
            this.timeSourcesEvents = timeSourcesEvents?.ToList();
            this.referenceDataServiceEvents = referenceDataServiceEvents?.ToList();
            this.eventDataServiceEvents = eventDataServiceEvents?.ToList();
            this.collectionRangeServiceEvents = collectionRangeServiceEvents?.ToList();
            this.name = name;

            this.provider = provider;
            prefStore = preferenceStore;
            this.locationStore = locationStore;
            this.crashStore = crashStore;

            subscriberList = new Dictionary<Guid, DataSourceSubscriptionInfo>();

            this.registeredPreferences = registeredPreferences;

            // The preference cache is built only when the migrator raises DatabaseBackupApplied.
            // Without a migrator the cache stays empty, and UpdatePreferenceCache then reports no
            // change for any preference.
            if (migrator != null)
            {
                migrator.DatabaseBackupApplied += SetupPreferencesCacheInitialState;
            }
        }

        /// <summary>
        /// Does nothing once any cache exists. For every record found for the registered
        /// preferences, it snapshots each writable public property value into a dictionary keyed by
        /// property name and stores that dictionary under the record id, so later preference
        /// updates can be compared against it.
        /// </summary>
        private void SetupPreferencesCacheInitialState(Stores _)
        {
            if (preferenceCaches.Any())
            {
                return;
            }

            var currentPreferences = new List<Record>();
            registeredPreferences.Each(rp =>
            {
                // Nulls returned by the store are filtered out before the records are gathered.
                currentPreferences.Append(from p in prefStore.All<Record>(rp) where p != null select p);
            });
            foreach (var p in currentPreferences)
            {
                var propertiesCache = new Dictionary<string, object>();
                var p_type = p.GetType();
                var props = p_type.GetProperties();
                foreach (var pi in props)
                {
                    // Only writable properties are cached, so read-only ones are never compared
                    // later.
                    if (pi.CanWrite)
                    {
                        var selfPi = p_type.GetProperty(pi.Name);
                        if (selfPi != null)
                        {
                            propertiesCache[pi.Name] = selfPi.GetValue(p, null);
                        }
                    }
                }
                // A second record with the same Id overwrites the first record's snapshot.
                preferenceCaches[p.Id] = propertiesCache;
            }
        }

        /// <summary>
        /// Queues one fetch for the subscriber on the Request scheduler, keyed by its id. When the
        /// job runs, it decides whether in-flight work must be cancelled and then asks each active
        /// data source for the subscriber's data over the given time sources. Failures from single
        /// sources are collected so the remaining sources are still asked, and are then logged
        /// together.
        /// </summary>
        private void GetData(DataSourceSubscriptionInfo subscriber, IList<Tuple<ITimeService, TimeChanges>> dataTimeSources, TimeSeriesMode mode, bool needsCancellation)
        {
            Request.Add(subscriber.Id, () =>
            {
                var parallelExceptions = new ConcurrentQueue<Exception>();
                bool needsThreadReset = false;

                // A subscriber counts as single-value when every element is a single-value
                // reference. An empty element list also counts, because All is true on an empty
                // list.
                var isSingleValue = subscriber.Elements.All(e => DataReference.IsSingleValueReference(e.RelationshipTypeId));
                var isTimestampUpdated = dataTimeSources.Any(ts => ts.Item2.HasFlag(TimeChanges.TimestampHasChanged));
                var isTimerangeUpdated = dataTimeSources.Any(ts => ts.Item2.HasFlag(TimeChanges.TimeRangeHasChanged));

                // Example: a trend subscriber whose time range moved resets. A single-value
                // subscriber with a new timestamp resets in Running or Historical, but not in
                // TenMinute. A trend subscriber with only a new timestamp does not reset.
                if ((!isSingleValue) && isTimerangeUpdated)
                {
                    needsThreadReset = true;
                }
                else if (isSingleValue && isTimestampUpdated && (mode != TimeSeriesMode.TenMinute))
                {
                    needsThreadReset = true;
                }

                // Kill any running subscriptions so new prefs take over
                if ((needsThreadReset && needsCancellation) || subscriber.CancelToken.IsCancellationRequested)
                {
                    // The subscriber may be a GetSubscriberCopy snapshot, which shares the
                    // registered CancellationTokenSource, so this signals cancellation to work
                    // started with the registered token. A subscriber whose token was already
                    // cancelled also reaches this branch and gets a fresh token.
                    subscriber.CancelToken.Cancel();
                    subscriber.CancelToken = new CancellationTokenSource(); // Ready for next time
                }

                try
                {
                    // Sources are asked one after another. Each exception is queued rather than
                    // thrown, so one failing source does not stop the rest.
                    dataSources.Each(ds =>
                    {
                        try
                        {
                            if (ds.IsActive())
                                ds.GetDataForSubscriber(subscriber, dataTimeSources);
                        }
                        catch (Exception e)
                        {
                            parallelExceptions.Enqueue(e);
                        }
                    });

                    if (parallelExceptions.Count > 0)
                    {
                        // All collected failures surface as one AggregateException, which the
                        // general handler below logs.
                        throw new AggregateException(parallelExceptions);
                    }
                }
                catch (OperationCanceledException oce)
                {
                    Log.AtDebug($"DataStore::GetData cancelled::{oce.Message}");
                }
                catch (Exception e)
                {
                    e.Log("DataStore::GetData");
                }
            });
        }

        /// <summary>
        /// Looks the subscriber up in a snapshot and, if it is present, refetches it with both time
        /// flags set and cancellation allowed. An unknown id is ignored. Most event-driven
        /// refreshes in this class end here.
        /// </summary>
        public void RefreshSubscriber(Guid subscriberId)
        {
            var currentSubscriber = GetSubscriberCopy().FirstOrDefault(s => s.Id == subscriberId);
            if (currentSubscriber is not null)
            {
                UpdateSubscriber(currentSubscriber, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged, true);
            }
        }

        /// <summary>
        /// Updates the data subscribers on a change in global time base
        /// </summary>
        /// <param name="id">Global Time Base ID</param>
        /// <param name="wasTimestamp">Previous Current Time (Only for User or Edit Time Update)</param>
        /// <param name="isTimestamp">New Current Time (Only for User or Edit Time Update)</param>
        /// <param name="wasTimeRange">Previous Time Range</param>
        /// <param name="isTimeRange">New Time Range</param>
        /// <param name="wasMode">Previous Mode of display (RealTime, Batch, or 10-Minute)</param>
        /// <param name="isMode">New Mode of display (RealTime, Batch, or 10-Minute)</param>
        public void TimeOrModeHasChanged(TimeSources id, DateTime wasTimestamp, DateTime isTimestamp, Range<DateTime> wasTimeRange, Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            // Any failure is logged rather than thrown back into the time service that raised the
            // event.
            try
            {
                // Only user and edit-reference-data time changes trigger refetches. Events from
                // other time sources are ignored here.
                if (id == TimeSources.EditReferenceData || id == TimeSources.User)
                {
                    UpdateSubscriber_TimeChange(id, wasTimestamp, isTimestamp, wasTimeRange, isTimeRange, wasMode, isMode);
                }

                // A mode change is acted on only when it comes from the user time source, and it
                // runs after the time-based refresh.
                if (wasMode != isMode && id == TimeSources.User)
                {
                    UpdateSubscriber_ModeChange(wasMode, isMode);
                }
            }
            catch (Exception e)
            {
                e.Log("DataStore::TimeOrModeHasChanged");
            }
        }

        /// <summary>
        /// Decides whether a time event is big enough to act on and computes per-source change
        /// flags. It then narrows a snapshot to the subscribers whose own times match the user time
        /// and queues a fetch for each, with cancellation allowed. Edit-reference-data events
        /// always pass the gate.
        /// </summary>
        private void UpdateSubscriber_TimeChange(TimeSources timeId, DateTime wasTimestamp, DateTime isTimestamp, Range<DateTime> wasTimeRange, Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            // Checks to see if the time base has actually changed enough to need updated
            var timerangeUpdated = (wasTimeRange.Start != isTimeRange.Start) && (wasTimeRange.End != isTimeRange.End);
            // In Running with an unchanged mode, a moved start alone is enough to refresh.
            var realtimeBatchUpdated = (wasMode == isMode) && (isMode == TimeSeriesMode.Running) && (wasTimeRange.Start != isTimeRange.Start);
            // Outside Running, any difference in the range, compared with Equals, or in the
            // timestamp counts as a change.
            var timestampUpdated = (isMode != TimeSeriesMode.Running) && ((!wasTimeRange.Equals(isTimeRange)) || (wasTimestamp != isTimestamp));

            // If nothing has really changed, exit
            if (!(timerangeUpdated || realtimeBatchUpdated || timestampUpdated || timeId == TimeSources.EditReferenceData))
            {
                return;
            }

            // Works on a snapshot, so the filters below can trim or replace entries without
            // touching the registry.
            var localSubscribers = GetSubscriberCopy().ToList();
            // Example: in Running, a start moving from 10:00 to 10:05 with the same end gives
            // TimeRangeHasChanged. In Historical or TenMinute, a move of either the start or the end is
            // enough.
            var timebaseChange = (isMode == TimeSeriesMode.Running && wasTimeRange.Start != isTimeRange.Start) ||
                (isMode != TimeSeriesMode.Running &&
                (wasTimeRange.Start != isTimeRange.Start || wasTimeRange.End != isTimeRange.End)) ? TimeChanges.TimeRangeHasChanged : TimeChanges.None;
            // The timestamp flag is set only when the mode changed, or when the mode is not
            // Running and the timestamp differs. Example: Historical to Historical with 12:00 becoming
            // 12:30 gives TimestampHasChanged; Running to Running never does.
            var whichChanged = timebaseChange | ((isMode == TimeSeriesMode.Running || wasTimestamp == isTimestamp) && isMode == wasMode ? TimeChanges.None : TimeChanges.TimestampHasChanged); // Default: Nothing is marked changed

            // Each time source is paired with flags. The source that raised the event gets
            // whichChanged, the edit-reference-data source otherwise gets TimestampHasChanged, and
            // any other source gets None. Example: for a User event, the User source carries
            // whichChanged and the edit source carries TimestampHasChanged.
            var dataTimeSources = new List<Tuple<ITimeService, TimeChanges>>();
            foreach (var timeSource in timeSources.ToList())
            {
                var specificTimeChanges = TimeChanges.None;
                // Both filters below may remove or replace entries in localSubscribers before any
                // fetch is queued.
                if (timeSource.TimeSourceId == TimeSources.EditReferenceData)
                {
                    UpdateEditReferenceDataSubscriber(localSubscribers, timeSource);
                    specificTimeChanges = TimeChanges.TimestampHasChanged;
                }
                else if (timeSource.TimeSourceId == TimeSources.User)
                {
                    UpdateUserDataSubscriber(localSubscribers, timeSource);
                }
                
                dataTimeSources.Add(Tuple.Create(timeSource, timeSource.TimeSourceId == timeId ? whichChanged : specificTimeChanges));
            }

            try
            {
                //Subscribe to each item within the parallelism range with it's preferences
                localSubscribers.Each(s => GetData(s, dataTimeSources, isMode, true));
            }
            catch (Exception e)
            {
                e.Log("DataStore::TimeOrModeHasChanged");
            }
        }

        /// <summary>
        /// Removes from the snapshot each subscriber that has an element with RelationshipOrder 0
        /// when the source's time for its first such element differs from the global user time in
        /// timestamp, start or end. The removed subscribers are not refetched for this time event.
        /// </summary>
        private void UpdateUserDataSubscriber(List<DataSourceSubscriptionInfo> localSubscribers, ITimeService timeSource)
        {
            var userSubUpdates = localSubscribers.Where(sub => sub.Elements.Any(cid => cid.RelationshipOrder == 0)).ToList(); // Gets user subs only
            foreach (var sub in userSubUpdates)
            {
                // Read inside the loop, so each subscriber is compared with the user time as it
                // stands at that moment.
                var currentUserTimes = GetUserTimes();
                var cacheIdForCheck = sub.Elements.First(cid => cid.RelationshipOrder == 0);
                var times = timeSource.GetTime(cacheIdForCheck);
                
                var samePrimaryTime = (currentUserTimes.Item1 == times.Item1);
                var sameStart = (currentUserTimes.Item2.Start == times.Item2.Start);
                var sameEnd = (currentUserTimes.Item2.End == times.Item2.End);

                if (!(samePrimaryTime && sameStart && sameEnd))
                {
                    // Removing from localSubscribers while looping is allowed here, because the
                    // loop walks the separate userSubUpdates list.
                    localSubscribers.Remove(sub);
                }
            }
        }

        /// <summary>
        /// Handles only the first subscriber that has an element with RelationshipOrder 8. In the
        /// snapshot, that subscriber is replaced by a new one with the same id and settings that
        /// keeps only the elements whose edit-source time equals the user time. The registered
        /// subscriber is untouched.
        /// </summary>
        private void UpdateEditReferenceDataSubscriber(IList<DataSourceSubscriptionInfo> localSubscribers, ITimeService timeSource)
        {
            var editSub = localSubscribers.FirstOrDefault(sub => sub.Elements.Any(cid => cid.RelationshipOrder == 8));
            if (editSub == null)
            {
                return;
            }

            localSubscribers.Remove(editSub);

            // The replacement starts with no elements. Matching elements are added below in their
            // original order.
            var newEditSub = new DataSourceSubscriptionInfo(editSub.Id, editSub.Callback, editSub.Type, editSub.SampleCount, editSub.MaxCount);

            var userTime = GetUserTimes();
            for (var i = 0; i < editSub.Elements.Count; i++)
            {
                var cid = editSub.Elements[i];
                var eTimes = timeSource.GetTime(cid);

                // Example: an element whose edit time is 12:00 over 11:00–13:00 is kept only if
                // the user time is also 12:00 over 11:00–13:00.
                if (userTime.Item1 == eTimes.Item1 && userTime.Item2.Start == eTimes.Item2.Start && userTime.Item2.End == eTimes.Item2.End)
                {
                    newEditSub.Elements.Add(cid);
                }
            }

            // Added at the end of the list, so it is queued after the other subscribers.
            localSubscribers.Add(newEditSub);
        }

        /// <summary>
        /// Leaving Running unsubscribes every subscriber from live updates. Entering Running
        /// subscribes them all, with both flags on every time source. Entering Historical from
        /// Running refetches every subscriber. Entering TenMinute, or switching from Historical,
        /// does nothing more here.
        /// </summary>
        private void UpdateSubscriber_ModeChange(TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            var wasRealTime = false;
            switch (wasMode)
            {
                case TimeSeriesMode.Running:
                    wasRealTime = true;
                    UnsubscribeFromUpdates();
                    break;
                case TimeSeriesMode.Historical:
                    break;
                case TimeSeriesMode.TenMinute:
                    break;
                default:
                    break;
            }
            switch (isMode)
            {
                case TimeSeriesMode.Running:
                    var timeChanges = new List<Tuple<ITimeService, TimeChanges>>();
                    foreach (var timeSource in timeSources.ToList())
                    {
                        timeChanges.Add(Tuple.Create(timeSource, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged));
                    }
                    SubscribeToUpdates(timeChanges);
                    break;
                case TimeSeriesMode.Historical:
                    if (wasRealTime)
                    {
                        // The live subscriptions were just dropped, so history for the current
                        // range is fetched again, with cancellation allowed.
                        GetSubscriberCopy().Each(s => UpdateSubscriber(s, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged, true));
                    }
                    break;
                case TimeSeriesMode.TenMinute:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Subscribes every snapshot subscriber, running up to one per processor at a time.
        /// Failures for a single subscriber are logged inside SubscribeForDataForOne.
        /// </summary>
        private void SubscribeToUpdates(IList<Tuple<ITimeService, TimeChanges>> dataTimeSources)
        {
            var localSubscribers = GetSubscriberCopy();
            try
            {
                localSubscribers.RunForEach(new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount },
                    s => SubscribeForDataForOne(s, dataTimeSources));
            }
            catch (Exception e)
            {
                e.Log("DataStore::SubscribeToUpdates");
            }
        }

        /// <summary>
        /// Asks every active data source to stream live data for this subscriber, up to one source
        /// per processor at a time. This loop nests inside the parallel loop of SubscribeToUpdates.
        /// Any failure is logged and not rethrown.
        /// </summary>
        private void SubscribeForDataForOne(DataSourceSubscriptionInfo subscriber, IList<Tuple<ITimeService, TimeChanges>> dataTimeSources)
        {
            try
            {
                dataSources.RunForEach(new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount },
                    ds => { if (ds.IsActive()) ds.SubscribeForData(subscriber, dataTimeSources); });

            }
            catch (Exception e)
            {
                e.Log("DataStore::SubscribeForDataForOne");
            }
        }

        /// <summary>
        /// Cancels the subscriber's token first, so running fetches that watch it can stop. Then it
        /// tells every data source, active or not, to drop the subscriber. A failing source is
        /// logged and the rest are still told.
        /// </summary>
        private void UnsubscribeForDataForOne(DataSourceSubscriptionInfo subscriber)
        {
            subscriber.CancelToken.Cancel();
            foreach (var ds in dataSources)
            {
                try
                {
                    ds.UnsubscribeForData(subscriber);
                }
                catch (Exception e)
                {
                    e.Log("Failed to Unsubscribe");
                }
            }
        }

        /// <summary>
        /// Runs UnsubscribeForDataForOne for each snapshot subscriber. The registry is left
        /// unchanged, so the same subscribers can be subscribed again on the next switch to
        /// Running.
        /// </summary>
        private void UnsubscribeFromUpdates()
        {
            var localSubscribers = GetSubscriberCopy();
            try
            {
                localSubscribers.RunForEach(new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount },
                    UnsubscribeForDataForOne);
            }
            catch (Exception e)
            {
                e.Log("DataStore::UnsubscribeFromUpdates");
            }
        }

        /// <summary>
        /// A new subscriber is fetched like any refresh, with cancellation allowed.
        /// </summary>
        private void AddSubscriber(DataSourceSubscriptionInfo subscriber, TimeChanges timeChanges)
        {
            UpdateSubscriber(subscriber, timeChanges, true);
        }

        /// <summary>
        /// An unknown id or Guid.Empty is ignored. Unsubscribing from the data sources and removing
        /// from the registry happen under one hold of the lock, so no snapshot can see the
        /// subscriber between the two steps.
        /// </summary>
        private void RemoveSubscriber(Guid subscriberId)
        {
            var subscriber = GetSubscriberCopy().FirstOrDefault(s => s.Id == subscriberId);
            if (subscriber != null && subscriber.Id != Guid.Empty)
            {
                lock (subscriberListLock)
                {
                    UnsubscribeForDataForOne(subscriber);
                    subscriberList.Remove(subscriber.Id);
                }
            }
        }

        /// <summary>
        /// Wires this store to every injected event source and store. Until it runs, no event
        /// triggers a refresh and GetUserTimes returns its defaults.
        /// </summary>
        public void Start()
        {
            if (timeSourcesEvents != null && timeSourcesEvents.Count > 0)
            {
                timeSourcesEvents.Each(tse => { tse.TimeOrModeChangedEvent += TimeOrModeHasChanged; });
            }
            if (dataSourcesEvents != null && dataSourcesEvents.Count > 0)
            {
                dataSourcesEvents.Each(dse => { dse.RefreshEvent += RefreshSubscriber; });
            }
            if (referenceDataServiceEvents != null && referenceDataServiceEvents.Count > 0)
            {
                referenceDataServiceEvents.Each(rse =>
                {
                    rse.ReferenceDataItemUpdatedEvent += ReferenceDataItemUpdated;
                    rse.ReferenceDataUpdatedEvent += ReferenceDataUpdated;
                });
            }
            if (eventDataServiceEvents != null && eventDataServiceEvents.Count > 0)
            {
                eventDataServiceEvents.Each(eds =>
                {
                    // Deletions always refresh the event subscribers. Updates do so only for
                    // events inside the user range, as UserEventDataUpdated decides.
                    eds.UserEventDataDeletedEvent += (userEvents) => { UserEventDataUpdated(userEvents, true); };
                    eds.UserEventDataUpdatedEvent += (userEvents) => { UserEventDataUpdated(userEvents, false); };
                    // Loading events refreshes only the alarm-event subscribers, through
                    // RefreshSubscribers.
                    eds.EventsLoadedEvent += () => { RefreshSubscribers(); };
                });
            }
            if (collectionRangeServiceEvents != null && collectionRangeServiceEvents.Count > 0)
            {
                collectionRangeServiceEvents.Each(c => { c.CollectionRangeIntervalChangedEvent += CollectionRangeUpdated; });
            }

            // Hold on to the user timeSource for time lookup later
            if (timeSources != null)
            {
                // Only the first User time source is kept, and GetUserTimes reads from it.
                userTimeSource = timeSources.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.User);
            }

            if (prefStore != null)
            {
                // Updates and additions share one handler, which compares the records against the
                // preference cache.
                prefStore.Updated += PrefStore_Updated;
                prefStore.Added += PrefStore_Updated;
            }

            // A change to the IsSelected property of a location record, or an added location
            // record, refreshes the alarm-event subscribers.
            locationStore?.RegisterPropertyChangedNotification("IsSelected",
                (_, _, _, _) => LocationStore_Updated(null),
                true);

            if (locationStore != null)
            {
                locationStore.Added += LocationStore_Updated;
            }

            // A change to the Name property of a crash record does the same.
            crashStore?.RegisterPropertyChangedNotification("Name",
                (_, _, _, _) => CrashStore_Updated(),
                false);
        }

        private void CrashStore_Updated()
        {
            RefreshSubscribers();
        }

        private void LocationStore_Updated(IEnumerable<Record> _)
        {
            RefreshSubscribers();
        }

        /// <summary>
        /// Only subscribers with at least one HasManyAlarmEvents element are refetched. Their ids
        /// are collected from a snapshot first, so the lock is not held while refreshing.
        /// </summary>
        private void RefreshSubscribers()
        {
            IList<Guid> affectedSubscribers = new List<Guid>();
            GetSubscriberCopy().Each(sub => { if (sub.Elements.Any(el => el.RelationshipTypeId == DataReference.HasManyAlarmEvents)) { affectedSubscribers.Add(sub.Id); } });
            affectedSubscribers.Each(RefreshSubscriber);
        }

        /// <summary>
        /// For each preference kind in the update, compares the properties that affect data against
        /// the preference cache and collects the ids of subscribers whose elements depend on a
        /// changed property, then refreshes each collected id. A change to auto-scale behavior,
        /// sort rule, peak hold or any tracked scale field makes every subscriber affected instead.
        /// Only the first record of each preference type is examined, except scale types, which are
        /// all examined.
        /// </summary>
        private void PrefStore_Updated(IEnumerable<Record> prefUpdated)
        {
            var prefList = prefUpdated.ToList();
            IList<Guid> affectedSubscribers = new List<Guid>();
            var localSubscribers = GetSubscriberCopy();
            var globalPreference = prefList.OfType<GeneralPreference>().FirstOrDefault();
            if (globalPreference != null)
            {
                // Orbit revolutions affect the synchronous timebase waveforms and every filtered
                // timebase waveform. GetIsSynchronous queries the provider for each element it
                // checks.
                if (UpdatePreferenceCache(globalPreference.Id, nameof(GeneralPreference.OrbitRevolutions), globalPreference.OrbitRevolutions))
                {
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => (DataReference.IsTimebaseWaveformReference(el.RelationshipTypeId) && GetIsSynchronous(el)) ||
                                                                                             DataReference.IsFilteredTimebaseWaveformReference(el.RelationshipTypeId)))
                                                              .Select(kvp => kvp.Id));
                }

                if (UpdatePreferenceCache(globalPreference.Id, nameof(GeneralPreference.ShowDataAnnotations), globalPreference.ShowDataAnnotations))
                {
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => el.RelationshipTypeId == DataReference.HasManyStates ||
                                                    el.RelationshipTypeId == DataReference.HasManyAnnotations ||
                                                    el.RelationshipTypeId == DataReference.HasManyValues))
                                               .Select(kvp => kvp.Id));
                }

                // The collected list is cleared and replaced with every subscriber id, so later,
                // narrower checks may add ids again.
                if (UpdatePreferenceCache(globalPreference.Id, nameof(GeneralPreference.AutoScaleBehaviorId), globalPreference.AutoScaleBehaviorId))
                {
                    localSubscribers.Each(all => all.Refresh());
                    affectedSubscribers.Clear();
                    affectedSubscribers.Append(localSubscribers.Select(sub => sub.Id));
                }

                // SortRuleId and the three names below are passed as strings. They must match the
                // property names the cache was seeded with, or the first update reports a change
                // for them.
                if (UpdatePreferenceCache(globalPreference.Id, "SortRuleId", globalPreference.SortRuleId))
                {
                    localSubscribers.Each(afv => afv.Refresh());
                    affectedSubscribers.Clear();
                    affectedSubscribers.Append(localSubscribers.Select(sub => sub.Id));
                }

                if (UpdatePreferenceCache(globalPreference.Id, "UsePeakHold", globalPreference.UsePeakHold))
                {
                    localSubscribers.Each(add => add.Refresh());
                    affectedSubscribers.Clear();
                    affectedSubscribers.Append(localSubscribers.Select(sub => sub.Id));
                }

                // A state-based change affects only state subscribers. The selected state filter
                // affects value and phase-value subscribers.
                if (UpdatePreferenceCache(globalPreference.Id, "IsStateBased", globalPreference.IsStateBased))
                {
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => el.RelationshipTypeId == DataReference.HasManyStates)).Select(kvp => kvp.Id));
                }

                if (UpdatePreferenceCache(globalPreference.Id, "SelectedStateFilter", globalPreference.SelectedStateFilter))
                {
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => el.RelationshipTypeId == DataReference.HasManyValues || el.RelationshipTypeId == DataReference.HasManyPhaseValues)).Select(kvp => kvp.Id));
                }
            }

            var spectrumPreference = prefList.OfType<SpectrumPreference>().FirstOrDefault();
            if (spectrumPreference != null)
            {
                // Async time span affects the timebase and filtered timebase waveforms that are
                // not synchronous, the opposite of the orbit-revolution case.
                if (UpdatePreferenceCache(spectrumPreference.Id, nameof(SpectrumPreference.AsyncTimeSpan), spectrumPreference.AsyncTimeSpan))
                {
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => (DataReference.IsTimebaseWaveformReference(el.RelationshipTypeId) ||
                                    DataReference.IsFilteredTimebaseWaveformReference(el.RelationshipTypeId)) && !GetIsSynchronous(el))).Select(kvp => kvp.Id));
                }

                // Both cache calls must run on every update so that both cached values stay
                // current.
                var spectrumNDigits = UpdatePreferenceCache(spectrumPreference.Id, nameof(SpectrumPreference.NumberOfLinesId), spectrumPreference.NumberOfLinesId);
                // The new call comes before the OR so it is never short-circuited. Written the
                // other way round, a changed line count would skip caching the window type and
                // leave it stale.
                spectrumNDigits = UpdatePreferenceCache(spectrumPreference.Id, nameof(SpectrumPreference.WindowTypeId), spectrumPreference.WindowTypeId) || spectrumNDigits;
                if (spectrumNDigits)
                {
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => DataReference.IsSpectralWaveformReference(el.RelationshipTypeId))).Select(kvp => kvp.Id));
                }

                var spectrumDisplayLimitUpdated = UpdatePreferenceCache(spectrumPreference.Id, nameof(SpectrumPreference.DisplayLimitId), spectrumPreference.DisplayLimitId);
                if (spectrumDisplayLimitUpdated)
                {
                    var subsToUpdate = localSubscribers.Where(sub => sub.Elements.Any(el => DataReference.IsManyWaveformReference(el.RelationshipTypeId))).ToList();
                    // MaxCount is written to the registered subscribers under the lock, because
                    // changes made to snapshot copies would not be kept.
                    lock(subscriberListLock)
                    {
                        subsToUpdate.Each(sub => { subscriberList[sub.Id].MaxCount = spectrumPreference.DisplayLimitId; });
                    }
                    affectedSubscribers.Append(subsToUpdate.Select(kvp => kvp.Id));
                }
            }

            var recipPreference = prefList.OfType<RecipPreference>().FirstOrDefault();
            if (recipPreference != null)
            {
                // The number of recip revolutions affects only the recip waveform subscribers.
                if (UpdatePreferenceCache(recipPreference.Id, nameof(RecipPreference.NumberOfRecipRevolutions), recipPreference.NumberOfRecipRevolutions))
                    affectedSubscribers.Append(localSubscribers.Where(sub => sub.Elements.Any(el => DataReference.IsRecipWaveformReference(el.RelationshipTypeId))).Select(kvp => kvp.Id));
            }

            // The |= operator does not short-circuit, so every scale field is cached even after
            // one change has been found.
            var scaleUpdated = false;
            foreach (var scaleType in prefList.OfType<ScaleType>())
            {
                // Minimum and maximum are tracked only for the six frequency and order scales.
                // Unit and spectrum sub-unit are tracked for every scale type.
                if (IsFrequencyOrderScale(scaleType))
                {
                    scaleUpdated |= UpdatePreferenceCache(scaleType.Id, nameof(ScaleType.Minimum), scaleType.Minimum);
                    scaleUpdated |= UpdatePreferenceCache(scaleType.Id, nameof(ScaleType.Maximum), scaleType.Maximum);
                }

                scaleUpdated |= UpdatePreferenceCache(scaleType.Id, nameof(ScaleType.UnitId), scaleType.UnitId);
                scaleUpdated |= UpdatePreferenceCache(scaleType.Id, nameof(ScaleType.SpectrumSubUnitId), scaleType.SpectrumSubUnitId);
            }

            if (scaleUpdated)
            {
                // As in the global auto-scale case, this replaces all collected ids with every
                // subscriber id.
                localSubscribers.Each(ws => ws.Refresh());
                affectedSubscribers.Clear();
                affectedSubscribers.Append(localSubscribers.Select(sub => sub.Id));
            }

            // Each collected id is looked up again in a fresh snapshot, so an id removed in the
            // meantime is skipped.
            affectedSubscribers.Each(RefreshSubscriber);
        }

        /// <summary>
        /// True for the spectrum, waterfall and cascade scale ids, each in its frequency form and
        /// its orders form.
        /// </summary>
        private static bool IsFrequencyOrderScale(ScaleType scaleType)
        {
            return scaleType.Id == ScaleType.SpectrumFrequencyId.RawGuid ||
                   scaleType.Id == ScaleType.SpectrumOrdersId.RawGuid ||
                   scaleType.Id == ScaleType.WaterfallFrequencyId.RawGuid ||
                   scaleType.Id == ScaleType.WaterfallOrdersId.RawGuid ||
                   scaleType.Id == ScaleType.CascadeFrequencyId.RawGuid ||
                   scaleType.Id == ScaleType.CascadeOrdersId.RawGuid;
        }

        /// <summary>
        /// Updates the local cache of preference values for the preference object with the given id.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the updated value is different from what was
        /// cached (or a new property value cached), <see langword="false"/> otherwise.
        /// </returns>
        private bool UpdatePreferenceCache(Guid preferenceObjectId, string propertyName, object value)
        {
            // Returns false and logs an error when the object has no cache. That holds for every
            // record until SetupPreferencesCacheInitialState has run, and for any record added
            // after it ran.
            if (!preferenceCaches.TryGetValue(preferenceObjectId, out var objectCache))
            {
                Log.AtError($"Found no preference cache for object with id '{preferenceObjectId}' while checking whether property '{propertyName}' has changed");
                return false;
            }

            
            var updatedValue = true;
            if (objectCache.TryGetValue(propertyName, out var currentCachedValue))
            {
                // Values are compared by ToString. So 3 against 3 and null against null are equal,
                // null against 3 is a change, and an int 1 against the string "1" also counts as
                // equal.
                updatedValue = currentCachedValue?.ToString() != value?.ToString();
            }

            // The new value is stored even when it is unchanged, so the next call compares against
            // it.
            objectCache[propertyName] = value;

            return updatedValue;
        }

        /// <summary>
        /// Reads the "Is Synchronous" attribute of the element's asset at the current UTC time. A
        /// null attribute counts as not synchronous.
        /// </summary>
        private bool GetIsSynchronous(CacheId id)
        {
            var isSynchronous = false;
            var isSynchronousVal = provider.GetAttributeValue(Guid<IAsset>.FromRaw(id.Id), "Is Synchronous", DateTime.UtcNow);
            if (isSynchronousVal != null)
            {
                isSynchronous = Convert.ToBoolean(isSynchronousVal);
            }
            return isSynchronous;
        }

        /// <summary>
        /// Refreshes every subscriber that has no single-value element. Subscribers with any
        /// single-value element are left as they are.
        /// </summary>
        private void CollectionRangeUpdated(Guid<IAsset> rackId, Range<DateTime> collectionRange)
        {
            var localSubscribers = GetSubscriberCopy();
            foreach (var sub in localSubscribers)
            {
                if (!sub.Elements.Any(id => DataReference.IsSingleValueReference(id.RelationshipTypeId)))
                    RefreshSubscriber(sub.Id);
            }
        }

        /// <summary>
        /// Refreshes every subscriber, with one snapshot lookup per id.
        /// </summary>
        private void ReferenceDataUpdated(IList<ReferenceData> refDataList)
        {
            var localSubscribers = GetSubscriberCopy();
            foreach (var sub in localSubscribers)
            {
                RefreshSubscriber(sub.Id);
            }
        }

        /// <summary>
        /// First throws InvalidOperationException when no User time source was injected. Deletions
        /// always refresh subscribers with many-event elements. Updates do so only when an event's
        /// local time falls within the user range, both ends included. Example: for 10:00–11:00, an
        /// event at 11:00 triggers the refresh and one at 11:01 does not.
        /// </summary>
        private void UserEventDataUpdated(IList<CmsEventRecordView> eventList, bool isDelete)
        {
            var userSource = timeSources.First(ts => ts.TimeSourceId == TimeSources.User);
            // Asked with CacheId.Empty, as GetUserTimes also does.
            var times = userSource.GetTime(CacheId.Empty);
            if (isDelete || eventList.Any(ev => ((ev.Event.LocalTime >= times.Item2.Start) && (ev.Event.LocalTime <= times.Item2.End))))
            {
                GetSubscriberCopy().Where(s => s.Elements.Any((e) => DataReference.IsManyEventReference(e.RelationshipTypeId)))
                                   .ToList().Each(s => RefreshSubscriber(s.Id));
            }
        }

        /// <summary>
        /// Refreshes each subscriber that holds an element whose Id equals the updated element id.
        /// </summary>
        private void ReferenceDataItemUpdated(Guid elementId)
        {
            GetSubscriberCopy().Where(s => s.Elements.Any((e) => e.Id == elementId)).ToList().Each(s => RefreshSubscriber(s.Id));
        }

        /// <summary>
        /// Returns a new Subscription bound to this store and the provider for the given id.
        /// </summary>
        public Subscription Subscribe(Guid id)
        {
            return new Subscription(id, this, provider);
        }

        /// <summary>
        /// Registers a subscriber under the id, or reuses the one already there. It then queues its
        /// data fetch and returns one placeholder series per element, each flagged ClearData and
        /// set to the current user range and timestamp. A reused subscriber keeps its original
        /// callback, elements and counts; only its cancel token is replaced, which cancels work
        /// started under the old token.
        /// </summary>
        public IList<TimeSeriesData> Subscribe(Guid id, Action<IList<TimeSeriesData>> callback, IList<SubscriberPreferences> elementSubscriptions, 
            int numberOfSamples, int maxCount, TimeSeriesType dataType)
        {
            DataSourceSubscriptionInfo? newSubscriber = null;
            var initialData = new List<TimeSeriesData>();
            try
            {
                var whichChanged = TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged; // At least time range and timestamp changed
                // Lookup, creation and element population run under the lock, so two callers with
                // the same id cannot both add it.
                lock (subscriberListLock)
                {
                    newSubscriber = (from s in subscriberList where s.Key == id select s.Value).FirstOrDefault();
                    if (newSubscriber == null)
                    {
                        newSubscriber = new DataSourceSubscriptionInfo(id, callback, dataType, numberOfSamples, maxCount)
                        {
                            CancelToken = new CancellationTokenSource()
                        };
                        subscriberList.Add(id, newSubscriber);

                        // Elements are resolved while the lock is held, and resolving them
                        // includes provider lookups for scales and primary speeds.
                        PopulateSubscriberWithElements(elementSubscriptions, newSubscriber);
                    }
                    else
                    {
                        // Kill existing subscriptions so new parameters are taken into account
                        newSubscriber.CancelToken.Cancel();
                        newSubscriber.CancelToken = new CancellationTokenSource();
                    }
                }

                // Get the new data
                AddSubscriber(newSubscriber, whichChanged);
            }
            catch (Exception e)
            {
                // On failure, the error is logged and posted to the UI notifier through UI.Update.
                // The caller still gets placeholders if the subscriber was created before the
                // failure.
                var errMessage = $"DataStore({name})::Failed to subscribe";
                e.Log(errMessage);

                UI.Update(() =>
                {
                    UI.Notifier.Notify = errMessage;
                });
            }

            if (newSubscriber != null)
            {
                // Need to get the correct data
                var userTimes = GetUserTimes();
                foreach (var element in newSubscriber.Elements)
                {
                    initialData.Add(new TimeSeriesData(element, userTimes.Item2, userTimes.Item1)
                    {
                        ClearData = true
                    });
                }
            }

            return initialData;
        }

        /// <summary>
        /// Gets time and mode, or prepares sensible defaults if the user time
        /// source is not available.
        /// </summary>
        /// <returns>The user's time and mode, or a sensible default.</returns>
        private Tuple<DateTime, Range<DateTime>, TimeSeriesMode> GetUserTimes()
        {
            if(userTimeSource != null)
            {
                return userTimeSource.GetTime(CacheId.Empty);
            }

            // The default is a MinValue timestamp, an empty MinValue range and Historical mode.
            // With it, UpdateSubscriber never starts live streaming when there is no user time
            // source.
            return Tuple.Create(DateTime.MinValue, new Range<DateTime>(DateTime.MinValue, DateTime.MinValue), TimeSeriesMode.Historical);
        }

        /// <summary>
        /// Turns each preference into a CacheId and adds it unless an equal CacheId is already
        /// present. For speed references, it also picks an active associated element: another
        /// element with the same AssociatedId whose "Is Primary" attribute is true at server time.
        /// Example: with two speed elements on one tachometer and only the second marked primary,
        /// the first gets the second's ElementId. The second stays at Guid.Empty, because it never
        /// matches itself.
        /// </summary>
        private void PopulateSubscriberWithElements(IList<SubscriberPreferences> elementSubscriptions, DataSourceSubscriptionInfo subscriber)
        {
            foreach (var subscriptionPreference in elementSubscriptions)
            {

                var activeAssociatedItem = Guid.Empty;
                if (DataReference.IsSpeedReference(subscriptionPreference.RelationTypeId))
                {
                    var primarySpeed = elementSubscriptions.FirstOrDefault((el) =>
                                                                            {
                                                                                var isPrimarySpeed = false;
                                                                                if ((el.ElementId != subscriptionPreference.ElementId) && (el.AssociatedId == subscriptionPreference.AssociatedId))
                                                                                {
                                                                                    // If this speed shaft is associated with same tacho as another (i.e. five axially mounted proxies at same rotated angle)
                                                                                    var isPrimary = provider.GetAttributeValue(Guid<IAsset>.FromRaw(el.ElementId), "Is Primary", provider.GetServerTime());
                                                                                    if ((isPrimary != null) && (bool)isPrimary)
                                                                                    {
                                                                                        isPrimarySpeed = true;
                                                                                    }
                                                                                }

                                                                                return isPrimarySpeed;
                                                                            });

                    if (primarySpeed != null)
                    {
                        activeAssociatedItem = primarySpeed.ElementId;
                    }
                }

                var cacheId = GetCacheId(subscriber.Id, subscriptionPreference);
                cacheId.ActiveAssociatedId = activeAssociatedItem;
                // Equality is decided by CacheId, and ActiveAssociatedId is set before the check.
                if (!subscriber.Elements.Contains(cacheId)) subscriber.Elements.Add(cacheId);
            }
        }

        /// <summary>
        /// Builds the CacheId for one preference from the asset given by ElementId, the attribute
        /// with its encoding, and the unit name of the first preferred scale for the plain
        /// attribute name. When there is no such scale, the unit name is an empty string.
        /// Relationship id, subscription id and name are set after construction.
        /// </summary>
        private CacheId GetCacheId(Guid subscriptionId, SubscriberPreferences basedOn)
        {
            var assetId = Guid<IAsset>.FromRaw(basedOn.ElementId);
            var assocId = basedOn.AssociatedId;
            var attributeName = basedOn.AttributeName;
            var attriubteWithEncoding = basedOn.AttributeWithEncoding;
            var relationTypeId = basedOn.RelationTypeId;
            var relationshipOrder = basedOn.RelationshipOrder;
            var relationshipId = basedOn.RelationshipId;
            var relationshipName = basedOn.RelationshipName;
        
            var scaleType = (provider.GetPreferred(assetId, attributeName, PreferenceType.Scale) as IList<ScaleType>)?.FirstOrDefault();
            var cacheId = new CacheId(assetId, assocId, attriubteWithEncoding, scaleType?.Unit?.Name ?? string.Empty, relationTypeId, relationshipOrder, string.Empty);
            cacheId.RelationshipId = relationshipId;
            cacheId.SubscriptionId = subscriptionId;
            cacheId.Name = relationshipName;

            return cacheId;
        }

        /// <summary>
        /// Pairs every time source with the same flags. In Running mode, it first subscribes the
        /// subscriber for live updates directly and then queues a historical fetch for the current
        /// range. In other modes, only the queued fetch runs. Called with a temporary subscriber,
        /// it fetches only that subscriber's elements.
        /// </summary>
        private void UpdateSubscriber(DataSourceSubscriptionInfo subscriber, TimeChanges timeChanges, bool needsCancellation)
        {
            // Time depends on which source is valid given the current mode
            var userTimes = GetUserTimes();

            var dataTimeSources = new List<Tuple<ITimeService, TimeChanges>>();
            foreach (var source in timeSources.ToList())
            {
                dataTimeSources.Add(Tuple.Create(source, timeChanges));
            }

            if (TimeSeriesMode.Running == userTimes.Item3)
            {
                // Subscribe for realtime updates from most recent sample, up to max count
                SubscribeForDataForOne(subscriber, dataTimeSources);
            }
            // Get Historic data from the range given
            GetData(subscriber, dataTimeSources, userTimes.Item3, needsCancellation);
        }

        /// <summary>
        /// Removes the subscriber and drops its pending jobs from both static schedulers, all under
        /// the lock; the nested locks taken by GetSubscriberCopy and RemoveSubscriber are
        /// reentrant. An unknown id still clears the scheduler entries. Failures are logged and
        /// posted to the UI notifier.
        /// </summary>
        public void Unsubscribe(Guid id)
        {
            try
            {
                lock (subscriberListLock)
                {
                    // Remove from subscriber list - Treat stop data as actual "stop" call for host to stop and not destroy object. Subscription or resubscription to follow up and allocate objects as needed.
                    var currentSubscriber = GetSubscriberCopy().FirstOrDefault(s => s.Id == id);
                    if (currentSubscriber != null)
                        RemoveSubscriber(currentSubscriber.Id);

                    Request.Remove(id);
                    Callback.Remove(id);
                }
            }
            catch (Exception e)
            {
                var errMessage = $"DataStore({name})::Failed to unsubscribe";
                e.Log(errMessage);

                UI.Update(() =>
                {
                    UI.Notifier.Notify = errMessage;
                });
            }
        }

        /// <summary>
        /// An iterator, so nothing runs until the caller enumerates, and each active source is
        /// queried when the loop reaches it. It fetches once for a temporary subscriber that is not
        /// registered, so nothing is streamed afterwards. Each returned batch is converted to local
        /// time before it is yielded.
        /// </summary>
        public IEnumerable<IList<TimeSeriesData>> GetData(Guid id, IList<SubscriberPreferences> subscriberInfo, IList<ITimeService> dataTimeSources, int numberOfSamples, int maxCount, DataRetrievalAlgorithm retrievalType = DataRetrievalAlgorithm.Expand)
        {
            var newSubscriber = new DataSourceSubscriptionInfo(id, null, TimeSeriesType.WholeLine, numberOfSamples, maxCount)
            {
                CancelToken = new CancellationTokenSource()
            };

            var newElements = new List<CacheId>();
            subscriberInfo.Each(subInfo =>
            {
                newElements.Add(GetCacheId(id, subInfo));
            });

            // Example: with numberOfSamples 100 and maxCount 5000, all-static elements ask for 100
            // samples and any other mix asks for 5000. An empty list counts as all-static.
            var maxSamples = newElements.All(e => DataReference.IsStaticDataSource(e.RelationshipTypeId)) ? numberOfSamples : maxCount;
            foreach (var ds in dataSources.ToList())
            {
                if (ds.IsActive())
                {
                    var data = ds.GetData(newElements, dataTimeSources, retrievalType, maxSamples, newSubscriber.CancelToken);
                    foreach (var dsd in data)
                    {
                        dsd.Each(tsd => tsd.ConvertToLocalTime());
                        yield return dsd;
                    }
                }
            }
        }

        /// <summary>
        /// Uses every injected time source and the default Expand retrieval.
        /// </summary>
        public IEnumerable<IList<TimeSeriesData>> GetData(Guid id, IList<SubscriberPreferences> subscriberInfo, int numberOfSamples, int maxCount)
        {
            return GetData(id, subscriberInfo, timeSources, numberOfSamples, maxCount);
        }

        /// <summary>
        /// Adds elements to a registered subscriber. It fetches only the trace groups the additions
        /// touch, unless the subscriber then has state elements, in which case it refetches
        /// everything. An empty request or an unknown id returns an empty list; otherwise one
        /// ClearData placeholder per element is returned. Everything, including the queueing, runs
        /// under the lock.
        /// </summary>
        public IList<TimeSeriesData> AddItems(Guid id, IList<SubscriberPreferences> itemsToAdd)
        {
            var currentDataForInitialization = new List<TimeSeriesData>();
            if (itemsToAdd.Count <= 0)
            {
                return currentDataForInitialization;
            }

            DataSourceSubscriptionInfo? newSubscriber = null;
            lock (subscriberListLock)
            {
                var currentSubscriber = (from s in subscriberList where s.Key == id select s).FirstOrDefault();
                // For a missing id, the default pair has Key Guid.Empty, so this check fails for
                // any id that is not empty.
                if (currentSubscriber.Key == id)
                {
                    newSubscriber = currentSubscriber.Value;
                    var addedItems = (from pref in itemsToAdd select GetCacheId(newSubscriber.Id, pref)).ToList();
                    // Computed against the elements as they were before the additions, since
                    // PopulateSubscriberWithElements below changes them.
                    var newTraceCacheIdsOnly = GetAddedTraceCacheIds(newSubscriber.Elements, addedItems);

                    // Shares the registered token, so a later cancellation of the subscriber also
                    // reaches this partial fetch.
                    var tempSubscriber = new DataSourceSubscriptionInfo(newSubscriber.Id,
                        newSubscriber.Callback, newSubscriber.Type, newSubscriber.SampleCount, newSubscriber.MaxCount)
                    {
                        CancelToken = newSubscriber.CancelToken,
                        Elements = newTraceCacheIdsOnly
                    };

                    PopulateSubscriberWithElements(itemsToAdd, newSubscriber);

                    var whichChanged = TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged; // At least time range and timestamp changed
                    if (newSubscriber.Elements.Any(elementId => elementId.RelationshipTypeId == DataReference.HasManyStates))
                    {
                        // If we add a CMS trace to state subscriber, we must update entire state subscriber
                        UpdateSubscriber(newSubscriber, whichChanged, true);
                    }
                    else
                    {
                        // With needsCancellation false, GetData cancels nothing unless the shared
                        // token was already cancelled.
                        UpdateSubscriber(tempSubscriber, whichChanged, false);
                    }
                }

                if (newSubscriber != null)
                {
                    // Need to get the correct data
                    var userTimes = GetUserTimes();
                    foreach (var element in newSubscriber.Elements)
                    {
                        currentDataForInitialization.Add(new TimeSeriesData(element, userTimes.Item2, userTimes.Item1)
                        {
                            ClearData = true
                        });
                    }
                }
            }
            return currentDataForInitialization;
        }

        /// <summary>
        /// Groups both lists by AssociatedId. For each group of additions, a matching existing
        /// group contributes all its current members plus the additions not equal to any of them.
        /// An unmatched group contributes all its additions, and existing groups with no additions
        /// are left out. Example: existing X{A1,A2} and Y{B1} with additions X{A2,A3} and Z{C1}
        /// give A1, A2, A3 and C1.
        /// </summary>
        private static IList<CacheId> GetAddedTraceCacheIds(IList<CacheId> existingSubscriberIds, IList<CacheId> adds)
        {
            var newTraceCacheIdsForThisSubscriber = new List<CacheId>();

            var matchingGroupsExisting = existingSubscriberIds.GroupBy(se => se.AssociatedId).ToList();
            foreach (var matchingGroupNew in adds.GroupBy(nse => nse.AssociatedId))
            {
                var subscriberHasThisTrace = false;
                foreach (var matchingGroupExisting in matchingGroupsExisting)
                {
                    // Update all existing CacheIds that have same AssociatedId with duplicate.
                    if (matchingGroupExisting.Key == matchingGroupNew.Key)
                    { 
                        subscriberHasThisTrace = true;

                        // Add new CacheIds for user's traces
                        var membersNew = matchingGroupNew.ToList();
                        var membersExisting = matchingGroupExisting.ToList();
                        var membersToAdd = membersNew.Where(memberAdded => membersExisting.All(memberExisting => memberExisting != memberAdded)).ToList();
                        newTraceCacheIdsForThisSubscriber.Append(membersExisting).Append(membersToAdd);
                    }
                }

                // Add all CacheIds for user's new traces
                if (subscriberHasThisTrace == false) 
                {
                    var membersToAdd = matchingGroupNew.ToList();
                    newTraceCacheIdsForThisSubscriber.Append(membersToAdd);
                }
            }

            return newTraceCacheIdsForThisSubscriber;
        }

        /// <summary>
        /// For each group of removals with a matching existing group, keeps that group's members
        /// that are not equal to any removal. A group of removals with no match contributes its
        /// removal ids as they are, and existing groups the removals do not touch are left out.
        /// Example: existing X{A1,A2,A3} with removals X{A2} and Z{C1} gives A1, A3 and C1.
        /// Removing X{A1} from X{A1} gives nothing.
        /// </summary>
        private static IList<CacheId> GetRemovedTraceCacheIds(IList<CacheId> existingSubscriberIds, IList<CacheId> removedIds)
        {
            var newTraceCacheIdsForThisSubscriber = new List<CacheId>();

            var matchingGroupsExisting = existingSubscriberIds.GroupBy(se => se.AssociatedId).ToList();
            foreach (var matchingGroupNew in removedIds.GroupBy(nse => nse.AssociatedId))
            {
                var subscriberHasThisTrace = false;
                foreach (var matchingGroupExisting in matchingGroupsExisting)
                {
                    // Update all existing CacheIds that have same AssociatedId with duplicate.
                    if (matchingGroupExisting.Key == matchingGroupNew.Key)
                    {
                        subscriberHasThisTrace = true;

                        // Remove new CacheIds for user's traces
                        var membersNew = matchingGroupNew.ToList();
                        var membersExisting = matchingGroupExisting.ToList();
                        var removedCacheIdsForThisTrace = membersNew.Where(memberRemoved => membersExisting.Any(memberExisting => memberExisting == memberRemoved)).ToList();
                        var memtersToKeep = membersExisting.Where(existingSubscriberElement => removedCacheIdsForThisTrace.All(removedCacheId => removedCacheId != existingSubscriberElement)).ToList();  // Remove Duplicates Individually by RelType
                        newTraceCacheIdsForThisSubscriber.Append(memtersToKeep);
                    }
                }

                // Add all CacheIds for user's other traces
                if (subscriberHasThisTrace == false) 
                {
                    var membersOtherTraces = matchingGroupNew.ToList();
                    newTraceCacheIdsForThisSubscriber.Append(membersOtherTraces);
                }
            }

            return newTraceCacheIdsForThisSubscriber;
        }

        /// <summary>
        /// Removes elements from a registered subscriber and chooses what to refetch. The remaining
        /// members of the touched trace groups are fetched if there are any. Otherwise, if an
        /// alarm-events element remains, the whole subscriber is refetched; if not, the removed ids
        /// are unsubscribed from every data source. Returns one ClearData placeholder per remaining
        /// element, or an empty list for an empty request or an unknown id.
        /// </summary>
        public IList<TimeSeriesData> RemoveItems(Guid id, IList<SubscriberPreferences> itemsToRemove)
        {
            DataSourceSubscriptionInfo? newSubscriber = null;
            var currentDataForInitialization = new List<TimeSeriesData>();

            IList<CacheId> removedIds = new List<CacheId>();
            if (itemsToRemove.Count > 0)
            {
                lock (subscriberListLock)
                {
                    var currentSubscriber = (from s in subscriberList where s.Key == id select s).FirstOrDefault();
                    if (currentSubscriber.Key == id)
                    {
                        newSubscriber = currentSubscriber.Value;
                        foreach (var pref in itemsToRemove)
                        {
                            var newCacheId = GetCacheId(newSubscriber.Id, pref);
                            removedIds.Add(newCacheId);
                        }

                        // Computed before the removal below, so it still sees the group members
                        // that stay.
                        var newTraceCacheIdsOnly = GetRemovedTraceCacheIds(newSubscriber.Elements, removedIds);
                        // Each removed id takes out one equal element, and ids that are not
                        // present are skipped.
                        removedIds.Each(item => newSubscriber.Elements.Remove(item));

                        var whichChanged = TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged; // At least time range and timestamp changed
                        if (newTraceCacheIdsOnly.Any())
                        {
                            var tempSubscriber = new DataSourceSubscriptionInfo(newSubscriber.Id,
                            newSubscriber.Callback, newSubscriber.Type, newSubscriber.SampleCount, newSubscriber.MaxCount)
                            {
                                CancelToken = newSubscriber.CancelToken,
                                Elements = newTraceCacheIdsOnly
                            };

                            UpdateSubscriber(tempSubscriber, whichChanged, false);
                        }
                        else if (newSubscriber.Elements.Any(elementId => elementId.RelationshipTypeId == DataReference.HasManyAlarmEvents))
                        {
                            // If this was the last Scale trace element, change to AlarmEvents element
                            UpdateSubscriber(newSubscriber, whichChanged, true);
                            
                        }
                        else
                        {
                            // The data sources are told to unsubscribe a temporary subscriber that
                            // has the same subscriber id but holds only the removed ids.
                            var tempSubscriber = new DataSourceSubscriptionInfo(newSubscriber.Id,
                            newSubscriber.Callback, newSubscriber.Type, newSubscriber.SampleCount, newSubscriber.MaxCount) { Elements = new List<CacheId>(removedIds) };
                            UnsubscribeForDataForOne(tempSubscriber);
                        }
                    }
                }
            }
            // Built after the lock is released, from the registered subscriber's remaining
            // elements.
            if (newSubscriber != null)
            {
                // Need to get the correct data
                var userTimes = GetUserTimes();
                foreach (var element in newSubscriber.Elements)
                {
                    currentDataForInitialization.Add(new TimeSeriesData(element, userTimes.Item2, userTimes.Item1)
                    {
                        ClearData = true
                    });
                }
            }

            return currentDataForInitialization;
        }

        /// <summary>
        /// Takes a snapshot under the lock. The element, associated-element and removed-point lists
        /// are copied through the CacheId copy constructor, so edits to the copies' lists do not
        /// reach the registry. The callback and the CancellationTokenSource are shared, so
        /// cancelling a copy's token cancels the registered one.
        /// </summary>
        private IList<DataSourceSubscriptionInfo> GetSubscriberCopy()
        {
            IList<DataSourceSubscriptionInfo> currentListCopy = new List<DataSourceSubscriptionInfo>();

            lock(subscriberListLock)
            {
                foreach (var subscriptionPair in subscriberList)
                {
                    IList<CacheId> tempElements = subscriptionPair.Value.Elements.Select(cid => new CacheId(cid)).ToList();
                    IList<CacheId> tempAssociatedElements = subscriptionPair.Value.AssociatedElements.Select(cid => new CacheId(cid)).ToList();
                    IList<CacheId> tempRemovedElements = subscriptionPair.Value.RemovedPoints.Select(cid => new CacheId(cid)).ToList();
                    currentListCopy.Add(new DataSourceSubscriptionInfo(subscriptionPair.Value.Id, subscriptionPair.Value.Callback, subscriptionPair.Value.Type, 
                        subscriptionPair.Value.SampleCount, subscriptionPair.Value.MaxCount) { Elements = tempElements, AssociatedElements = tempAssociatedElements, CancelToken = subscriptionPair.Value.CancelToken, RemovedPoints = tempRemovedElements });
                }
            }

            return currentListCopy;
        }

        /// <summary>
        /// This method is used for testing only.
        /// If a non-unit test desires to call this method - they must go through the main Subscribe method!!
        /// </summary>
        public void TestSubscribe(Guid id, Action<IList<TimeSeriesData>> callback, IList<SubscriberPreferences> elementSubscriptions, int numberOfSamples, int maxCount, TimeSeriesType dataType)
        {
            // Registers elements straight from each preference's ToCacheId, with no provider
            // lookups and no fetch. Dictionary.Add throws ArgumentException if the id is already
            // registered.
            lock (subscriberListLock)
            {
                IList<CacheId> elements = new List<CacheId>();
                elementSubscriptions.Each(sub => { elements.Add(sub.ToCacheId()); });
                var newSubscriber = new DataSourceSubscriptionInfo(id, callback, dataType, numberOfSamples, maxCount) { Elements = elements, CancelToken = new CancellationTokenSource() };

                subscriberList.Add(id, newSubscriber);
            }
        }
    }
}
