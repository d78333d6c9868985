/*
 * Keeps an in-memory buffer of event records, with a per-view cache for live views, in front of a
 * data source that derived classes supply through virtual hooks. By default the source reports
 * itself inactive, so every public read returns empty results and every write does nothing until a
 * subclass overrides GetIsSourceActive. Reads go through GetEventData, which serves a live view
 * from its running cache when it can and otherwise queries history. A history query refetches from
 * the source only when the buffer cannot cover the requested window, then filters the result by
 * attribute, source and selection. Add, edit and delete calls change the buffer and every running
 * cache under one lock, push the change to the source, and raise notification events on background
 * tasks. Selection changes in the location store clear the running caches, and database open and
 * close signals reset the buffer.
 */
namespace Normevex.Core.Service
{

    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Mutable shared state (BufferedEvents, BufferedTimeRange, runningEventsMap) is only changed
    /// under Lock. The lock is a C# monitor, so methods that already hold it can call
    /// UpdateBufferedEvents, which locks again, without deadlocking.
    /// </summary>
    public abstract class BaseEventService : IEventDataServiceType, IEventDataServiceEventsType, IEventDataAuditServiceType
        {
            /// <summary>
            /// Source of the current selection. GetSelectedElements and the Find* helpers read it,
            /// and its IsSelected notifications clear the running caches.
            /// </summary>
            private readonly IStore locationStore;
            protected readonly object Lock = new object();

            protected readonly IProvider Provider;
            private readonly IProviderEvents providerEvents;

            /// <summary>
            /// Held newest first by CursorTime. UpdateBufferedEvents treats index 0 as the newest
            /// and the last index as the oldest record, so anything that adds to the buffer must
            /// keep that order.
            /// </summary>
            protected IList<CmsEventRecordView> BufferedEvents { get; private set; } = new List<CmsEventRecordView>();

            /// <summary>
            /// A range whose Start and End both equal DateTime.MinValue means nothing is buffered,
            /// and GetHistoricalEventData then always refetches.
            /// </summary>
            protected Range<DateTime> BufferedTimeRange = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);

            protected IList<CmsEventRecordView> UserEvents { get; } = new List<CmsEventRecordView>();

            protected IList<CmsEventRecordView> StateEvents { get; } = new List<CmsEventRecordView>();

            /// <summary>
            /// Keyed by GetRunningHashKey of a view's id list. Item1 is the fromTime of that view's
            /// last request, Item2 is the id list, and Item3 is the event list last returned to
            /// that view, which UpdateRunningCache and DeleteEventData then edit in place.
            /// </summary>
            private readonly IDictionary<int, Tuple<DateTime, IList<Guid<IAsset>>, IList<CmsEventRecordView>>> runningEventsMap = new Dictionary<int, Tuple<DateTime, IList<Guid<IAsset>>, IList<CmsEventRecordView>>>();
            /// <summary>
            /// Starts true, so the first DatabaseInitialized does not go through DatabaseClosed
            /// first.
            /// </summary>
            private bool isClosed = true;

            /// <summary>
            /// Sets the default cap of 1000 records per non-export query and subscribes to
            /// selection changes. The handler ignores its arguments and only clears the running
            /// caches.
            /// </summary>
            protected BaseEventService(IProvider provider, IProviderEvents providerEvents, IStore locationStore)
            {
                this.locationStore = locationStore;
                this.Provider = provider;
                this.providerEvents = providerEvents;
                this.MaximumEvents = 1000;

                this.locationStore.RegisterPropertyChangedNotification("IsSelected", (location, service, sender, value) => this.LocationStoreUpdated(), true);
            }

            public int MaximumEvents { get; set; }

            #region EventDatabase Calls

            /// <summary>
            /// Without provider events the service never receives database open and close signals,
            /// so the buffer is never reset or loaded by them.
            /// </summary>
            public virtual void Start()
            {
                if (!this.providerEvents.IsNotNull())
                {
                    return;
                }
                this.providerEvents.DatabaseClosedEvent += this.DatabaseClosed;
                this.providerEvents.DatabaseInitializedEvent += this.DatabaseInitialized;
            }

            private void DatabaseInitialized()
            {
                this.InitializeInner();
            }

            /// <summary>
            /// Dropping every running entry forces the next running request for any view through
            /// GetHistoricalEventData. That path recomputes its result against the new selection.
            /// </summary>
            private void LocationStoreUpdated()
            {
                lock (this.Lock)
                {
                    if (this.runningEventsMap.Any())
                    {
                        this.runningEventsMap.Clear();
                    }
                }
            }

            /// <summary>
            /// Reopening an open database first runs the close path so the old buffer and range are
            /// cleared. Then the service is marked open and EventsLoadedEvent is raised.
            /// </summary>
            private void InitializeInner()
            {
                if (!this.isClosed)
                {
                    this.DatabaseClosed();
                }
                this.isClosed = false;
                this.GetEventsFromSource(this.MaximumEvents);
            }

            /// <summary>
            /// Only raises EventsLoadedEvent on a background task, so the event can fire after this
            /// method returns.
            /// </summary>
            protected void GetEventsFromSource(int maxCount)
            {
                this.EventsLoaded();
            }

            /// <summary>
            /// The base answer is false, and IsActive relies on it, so a subclass must override
            /// this for any data call to take effect.
            /// </summary>
            protected virtual bool GetIsSourceActive()
            {
                return false;
            }

            protected virtual bool GetCanManageSource()
            {
                return false;
            }

            protected virtual void UpdateEventsAtSource(IList<CmsEventRecordView> addEvents, IList<CmsEventRecordView> editEvents, IList<CmsEventRecordView> deleteEvents, bool useEventTimes)
            {
            }

            protected virtual void DeleteFromSource(DateTime fromTime, DateTime toTime)
            {
            }

            protected virtual IList<CmsEventRecordView> GetEventsFromDataSource(DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IList<Location> assetList)
            {
                return new List<CmsEventRecordView>();
            }

            protected virtual Range<DateTime> GetEventRangeFromDataSource()
            {
                return new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
            }

            /// <summary>
            /// SetEventData calls this whenever state events are passed, so a subclass that accepts
            /// them must override it.
            /// </summary>
            protected virtual IList<CmsEventRecordView> GetExistingUserEvents(IList<CmsEventRecordView> userEvents)
            {
                throw new NotImplementedException("Need to implement GetExistingUserEvents");
            }

            /// <summary>
            /// Takes no lock of its own. Every caller in this class already holds Lock when it
            /// calls this method.
            /// </summary>
            public IList<CmsEventRecordView> GetUserEventsInner()
            {
                return BufferedEvents
                    .Where(ev => ev.EventType == EventType.UserDefinedState)
                    .OrderByDescending(ev => ev.Event.CursorTime)
                    .ToList();
            }

            /// <summary>
            /// Runs under Lock so it cannot interleave with reads or merges. A failure while
            /// clearing is only logged, and the service is still marked closed.
            /// </summary>
            private void DatabaseClosed()
            {
                lock (this.Lock)
                {
                    try
                    {
                        if (!this.isClosed)
                        {
                            this.BufferedEvents.Clear();
                            this.BufferedTimeRange = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
                        }
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to close Rack Event Service");
                    }
                    this.isClosed = true;
                }
            }

            #endregion

            #region IEventDataService Calls

            public virtual bool IsActive()
            {
                return this.GetIsSourceActive();
            }

            /// <summary>
            /// Only UserDefinedState records are considered. They are split by Id against what the
            /// source already holds: matches become edits and the rest become additions. The buffer
            /// and running caches are left unchanged, and the combined list is reported through
            /// UserEventDataUpdated.
            /// </summary>
            public void SetEventData(IList<CmsEventRecordView> eventDataList)
            {
                if(!this.IsActive())
                {
                    return;
                }

                lock (this.Lock)
                {
                    var newStateEventInfos = eventDataList.Where(ev => ev.EventType == EventType.UserDefinedState).ToList();
                    if (newStateEventInfos.Any())
                    {
                        var existingEvents = this.GetExistingUserEvents(newStateEventInfos);
                        var editEvents = newStateEventInfos.Where(ev => existingEvents.Any(exEv => exEv.Id == ev.Id)).ToList();
                        var addEvents = newStateEventInfos.Where(ev => existingEvents.All(exEv => exEv.Id != ev.Id)).ToList();

                        this.UpdateEventsAtSource(addEvents, editEvents, new List<CmsEventRecordView>(), false);
                        this.UserEventDataUpdated(addEvents.Append(editEvents));
                    }
                }
            }

            /// <summary>
            /// A running request is served from its cache only when one exists for the same id set
            /// and the new fromTime is not earlier than the cached one. For example, with a cache
            /// from 10:00, a request from 10:05 is served from the cache and a request from 09:55
            /// is queried again. Non-running requests drop the view's cache entry. Callers receive
            /// clones, so changing the returned records does not change the cached ones.
            /// </summary>
            public IList<CmsEventRecordView> GetEventData(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime, bool isRunning, bool isExport = false)
            {
                IList<CmsEventRecordView> results = new List<CmsEventRecordView>();
                if(!this.IsActive())
                {
                    return results;
                }

                lock (this.Lock)
                {
                    var hashKey = GetRunningHashKey(topLevelElementId);
                    IList<CmsEventRecordView> eventData;
                    Tuple<DateTime, IList<Guid<IAsset>>, IList<CmsEventRecordView>> cachedTime;
                    // Short-circuit order matters here: the map is only probed for running
                    // requests.
                    if (isRunning && this.runningEventsMap.TryGetValue(hashKey, out cachedTime) && fromTime >= cachedTime.Item1)
                    {
                        eventData = GetBufferedEventData(cachedTime.Item3, fromTime, toTime);

                        // State events are fetched fresh for every cached read and merged with
                        // Union, which drops records that compare equal.
                        var stateEvents = this.GetStateEvents(topLevelElementId, fromTime, toTime);
                        Log.AtDebug($"GetEventData EventService:  {this.GetType()}" + " State Events: " + stateEvents.Count + " fromTime: " + fromTime + " toTime: " + toTime);
                        eventData = eventData.Union(stateEvents).ToList();

                        // Storing the new fromTime lets later requests that start at or after it
                        // keep using this cache.
                        this.runningEventsMap[hashKey] = Tuple.Create(fromTime, topLevelElementId, eventData);
                    }
                    else
                    {
                        eventData = this.GetHistoricalEventData(topLevelElementId, fromTime, toTime, isExport);
                        if (isRunning)
                        {
                            this.runningEventsMap[hashKey] = Tuple.Create(fromTime, topLevelElementId, eventData);
                        }
                        else
                        {
                            this.runningEventsMap.Remove(hashKey);
                        }
                    }

                    results = eventData.Select(ev => ev.Clone()).ToList();
                }
                return results;
            }

            protected virtual IList<CmsEventRecordView> GetStateEvents(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime)
            {
                return new List<CmsEventRecordView>();
            }

            /// <summary>
            /// Sums the hash codes into a long that starts at the list length, so the key does not
            /// depend on id order. For example, two ids hashing to 5 and 7 give 2+5+7=14, and the
            /// long 14 hashes to 14.
            /// </summary>
            private static int GetRunningHashKey(IList<Guid<IAsset>> ids)
            {
                long key = ids.Count;
                foreach (var id in ids)
                {
                    key += id.GetHashCode();
                }
                return key.GetHashCode();
            }

            /// <summary>
            /// Folds newly arrived events into every running view. Events are sorted newest first,
            /// filtered per view by GetRelatedEvents against that view's ids and the current
            /// selection, and each one replaces the cached record with the same Event.Id or is
            /// added to the end of that view's list. Clones of addEvents are returned, and
            /// EventDataAdded uses their count to decide whether to notify.
            /// </summary>
            private IList<CmsEventRecordView> UpdateRunningCache(IList<CmsEventRecordView> eventData)
            {
                var orderedData = eventData.OrderByDescending(x => x.Event.CursorTime).ToList();
                IList<CmsEventRecordView> result;
                lock (this.Lock)
                {
                    IList<CmsEventRecordView> addEvents = new List<CmsEventRecordView>();
                    var selectedElements = GetSelectedElements(this.locationStore);
                    foreach (var kv in this.runningEventsMap)
                    {
                        var relatedEvents = this.GetRelatedEvents(kv.Value.Item2, orderedData, selectedElements);
                        foreach (var relEv in relatedEvents)
                        {
                            if (addEvents.All(ev => ev.Event.Id != relEv.Event.Id))
                            {
                                addEvents.Append(relEv);
                            }
                        }

                        // UserDefinedState events are merged in for every view whether or not
                        // GetRelatedEvents kept them. Distinct then stops a record present in both
                        // lists from being written twice.
                        foreach (var editData in relatedEvents.Append(orderedData.Where(x => x.EventType == EventType.UserDefinedState)).OrderByDescending(x => x.Event.CursorTime).Distinct().ToList())
                        {
                            var foundData = kv.Value.Item3.FirstOrDefault(x => x.Event.Id == editData.Event.Id);
                            if (foundData != null)
                            {
                                var foundDataIndex = kv.Value.Item3.IndexOf(foundData);
                                kv.Value.Item3[foundDataIndex] = editData;
                            }
                            else
                            {
                                kv.Value.Item3.Add(editData);
                            }
                        }
                    }

                    result = addEvents.Select(ev => ev.Clone()).ToList();
                }
                return result;
            }

            /// <summary>
            /// Both bounds are inclusive after converting to UTC. The state record
            /// (UserDefinedState or Rule) is the first in list order that lies before the window,
            /// which gives a view the state that was in force when its window opens.
            /// </summary>
            private static IList<CmsEventRecordView> GetBufferedEventData(IList<CmsEventRecordView> runningEvents, DateTime fromTime, DateTime toTime)
            {
                IList<CmsEventRecordView> result = new List<CmsEventRecordView>();
                var fromTimeUtc = fromTime.ToUniversalTime();
                var toTimeUtc = toTime.ToUniversalTime();
                var data = runningEvents.Where(ev => ev.Event.CursorTime >= fromTimeUtc && ev.Event.CursorTime <= toTimeUtc).ToList();
                var stateEventBeforeFrom = runningEvents.FirstOrDefault(ev => IsStateEvent(ev.EventType) && ev.Event.CursorTime < fromTimeUtc);
                if (stateEventBeforeFrom.IsNotNull())
                {
                    result.Add(stateEventBeforeFrom);
                }
                result.Append(data);
                return result;
            }

            /// <summary>
            /// Refetches from the source when exporting, when nothing is buffered, when the buffer
            /// starts after fromTime or ends before toTime, or when the buffer already holds
            /// maxCount records. For example, with a buffer of 08:00–12:00 holding 200 records and
            /// the default cap, a 09:00–11:00 request is served from the buffer, while a
            /// 07:00–11:00 request is fetched again.
            /// </summary>
            private IList<CmsEventRecordView> GetHistoricalEventData(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime, bool isExport)
            {
                var fromTimeUtc = fromTime.ToUniversalTime();
                var toTimeUtc = toTime.ToUniversalTime();
                // Exports are uncapped, so they always go to the source and can fill the buffer
                // past MaximumEvents.
                var maxCount = isExport ? int.MaxValue : this.MaximumEvents;
                IList<CmsEventRecordView> cmsEvents;
                if (isExport || (this.BufferedTimeRange.Start == DateTime.MinValue && this.BufferedTimeRange.End == DateTime.MinValue) || this.BufferedTimeRange.Start > fromTimeUtc || this.BufferedTimeRange.End < toTimeUtc || this.BufferedEvents.Count >= maxCount)
                {
                    // The fetch is scoped to all Diagram and StatefulMachine elements,
                    // deduplicated by AssetId, not to the requested ids. Narrowing to those ids
                    // happens afterwards in GetRelatedEvents.
                    var diagrams = this.Provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Diagram);
                    var exDiag = this.Provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.StatefulMachine);
                    var includeDiagrams = diagrams.Concat(exDiag).DistinctBy(xa => xa.AssetId).ToList();
                    cmsEvents = this.GetEventsFromDataSource(fromTimeUtc, toTimeUtc, maxCount, includeDiagrams);

                    this.UpdateBufferedEvents(fromTimeUtc, toTimeUtc, maxCount, cmsEvents, false);
                }
                else
                {
                    // Served from the buffer, but state events for the buffered range are merged
                    // in first so the buffer carries recent states.
                    this.CheckStateEventInBuffer(topLevelElementId, maxCount);
                    cmsEvents = this.BufferedEvents;
                }

                var selectedElements = GetSelectedElements(this.locationStore);

                var assetsForSelectedPoints = FindAssetsForSelectedPoints(this.locationStore, this.Provider);
                var machinesForSelectedPoints = FindMachinesForSelectedPoints(this.locationStore, this.Provider);

                // The first non-null requested id adds its machine to the assets searched for
                // state-category events. A machine already found for the selection is reused
                // before asking the provider.
                var requestedId = topLevelElementId.FirstOrDefault(id => id.IsNotNull());
                if (requestedId.IsNotNull())
                {
                    var top = machinesForSelectedPoints.FirstOrDefault(m => m.AssetId == requestedId);
                    if (top.IsNull())
                    {
                        top = this.Provider.FindMachine(requestedId);
                    }
                    if (top.IsNotNull() && !assetsForSelectedPoints.Contains(top))
                    {
                        assetsForSelectedPoints.Add(top);
                    }
                }

                // Only events inside the window are filtered here. InsertCategoryEvents is passed
                // the whole list so it can also pick up the last state event before the window.
                var relatedEvpts = this.GetRelatedEvents(topLevelElementId, cmsEvents.Where(ev => ev.Event.CursorTime >= fromTimeUtc && ev.Event.CursorTime <= toTimeUtc).ToList(), selectedElements);

                IList<string> categoryList = new List<string> { "Setpoint.Category.EventFrame.State" };

                var insertedData = InsertCategoryEvents(relatedEvpts, fromTimeUtc, toTimeUtc, assetsForSelectedPoints, categoryList, cmsEvents);
                //trueup Asset Path with latest info
                AssignLatestAssetPaths(insertedData);
                return insertedData.Distinct().ToList();
            }

            /// <summary>
            /// With no user states in the buffer, every fetched state event is merged. Otherwise
            /// only those newer than userStates[0] are merged, which is the newest user state while
            /// the buffer is newest first. The buffered range is passed back unchanged.
            /// </summary>
            private void CheckStateEventInBuffer(IList<Guid<IAsset>> topLevelElementId, int maxCount)
            {
                var stateEvents = this.GetStateEvents(topLevelElementId, this.BufferedTimeRange.Start, this.BufferedTimeRange.End);
                var userStates = this.BufferedEvents.Where(x => x.EventType == EventType.UserDefinedState).ToList();
                if (stateEvents.Count > 0)
                {
                    var filteredStates = userStates.IsNullOrEmpty() ? stateEvents : stateEvents.Where(x => x.Event.CursorTime > userStates[0].Event.CursorTime).ToList();
                    this.UpdateBufferedEvents(this.BufferedTimeRange.Start, this.BufferedTimeRange.End, maxCount, this.BufferedEvents.Union(filteredStates).OrderByDescending(x => x.Event.CursorTime).ToList(), false);
                }
            }

            /// <summary>
            /// Merges only when the buffer and the input both hold records and the new request
            /// overlaps the buffered range, or brings a record newer than the buffered newest.
            /// Buffered records win inside the buffered span: only input records newer than the
            /// buffered newest (pre) or older than the buffered oldest (post) are kept. For
            /// example, take a buffer of 10:00–12:00 holding 11:50…10:10 and a new window of
            /// 11:00–13:00 holding 12:30, 11:55 and 11:20. Then pre is 12:30 and 11:55, post is
            /// empty, and the range becomes 10:00–13:00, with its end clamped to now.
            /// </summary>
            protected void UpdateBufferedEvents(DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IList<CmsEventRecordView> descendingOrderedEvents, bool isUpdate)
            {
                lock (this.Lock)
                {
                    var bufferStart = fromTimeUtc;
                    var bufferEnd = toTimeUtc;

                    // The range checks are strict, so a window that starts exactly at the buffered
                    // end does not count as inside unless it also brings newer records.
                    if (this.BufferedEvents.Any() && descendingOrderedEvents.Any())
                    {
                        var insideTimeRange = (fromTimeUtc > this.BufferedTimeRange.Start && fromTimeUtc < this.BufferedTimeRange.End)
                                              || (toTimeUtc > this.BufferedTimeRange.Start && toTimeUtc < this.BufferedTimeRange.End)
                                              || (descendingOrderedEvents[0].Event.CursorTime > this.BufferedEvents[0].Event.CursorTime);

                        if (insideTimeRange)
                        {
                            var pre = descendingOrderedEvents.Where(ev => ev.Event.CursorTime > this.BufferedEvents[0].Event.CursorTime).ToList();
                            var post = descendingOrderedEvents.Where(ev => ev.Event.CursorTime < this.BufferedEvents[this.BufferedEvents.Count - 1].Event.CursorTime).ToList();
                            descendingOrderedEvents = pre.Append(this.BufferedEvents).Append(post).ToList();

                            // With nothing newer, the buffered end is kept when it lies later than
                            // the requested end. The post check below applies the same rule to the
                            // start when the new window reaches the buffered range.
                            if (!pre.Any())
                            {
                                bufferEnd = bufferEnd > this.BufferedTimeRange.End ? bufferEnd : this.BufferedTimeRange.End;
                            }

                            if (!post.Any() && fromTimeUtc <= this.BufferedTimeRange.End)
                            {
                                bufferStart = bufferStart < this.BufferedTimeRange.Start ? bufferStart : this.BufferedTimeRange.Start;
                            }

                            // The end is clamped to the current time, and the start is then kept
                            // no later than the end, so the range never runs backwards.
                            var utcNow = DateTime.UtcNow;
                            bufferEnd = bufferEnd > utcNow ? utcNow : bufferEnd;
                            bufferStart = bufferStart < bufferEnd ? bufferStart : bufferEnd;

                            // The merged list is cut to maxCount newest records. Editable
                            // UserDefinedState records beyond the cap are appended anyway, so user
                            // entries are not dropped from the buffer.
                            this.BufferedEvents = descendingOrderedEvents.Take(maxCount).ToList()
                                .Append(descendingOrderedEvents.Skip(maxCount)
                                     .Where(x => x.Event.IsNotNull() && x.Event.IsEditable && x.EventType == EventType.UserDefinedState));
                            this.BufferedTimeRange = new Range<DateTime>(bufferStart, bufferEnd);
                            return;

                        }
                    }
                    // Without overlap, isUpdate true changes only the range and keeps the buffered
                    // records. isUpdate false replaces the buffer with the input.
                    if (!isUpdate)
                    {
                        this.BufferedEvents = descendingOrderedEvents;
                    }
                    this.BufferedTimeRange = new Range<DateTime>(bufferStart, bufferEnd);
                }
            }

            /// <summary>
            /// Rewrites the "Asset Path" attribute of each record whose Source matches a location,
            /// but only when the current value contains a backslash. The new value is the
            /// location's parent segment plus its name. For example, NameAndPath "Plant\Unit1\Pump"
            /// with Name "Pump" becomes "Unit1\Pump". Values without a backslash and records with
            /// no matching location are left as they are.
            /// </summary>
            private void AssignLatestAssetPaths(IList<CmsEventRecordView> result)
            {
                var allLocations = locationStore.All(new Location()).ToList();
                foreach (var evrv in result)
                {
                    var testSrc = evrv.Source;
                    var thisAsset = allLocations.FirstOrDefault(loc => (Guid)loc.AssetId == testSrc);
                    if (thisAsset != null)
                    {
                        var att = evrv.Attributes.FirstOrDefault(a => a.Key == "Asset Path");
                        if (att == null)
                        {
                            // A matched record without the attribute is logged and skipped, and
                            // the remaining records are still processed.
                            Log.AtWarning($"Found no attribute with key '{"Asset Path"}'");
                            continue;
                        }
                        if (att.StringValue.Contains('\\'))
                        {
                            var lastbit = thisAsset.Name;
                            var restOfIt = thisAsset.NameAndPath;
                            var bitToRemove = restOfIt.Split('\\').Last();
                            restOfIt = restOfIt.Replace($"\\{bitToRemove}", "");
                            var newAssetPathName = restOfIt.Split('\\').Last() + "\\" + lastbit;
                            if (att != null) att.StringValue = newAssetPathName;
                        }
                    }
                }
            }

            /// <summary>
            /// For each asset, gathers records from that source that carry any of the given
            /// category templates. It also adds the first such record found before the window, so
            /// the state at the window's start can be shown. Records whose Event.Id is already
            /// among the related events are not added again.
            /// </summary>
            private static IList<CmsEventRecordView> InsertCategoryEvents(IList<CmsEventRecordView> alarmEvents, DateTime fromTimeUtc, DateTime toTimeUtc, IList<Location> assetList, IList<string> categoryList, IList<CmsEventRecordView> eventList)
            {
                IList<CmsEventRecordView> catEvs = new List<CmsEventRecordView>();
                foreach (var asset in assetList)
                {
                    var assetCategoryEvents =
                        eventList.Where(
                            ev =>
                                ev.Source == asset.AssetId && ev.Categories.Any(cat => categoryList.Contains(cat.Template))).ToList();

                    catEvs.Append(assetCategoryEvents.Where(ev => ev.Event.CursorTime >= fromTimeUtc && ev.Event.CursorTime <= toTimeUtc).ToList());

                    CmsEventRecordView lastEv = assetCategoryEvents.FirstOrDefault(ev => ev.Event.CursorTime < fromTimeUtc);

                    if (lastEv.IsNotNull())
                    {
                        catEvs.Add(lastEv);
                    }
                }
                foreach (var catEvent in catEvs.OrderByDescending(ue => ue.Event.CursorTime).ToList())
                {
                    if (alarmEvents.All(x => x.Event.Id != catEvent.Event.Id))
                        alarmEvents.Add(catEvent);

                    // Re-sorting after each insert keeps the result newest first. When no category
                    // records are found, the input list is returned unchanged.
                    alarmEvents = alarmEvents.OrderByDescending(x => x.Event.CursorTime).ToList();
                }

                return alarmEvents;
            }

            /// <summary>
            /// An event passes when it has an EventCategory of 3 and an EventType in the system
            /// set, or when no EventCategory is 3 and any EventType is accepted. Because &amp;&amp;
            /// binds tighter than ||, these are the only two cases. An event with no EventType
            /// attribute fails both and is only logged. Passing events are then grouped by
            /// CursorTime, so equal records at the same time are kept once.
            /// </summary>
            private IList<CmsEventRecordView> GetRelatedEvents(IList<Guid<IAsset>> topLevelElementId, IList<CmsEventRecordView> cmsAlarmEvents, IList<Location> eventSourceList)
            {
                var sortedResult = new SortedList<DateTime, IList<CmsEventRecordView>>();

                cmsAlarmEvents.Each(evInfo =>
               {
                   var eventCategory = evInfo.Attributes.Where(att => att.Key == "EventCategory").ToList();
                   var eventType = evInfo.Attributes.Where(att => att.Key == "EventType").ToList();
                   // All over an empty list is true, so events with no EventCategory attribute
                   // fall into the alarm branch.
                   if (eventCategory.Any(cat => cat.IntValue == 3) && eventType.Any(evType => IsValidSystemEventType(evType.IntValue)) ||
                       eventCategory.All(cat => cat.IntValue != 3) && eventType.Any(evType => IsValidAlarmEventType(evType.IntValue)))
                   {
                       Guid evSourceId = Guid.Empty;
                       var eventSourceIdAttribute = evInfo.Attributes.FirstOrDefault(att => att.Key == "EventSourceId");
                       if (eventSourceIdAttribute.IsNotNull())
                       {
                           // The attribute text is parsed with the Guid constructor, which throws
                           // FormatException on text that is not a GUID.
                           evSourceId = new Guid(eventSourceIdAttribute.StringValue);
                       }
                       // An event is dropped only if it names a source that matches neither a
                       // requested id (directly or through its asset) nor any selected location.
                       // Events without EventSourceId keep Guid.Empty and always pass.
                       if (!topLevelElementId.Any(s => s == evSourceId || ReferenceDataService.FindAsset(s, this.Provider)?.AssetId == evSourceId) &&
                           !eventSourceList.Any(p => p.AssetId == evSourceId) &&
                           evSourceId != Guid.Empty)
                       {
                           return;
                       }

                       IList<CmsEventRecordView> evBySameTime;
                       if (sortedResult.TryGetValue(evInfo.Event.CursorTime, out evBySameTime))
                       {
                           if (!evBySameTime.Any(ev => ev.Equals(evInfo)))
                           {
                               evBySameTime.Add(evInfo);
                           }

                       }
                       else
                       {
                           evBySameTime = new List<CmsEventRecordView> { evInfo };
                           sortedResult.Add(evInfo.Event.CursorTime, evBySameTime);
                       }
                   }
                   else
                   {
                       Log.AtDebug("Event filtered out: " + evInfo.Event.Name);
                   }
               });

                // SortedList orders the groups oldest first, and Reverse turns the flattened list
                // newest first. Within one timestamp, records come out in the reverse of the order
                // they arrived.
                return sortedResult.Values.SelectMany(ev => ev).Reverse().ToList();
              }

            /// <summary>
            /// Rule events count as state events together with user-defined states. The
            /// notification helpers and GetBufferedEventData use this test.
            /// </summary>
            private static bool IsStateEvent(EventType evType)
            {
                return evType == EventType.UserDefinedState ||
                       evType == EventType.Rule;
            }

            public static bool IsValidAlarmEventType(int evType)
            {
                return true;
            }

            public static bool IsValidSystemEventType(int evType)
            {
                return evType == 20 || evType == 4 || evType == 99;
            }

            /// <summary>
            /// The kind of each buffered user event is taken from its EventType attribute, cast to
            /// the enum. A record without that attribute counts as UserDefinedState. Clones are
            /// returned.
            /// </summary>
            public IList<CmsEventRecordView> GetEvents(EventType kind)
            {
                if (!this.IsActive())
                {
                    return new List<CmsEventRecordView>();
                }

                lock (this.Lock)
                {
                    return this.GetUserEventsInner().Where(ev =>
                         {
                             var evType = EventType.UserDefinedState;
                             var att = ev.Attributes.FirstOrDefault(a => a.Key == "EventType");
                             if (att.IsNotNull()) evType = (EventType)att.IntValue;
                             return evType == kind;
                         }).Select(ev => ev.Clone()).ToList();
                }
            }

            /// <summary>
            /// Only incoming records whose Id matches a buffered user event are applied. Clones
            /// replace the buffered records with the same Event.Id and are pushed into the running
            /// caches. The uncloned records go to the source and to listeners.
            /// </summary>
            public void UpdateEventData(IList<CmsEventRecordView> eventViewList)
            {
                if(!this.IsActive())
                {
                    return;
                }
                lock (this.Lock)
                {
                    var existingEvents = this.GetUserEventsInner();
                    var newEvents = eventViewList.Where(ev => existingEvents.Any(exEv => exEv.Id == ev.Id)).ToList();
                    if (newEvents.Any())
                    {
                        var newEventsClone = newEvents.Clone();
                        foreach (var editData in newEventsClone)
                        {
                            var foundData = this.BufferedEvents.FirstOrDefault(x => x.Event.Id == editData.Event.Id);
                            if (foundData != null)
                            {
                                var foundDataIndex = this.BufferedEvents.IndexOf(foundData);
                                this.BufferedEvents[foundDataIndex] = editData;
                            }
                        }
                        this.UpdateRunningCache(newEventsClone);
                        this.UpdateEventsAtSource(new List<CmsEventRecordView>(), newEvents, new List<CmsEventRecordView>(), false);
                        this.UserEventDataUpdated(newEvents);
                    }
                }
            }

            /// <summary>
            /// Only ids that are buffered user events are deleted. They are removed from the buffer
            /// and from every running cache before the source is told, so a read that follows no
            /// longer sees them.
            /// </summary>
            public void DeleteEventData(IList<CmsEventRecordView> eventViewList)
            {
                if(!this.IsActive())
                {
                    return;
                }

                lock (this.Lock)
                {
                    var existingEvents = this.GetUserEventsInner();
                    var deleteEvents = eventViewList.Where(ev => existingEvents.Any(exEv => exEv.Id == ev.Id)).ToList();
                    if (deleteEvents.Any())
                    {
                        foreach (var deletedData in deleteEvents)
                        {
                            var foundData = this.BufferedEvents.FirstOrDefault(x => x.Id == deletedData.Id);
                            if (foundData != null)
                            {
                                this.BufferedEvents.Remove(foundData);
                            }
                        }

                        foreach (var cachedData in this.runningEventsMap.Values)
                        {
                            foreach (var deletedData in deleteEvents)
                            {
                                var foundData = cachedData.Item3.FirstOrDefault(x => x.Id == deletedData.Id);
                                if (foundData != null)
                                {
                                    cachedData.Item3.Remove(foundData);
                                }
                            }
                        }

                        this.UpdateEventsAtSource(new List<CmsEventRecordView>(), new List<CmsEventRecordView>(), deleteEvents, false);
                        this.UserEventDataDeleted(deleteEvents);
                    }
                }
            }

            /// <summary>
            /// Records whose Id is already a buffered user event are ignored. Clones of the rest
            /// are added, and the buffer is re-sorted newest first so the order that
            /// UpdateBufferedEvents relies on holds. The buffered time range is not widened.
            /// </summary>
            public void AddEventData(IList<CmsEventRecordView> eventViewList)
            {
                if(!this.IsActive())
                {
                    return;
                }
                lock (this.Lock)
                {
                    var existingEvents = this.GetUserEventsInner();
                    var newEvents = eventViewList.Where(ev => existingEvents.All(exEv => exEv.Id != ev.Id)).ToList();
                    if (newEvents.Any())
                    {
                        var newEventsClone = newEvents.Clone();
                        foreach (var cmsEventRecordView in newEventsClone)
                        {
                            this.BufferedEvents.Add(cmsEventRecordView);
                        }
                        this.BufferedEvents = this.BufferedEvents.OrderByDescending(x => x.Event.CursorTime).ToList();
                        this.UpdateRunningCache(newEventsClone);
                        this.UpdateEventsAtSource(newEvents, new List<CmsEventRecordView>(), new List<CmsEventRecordView>(), false);
                        this.UserEventDataAdded(newEvents);
                    }
                }
            }

            public bool CanManageEvents()
            {
                return this.GetCanManageSource();
            }

            public event Action<IList<CmsEventRecordView>> UserEventDataUpdatedEvent;

            public event Action<IList<CmsEventRecordView>> UserEventDataDeletedEvent;

            public event Action<IList<CmsEventRecordView>> EventDataUpdatedEvent;

            public event Action<IList<CmsEventRecordView>> EventDataAddedEvent;

            public event Action<IList<CmsEventRecordView>> EventDataDeletedEvent;

            public event Action EventsLoadedEvent;

            /// <summary>
            /// Listeners hear only state events (UserDefinedState or Rule), and only when there is
            /// at least one. The handlers run on a background task, so they may run after the
            /// caller has released Lock.
            /// </summary>
            public void UserEventDataDeleted(IList<CmsEventRecordView> eventData)
            {
                var userEventData = eventData.Where(ev => IsStateEvent(ev.EventType)).ToList();
                if (userEventData.IsNotNull() && userEventData.Count > 0)
                {
                    Task.Factory.StartNew(() =>
                    {
                        UserEventDataDeletedEvent?.Invoke(userEventData);

                        this.EventDataDeleted(userEventData);
                    });
                }
            }

            /// <summary>
            /// Raises UserEventDataUpdatedEvent and then, through EventDataUpdated,
            /// EventDataUpdatedEvent on a further task. The two events are not ordered relative to
            /// the caller.
            /// </summary>
            public void UserEventDataUpdated(IList<CmsEventRecordView> eventData)
            {
                var userEventData = eventData.Where(ev => IsStateEvent(ev.EventType)).ToList();
                if (userEventData.IsNotNull() && userEventData.Count > 0)
                {
                    Task.Factory.StartNew(() =>
                    {
                        UserEventDataUpdatedEvent?.Invoke(userEventData);

                        this.EventDataUpdated(userEventData);
                    });
                }
            }

            /// <summary>
            /// Additions reach listeners twice: as a state-only update through
            /// UserEventDataUpdated, and as the full list through EventDataAddedEvent. No empty
            /// check is made here.
            /// </summary>
            private void UserEventDataAdded(IList<CmsEventRecordView> eventData)
            {
                Task.Factory.StartNew(() =>
                {
                    this.UserEventDataUpdated(eventData);

                    EventDataAddedEvent?.Invoke(eventData);
                });
            }

            public void EventDataUpdated(IList<CmsEventRecordView> eventData)
            {
                if (eventData.IsNotNull() && eventData.Count > 0)
                {
                    Task.Factory.StartNew(() =>
                    {
                        EventDataUpdatedEvent?.Invoke(eventData);
                    });
                }
            }

            public void EventDataDeleted(IList<CmsEventRecordView> eventData)
            {
                if (eventData.IsNotNull() && eventData.Count > 0)
                {
                    Task.Factory.StartNew(() =>
                    {
                        EventDataDeletedEvent?.Invoke(eventData);
                    });
                }
            }

            /// <summary>
            /// Incoming events are first folded into the running caches. Listeners are notified
            /// only when UpdateRunningCache returns related records, and they receive those
            /// records, not the input list.
            /// </summary>
            public void EventDataAdded(IList<CmsEventRecordView> eventData)
            {
                var relatedEvents = this.UpdateRunningCache(eventData);
                if (relatedEvents.Any())
                {
                    Task.Factory.StartNew(() =>
                    {
                        EventDataAddedEvent?.Invoke(relatedEvents);
                    });
                }
            }

            public void EventsLoaded()
            {
                Task.Factory.StartNew(() =>
                    {
                        this.EventsLoadedEvent?.Invoke();
                    });
            }

            public void RegisterEvents(IService serviceEvents)
            {
                throw new NotImplementedException();
            }

            public void HeartBeat()
            {
                throw new NotImplementedException();
            }

            #endregion

            #region Static Fxns

            /// <summary>
            /// Builds the selection that events are matched against: selected measurements or
            /// attributes, and every location sharing an AssetId with them; selected points or
            /// hydro generators, and measurements sharing an AssetId with those points. Duplicates
            /// are removed with Distinct.
            /// </summary>
            internal static List<Location> GetSelectedElements(IStore locationStore)
            {
                var selectedMeasurementsOrAttributes = locationStore.All(new Location()).Where(e => e.IsSelected && (e.AssetType == NormevexAFElementType.Measurement || e.AssetType == NormevexAFElementType.Attribute)).ToList();

                var selectedPoints = locationStore.All(new Location()).Where(e => e.IsSelected && (e.AssetType == NormevexAFElementType.Point || e.AssetType == NormevexAFElementType.HydroGenerator)).ToList();

                var relatedPoints = locationStore.All(new Location()).Where(e => selectedMeasurementsOrAttributes.Any(s => s.AssetId == e.AssetId)).ToList();

                var relatedAssets = locationStore.All(new Location()).Where(e => e.AssetType == NormevexAFElementType.Measurement && selectedPoints.Any(p => p.AssetId == e.AssetId)).ToList();

                return selectedMeasurementsOrAttributes.Append(relatedPoints).Append(selectedPoints).Append(relatedAssets).Distinct().ToList();
            }

            /// <summary>
            /// Machines are deduplicated by AssetId, and selected elements with no machine are
            /// skipped.
            /// </summary>
            public static IList<Location> FindMachinesForSelectedPoints(IStore locationStore, IProvider provider)
            {
                var selectedAssets = GetSelectedElements(locationStore);
                IList<Location> result = new List<Location>();
                foreach (var e in selectedAssets)
                {
                    var asset = provider.FindMachine(e.AssetId);
                    if (asset.IsNotNull() && result.All(m => m.AssetId != asset.AssetId))
                    {
                        result.Add(asset);
                    }
                }
                return result;
            }

            /// <summary>
            /// When a cache is passed, lookups are memoized per AssetId, including lookups that
            /// found nothing, so a missing asset is not looked up again. Missing assets are dropped
            /// from the result, which is deduplicated by the resolved AssetId.
            /// </summary>
            public static IList<Location> FindAssetsForSelectedPoints(IStore locationStore, IProvider provider, IDictionary<Guid<IAsset>, Location> assetCache = null)
            {
                var selectedAssets = GetSelectedElements(locationStore);
                return selectedAssets.DistinctBy(e => e.AssetId).Select(e =>
                    {
                        if (assetCache == null)
                            return ReferenceDataService.FindAsset(e.AssetId, provider);

                        Location loc;
                        if (assetCache.TryGetValue(e.AssetId, out loc))
                        {
                            return loc;
                        }
                        loc = ReferenceDataService.FindAsset(e.AssetId, provider);
                        assetCache[e.AssetId] = loc;
                        return loc;
                    })
                    .Where(a => a != null)
                    .DistinctBy(e => e.AssetId).ToList();
            }

            #endregion

            #region State Event Calls


            /// <summary>
            /// Reads straight from the source over the UTC-converted window with no cap and an
            /// empty asset list. The buffer is bypassed, and clones are returned.
            /// </summary>
            public IList<CmsEventRecordView> GetEvents(DateTime fromTime, DateTime toTime)
            {
                if (!this.IsActive())
                {
                    return new List<CmsEventRecordView>();
                }

                return this.GetEventsFromDataSource(fromTime.ToUniversalTime(), toTime.ToUniversalTime(), int.MaxValue, new List<Location>()).Select(ev => ev.Clone()).ToList();
            }

            /// <summary>
            /// An inactive service reports the same MinValue-to-MinValue range that marks an empty
            /// buffer.
            /// </summary>
            public Range<DateTime> GetEventRange()
            {
                var range = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
                if (this.IsActive())
                {
                    range = this.GetEventRangeFromDataSource();
                }
                return range;
            }

            /// <summary>
            /// Unlike the other calls, this skips the IsActive check and leaves the buffer and
            /// running caches untouched.
            /// </summary>
            public void DeleteEventRange(DateTime fromTime, DateTime toTime)
            {
                this.DeleteFromSource(fromTime, toTime);
            }

            /// <summary>
            /// Sends the deletions to the source with useEventTimes set to true and notifies
            /// listeners of the state events among them. The buffer and running caches keep these
            /// records.
            /// </summary>
            public void DeleteEvents(IList<CmsEventRecordView> eventViewList)
            {
                this.UpdateEventsAtSource(new List<CmsEventRecordView>(), new List<CmsEventRecordView>(), eventViewList, true);
                this.UserEventDataDeleted(eventViewList);
            }

            #endregion
        }
    }
