/*
 * Connects the event-service base class to event frames in a PI AF database. It reads frames, and
 * for newer providers machine state values, into CmsEventRecordView records, and it writes added,
 * edited and deleted records back as checked-in AF changes. Reads go through GetEventsByCount or
 * GetEventsByAttribute, which first look in a least-recently-used cache keyed by query parameters,
 * then use either the AF SDK 2018 R2 search-token path or the older FindEventFrames path. Each
 * read through GetCmsEventsFromEventFrames rebuilds a record-to-frame map, and later updates and
 * cache-based deletes can find their frames only through that map. Adds and deletes clear the
 * query cache so that the next read goes back to the server.
 */
namespace Normevex.CoreDisplay.Services
{
    using DataConverters;
    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Service;
    using Normevex.CoreDisplay.Extensions;
    using Normevex.CoreDisplay.Interfaces;
    using OSIsoft.AF;
    using OSIsoft.AF.Asset;
    using OSIsoft.AF.Data;
    using OSIsoft.AF.EventFrame;
    using OSIsoft.AF.Search;
    using OSIsoft.AF.Time;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using EventCategory = Normevex.Core.CommunicationDevice.Resource;

    /// <summary>
    /// Service for Setpoint interaction with Event Frames within an AFDatabase  on a PI System.
    /// </summary>
    public class AFEventService : BaseEventService
    {
        #region Fields

        /// <summary>
        /// Holds the digits one through nine. Rule event names are cut at the first of these
        /// characters; '0' is not in the set, so it does not end a name.
        /// </summary>
        private static readonly char[] RemoveRuleCharacters = new[] { '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        /// <summary>
        /// Compared with the AF server's reported version string. The search-token query path is
        /// used only when the server is at or above this value and the SDK also supports the 2018
        /// R2 features.
        /// </summary>
        private static readonly Version MinAfVersionForAfSdk2018R2Features = new Version(2,10,0,0);
        private readonly IAFProvider afProvider;
        private readonly IAFPIWrapper piWrapper;
        /// <summary>
        /// Passed to AFHelper.CanCreateEventFrames and set to false after each active check, so
        /// every call after the first passes false.
        /// </summary>
        private bool showErrorLog;

        /// <summary>
        /// To help with automatically creating event frames in Setpoint that represent machine/unit states
        /// </summary>
        private readonly AutomatedStateGenerator autoStateGenerator;
        /// <summary>
        /// Frames known to this service, rebuilt on every event-frame read and extended by
        /// AddEventFrames. Updates and cache-based deletes search it by frame ID after resolving
        /// the ID through recordToAfMap.
        /// </summary>
        private readonly IList<AFEventFrame> eventFrameCache = new List<AFEventFrame>();
        /// <summary>
        /// Maps a Setpoint record ID to an AF event-frame ID. Frames read from AF map their own ID
        /// to itself, because converted records take the frame's ID. Frames created here map the
        /// Setpoint record's ID to the new frame's ID.
        /// </summary>
        private readonly IDictionary<Guid, Guid> recordToAfMap = new Dictionary<Guid, Guid>();

        /// <summary>
        /// Cache for GetEventsByAttribute & GetEventsByCount methods
        /// </summary>
        private readonly LeastRecentlyUsedCache<GetEventsByCountParameters, IList<AFEventFrame>> lruCache;

        #endregion

        #region Constructors
        /// <summary>
        /// Custom AFEventSource constructor for AFEventService to be able to consume.
        /// </summary>
        /// <param name="provider">AF Data Provider</param>
        /// <param name="providerEvents">Provider Events to be fired when data events occur.</param>
        /// <param name="afEvents">AF Record Events</param>
        /// <param name="locations">Location Data store</param>
        /// <param name="piWrapper">PI Wrapper class</param>
        /// <param name="cacheCapacity">Event Frame cache capacity</param>
        public AFEventService(
            IAFProvider provider,
            IProviderEvents providerEvents,
            IAFSubscriptionEvents afEvents,
            IStore locations,
            IAFPIWrapper piWrapper,
int cacheCapacity)
            : base(provider, providerEvents, locations)
        {
            this.afProvider = provider;
            this.piWrapper = piWrapper;

            // A null subscription source is allowed. In that case externally added frames reach
            // this service only through later reads.
            if (afEvents != null)
            {
                afEvents.EventFramesAddedEvent += this.AfEventsEventFramesAddedEvent;
            }

            // The state generator shares this service's provider and turns individual machine
            // state values into event records in GetCmsEventsFromMachineAsset.
            this.autoStateGenerator = new AutomatedStateGenerator(this.afProvider);
            // The capacity bounds how many distinct query results are kept. Both the count and the
            // attribute query paths share this one cache.
            this.lruCache = new LeastRecentlyUsedCache<GetEventsByCountParameters, IList<AFEventFrame>>(cacheCapacity);
        }

        /// <summary>
        /// Event to handle Event Frames being added from external source (due to subscriptions)
        /// </summary>
        /// <param name="eventFrames">Event frame to be added to Setpoint</param>
        /// <param name="arg">Event arguments</param>
        private void AfEventsEventFramesAddedEvent(IList<AFEventFrame> eventFrames, EventArgs arg)
        {
            // Frames that convert to null are dropped, so an empty or unconvertible batch ends the
            // handler without touching the buffer.
            var afEvents = this.ConvertEventFramesToCmsEventViews(eventFrames);

            if (afEvents.Any())
            {
                // The buffer receives the newest-first ordering by cursor time. The EventDataAdded
                // notification below receives the unsorted list.
                var buffered = afEvents.OrderByDescending(ev => ev.Event.CursorTime).ToList();

                // Reuses the base class's current buffered range and maximum, and also passes
                // whether the buffer already held events before this batch.
                this.UpdateBufferedEvents(BufferedTimeRange.Start, BufferedTimeRange.End, this.MaximumEvents, buffered, this.BufferedEvents.Any());

                // Listeners are told about the new records only after the buffer update, so they
                // can rely on the buffer already containing these records.
                this.EventDataAdded(afEvents);
            }
        }
        #endregion

        #region Abstract Overrides
        /// <summary>
        /// Determine if AFDatabase contains needed element template and attribute templates.  If not, create them.
        /// </summary>
        /// <returns>True or False</returns>
        protected override bool GetCanManageSource()
        {
            // Stays false when the provider is missing or inactive and when the check throws, so
            // any failure reads as "cannot manage".
            var canManage = false;

            try
            {
                if (this.afProvider != null && this.afProvider.IsActive())
                {
                    // Item2 of the server/database pair is cast with "as". A non-database value
                    // therefore reaches the helper as null instead of throwing here.
                    canManage = AFHelper.CanCreateEventFrames(this.afProvider.GetServerAndDatabase().Item2 as AFDatabase, this.showErrorLog);

                    this.showErrorLog = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so that a failing capability check never
                // propagates into the base class.
                ex.Log("AFEventService::Failed to GetCanManageSource");
            }

            return canManage;
        }

        /// <summary>
        /// Indicate whether event source is active
        /// </summary>
        /// <returns>True or False</returns>
        protected override bool GetIsSourceActive()
        {
            return this.afProvider != null && this.afProvider.IsActive();
        }

        /// <summary>
        /// Get events from source from/to given time
        /// </summary>
        /// <returns>List of CmsEventRecordViews of events</returns>
        protected override IList<CmsEventRecordView> GetEventsFromDataSource(DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IList<Location> assetList)
        {
            // Times are wrapped as AFTime. When the range is empty or inverted, the helper returns
            // an empty list rather than querying.
            var csmEventFrames = this.GetCmsEventsFromEventFrames(new AFTime(fromTimeUtc), new AFTime(toTimeUtc), maxCount, assetList);

            // Below provider version 22 only event-frame events are returned. Otherwise
            // machine-asset state events are appended, capped at 1000 values per attribute read,
            // and the merged list is re-sorted newest-first by cursor time.
            return
                this.afProvider.GetVersion() < 22 ?
                    csmEventFrames :
                    new List<CmsEventRecordView>()
                        .Append(csmEventFrames)
                        .Append(this.GetCmsEventsFromMachineAsset(new AFTime(fromTimeUtc), new AFTime(toTimeUtc), 1000, assetList)) // gets state events from machines
                        .OrderByDescending(x => x.Event.CursorTime).ToList();
        }

        /// <summary>
        /// Get all of the event times that exist at the given source
        /// </summary>
        /// <returns>Range</returns>
        protected override Range<DateTime> GetEventRangeFromDataSource()
        {
            // The default range is DateTime.MinValue at both ends. This is what callers get when
            // the database is unavailable.
            var range = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);

            // The event-frame template restricts both boundary queries to frames created from that
            // template.
            var eventTemplate = (AFElementTemplate)this.afProvider.GetATemplate(NormevexAFElementType.EventFrame);
            var afDb = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;

            if (afDb != null)
            {
                var startTime = DateTime.MinValue;
                var endTime = DateTime.MinValue;

                // get end time
                var evFrames = this.GetEventsByCount(afDb, eventTemplate, null, AFSortOrder.Descending, DateTime.MinValue, DateTime.MaxValue, 1);
                // This descending, count-one query returns the frame with the latest start time.
                // Its end time, converted to UTC, becomes the range end. The frame with the latest
                // end may be a different frame. The query goes through the cache, so a result
                // cached earlier can be returned.
                if (evFrames.Any())
                {
                    endTime = evFrames[0].EndTime.ToUniversalTime();
                }

                // get start time
                evFrames = this.GetEventsByCount(afDb, eventTemplate, null, AFSortOrder.Ascending, DateTime.MinValue, DateTime.MaxValue, 1);
                // This ascending, count-one query returns the earliest-starting frame. If no frame
                // exists, start stays MinValue while the end may have been set above.
                if (evFrames.Any())
                {
                    startTime = evFrames[0].StartTime.ToUniversalTime();
                }

                // If both queries came back empty the range is MinValue to MinValue, the same as
                // when no database is present.
                range = new Range<DateTime>(startTime, endTime);
            }

            return range;
        }

        /// <summary>
        /// Add, edit and delete ALL events into/from source
        /// </summary>
        /// <param name="addEvents">Events to add</param>
        /// <param name="editEvents">Events to edit</param>
        /// <param name="deleteEvents">Events to delete</param>
        /// <param name="useEventTime">if true, then do a fuzzy matching to delete a record based on it's cursor time.</param>
        protected override void UpdateEventsAtSource(IList<CmsEventRecordView> addEvents, IList<CmsEventRecordView> editEvents, IList<CmsEventRecordView> deleteEvents, bool useEventTime)
        {
            // The lock keeps all three steps together. C# locks are re-entrant on the same thread,
            // so the nested locks taken inside the add, update and delete methods do not deadlock.
            lock (Lock)
            {
                // Adds run first so that their new record-to-frame mappings already exist if the
                // same batch also edits or deletes those records.
                this.AddEventFrames(addEvents);

                this.UpdateEventFrames(editEvents);

                this.DeleteEventFrames(deleteEvents, useEventTime);
            }
        }
        /// <summary>
        /// Get events from source from/to in time with maxCount limit
        /// </summary>
        /// <returns>CmsEventRecordView IList</returns>
        private IList<CmsEventRecordView> GetCmsEventsFromMachineAsset(AFTime fromTime, AFTime toTime, int maxCount, IList<Location> assetList)
        {
            // Stays empty when the database is missing or the range is empty or inverted.
            IList<CmsEventRecordView> csmEvents = new List<CmsEventRecordView>();

            var timeRange = new AFTimeRange(fromTime, toTime);

            lock (Lock)
            {
                var afDb = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;

                if (afDb != null && toTime > fromTime)
                {
                    // Every location is looked up by AssetId in turn. Each element must have a
                    // default attribute and at least one attribute, otherwise it produces no
                    // events.
                    foreach (var assetId in assetList.ToList().ConvertAll(loc => loc.AssetId))
                    {
                        AFElement afElement = this.afProvider.GetAFElement(assetId);

                        if (afElement.DefaultAttribute != null && afElement.Attributes.Count > 0)
                        {
                            // get machine running state values for asset {assetId} from AF
                            var stateAttribute = afElement.DefaultAttribute;
                            // The default attribute holds the numeric machine state. With
                            // AFBoundaryType.Outside the read can include one value on each side
                            // just outside the window, so the state in force at the window start
                            // is included. maxCount caps each of the three reads separately.
                            var machineStateValues = this.piWrapper.RecordedValues(stateAttribute, timeRange, AFBoundaryType.Outside, null, string.Empty, false, maxCount);

                            var propertyMap = this.afProvider.GetPropertyMap();
                            // get machine state string for asset {assetId} from AF
                            var stateNameAttributeName = propertyMap.GetMappedPath("State Name", 0);
                            // The name and color attributes are found by indexing the element's
                            // attributes with property-map paths. This lets a site rename them
                            // while the code keeps the names "State Name" and "State Color".
                            var machineStateNames = this.piWrapper.RecordedValues(afElement.Attributes[stateNameAttributeName], timeRange, AFBoundaryType.Outside, null, string.Empty, false, maxCount);

                            // get machine state color mapping value for asset {assetId} from AF
                            var stateColorAttributeName = propertyMap.GetMappedPath("State Color", 0);
                            var machineStateColorNames = this.piWrapper.RecordedValues(afElement.Attributes[stateColorAttributeName], timeRange, AFBoundaryType.Outside, null, string.Empty, false, maxCount);

                            // Events are built from this reduced sequence rather than from the raw
                            // values. The debug log reports both counts so the reduction can be
                            // checked.
                            var valuesToUse = machineStateValues.SequentiallyDistinct();

                            Log.AtDebug(
                                $"read {machineStateValues.Count} machine state values ({valuesToUse.Count} sequentially unique) for asset {afElement.Name}");

                            foreach (var machineState in valuesToUse)
                            {
                                var timeStamp = machineState.Timestamp;

                                // Name and color values are paired with a state value only when
                                // their timestamps are exactly equal. An unmatched value becomes
                                // an empty string rather than failing.
                                var matchingNameValue = machineStateNames.FirstOrDefault(x => x.Timestamp == timeStamp);

                                var matchingColorValue = machineStateColorNames.FirstOrDefault(x => x.Timestamp == timeStamp);

                                // convert machine running state to setpoint event view
                                var csmEvent = this.autoStateGenerator.NewState(assetId, afElement.Name, (DateTime)timeStamp, machineState.ValueAsInt32(), matchingNameValue?.ToString() ?? string.Empty, matchingColorValue?.ToString() ?? string.Empty);
                                csmEvents.Add(csmEvent);
                            } //next machineState 
                        }
                    } //next assetId
                }
            }

            return csmEvents;
        }

        protected override IList<CmsEventRecordView> GetStateEvents(IList<Guid<IAsset>> topLevelElementId, DateTime fromTime, DateTime toTime)
        {
            // Reads all StateMachine elements from the root (the empty asset ID) and gets their
            // states with the same 1000-value cap. The topLevelElementId argument is not used by
            // this code.
            IList<Location> stateMachineAtts = this.Provider.GetElements(in Guid<IAsset>.Empty, NormevexAFElementType.StateMachine);

            return this.GetCmsEventsFromMachineAsset(new AFTime(fromTime), new AFTime(toTime), 1000, stateMachineAtts);
        }

        /// <summary>
        /// Get events from source from/to in time with maxCount limit
        /// </summary>
        /// <param name="fromTime">AFTime fromTime</param>
        /// <param name="toTime">AFTime toTime</param>
        /// <param name="maxCount">int maxCount</param>
        /// <param name="assetsAndMachines">List of Locations of Assets and Machines to be extracted</param>
        /// <returns>CmsEventRecordView IList</returns>
        private IList<CmsEventRecordView> GetCmsEventsFromEventFrames(AFTime fromTime, AFTime toTime, int maxCount, IList<Location> assetsAndMachines)
        {
            IList<CmsEventRecordView> csmEvents = new List<CmsEventRecordView>();
            lock (Lock)
            {
                var afDb = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;

                // A missing database or an empty or inverted window returns an empty list without
                // any AF query.
                if (afDb == null || toTime <= fromTime)
                {
                    return csmEvents.OrderByDescending(ev => ev.Event.CursorTime).ToList();
                }

                var eventTemplate = (AFElementTemplate)this.afProvider.GetATemplate(NormevexAFElementType.EventFrame);

                try
                {
                    var stopwatch = Stopwatch.StartNew();

                    // Ordinary event frames in the window come first, newest-first by start time.
                    // Keying them by frame ID lets the state queries below skip frames already
                    // found. Duplicate IDs would make ToDictionary throw, and the catch below
                    // would then log the exception and return an empty list.
                    var afEventsDictionary = this.GetEventsByCount(afDb, eventTemplate, null, AFSortOrder.Descending, (DateTime)fromTime, (DateTime)toTime, maxCount)
                        .ToDictionary(x => x.ID, x => x);

                    // State event frames are gathered only when the provider reports version 20 or
                    // later. Older providers return the plain event-frame query only.
                    if (this.afProvider.GetVersion() >= 20)
                    {
                        // The state template is the first template derived from the event-frame
                        // template that also carries the state category. If none exists, null is
                        // passed on and the template filter is skipped.
                        var machineTemplate = afDb
                            .ElementTemplates
                            .FirstOrDefault(template => template.BaseTemplate == eventTemplate && template.Categories.Contains("Setpoint.Category.EventFrame.State"));

                        var stateCategory = afDb
                            .ElementCategories
                            .FirstOrDefault(cat => cat.Name == "Setpoint.Category.EventFrame.State");

                        // The state frames are matched on the property-mapped EventSourceId
                        // attribute. Its value is compared as a GUID, against the string form of
                        // each asset ID.
                        var sourceIdAttribute = this.Provider.GetPropertyMap().GetMappedPath("EventSourceId", 0);

                        var allAssets = this.Provider.GetElements(in Guid<IAsset>.Empty, NormevexAFElementType.Asset);

                        // Keeps one entry per AssetId, and only for locations that are also Asset
                        // elements. Other locations are left out of the state filter. For example,
                        // three locations of which two share an asset and one is not an asset give
                        // a single ID string.
                        var machinePaths =
                            assetsAndMachines
                                .DistinctBy(arg => arg.AssetId)
                                .Where(loc => allAssets.Any(asset => asset.AssetId == loc.AssetId))
                                .ToList()
                                .ConvertAll(loc => loc.AssetId.ToString())
                                .Select(id=>id.ToString())
                                .ToList();

                        foreach (var stateEvent in
                            this.GetEventsByAttribute(
                                afDb,
                                machineTemplate,
                                stateCategory,
                                AFSortOrder.Descending,
                                sourceIdAttribute,
                                machinePaths,
                                "GUID",
                                (DateTime)fromTime,
                                (DateTime)toTime,
                                maxCount))
                        {
                            // Frames already returned by the window query are kept as they are;
                            // only new IDs are added.
                            if (!afEventsDictionary.ContainsKey(stateEvent.ID))
                            {
                                afEventsDictionary.Add(stateEvent.ID, stateEvent);
                            }
                        }

                        // This second query looks back one year from the window start and takes
                        // only the single newest state frame that starts before the window. That
                        // shows the state already in force when the window opens. Count 1 covers
                        // all listed machines together, not one frame per machine.
                        foreach (var stateEvent in
                            this.GetEventsByAttribute(
                                afDb,
                                machineTemplate,
                                stateCategory,
                                AFSortOrder.Descending,
                                sourceIdAttribute,
                                machinePaths,
                                "GUID",
                                fromTime.ToLocalTime().AddYears(-1),
                                (DateTime)fromTime,
                                1))
                        {
                            if (!afEventsDictionary.ContainsKey(stateEvent.ID))
                            {
                                afEventsDictionary.Add(stateEvent.ID, stateEvent);
                            }
                        }


                    }

                    var allAfEventsToUse = afEventsDictionary.Values.ToList();

                    // Loads the gathered frames in one bulk call before their attributes are read
                    // during conversion.
                    AFEventFrame.LoadEventFrames(allAfEventsToUse);

                    // Both caches are cleared so they reflect only the latest read. Records from
                    // an earlier read can no longer be updated or deleted through the cache.
                    this.eventFrameCache.Clear();
                    this.recordToAfMap.Clear();

                    // Each frame is registered under its own ID, which is also the ID its
                    // converted record will carry.
                    allAfEventsToUse.Each(ef => this.AddToCache(ef, ef.ID));

                    Log.AtDebug($"AFEventService::GetEventFrames events::{afEventsDictionary.Count}::From {fromTime.ToString()} to {toTime.ToString()} (took {stopwatch.ElapsedMilliseconds}ms)");

                    // Conversion happens last, so the returned list stays empty when any earlier
                    // step throws.
                    csmEvents = this.ConvertEventFramesToCmsEventViews(allAfEventsToUse).ToList();
                }
                catch (Exception ex)
                {
                    // Failures are logged and the method returns whatever records were built,
                    // which is an empty list unless conversion completed.
                    ex.Log("Failed to Get Events");
                }
            }

            // Records are always returned newest-first by cursor time, whichever branch produced
            // them.
            return csmEvents.OrderByDescending(x => x.Event.CursorTime).ToList();
        }

        /// <summary>
        /// Convert List of AFEventFrames to List of CmsEventRecordViews
        /// </summary>
        /// <param name="eventFrames">List of AFEventFrames</param>
        /// <returns>List of CmsEventRecordViews</returns>
        private IList<CmsEventRecordView> ConvertEventFramesToCmsEventViews(IList<AFEventFrame> eventFrames)
        {
            var cmsEvents = new List<CmsEventRecordView>();
            foreach (AFEventFrame afEventFrame in eventFrames)
            {
                // Conversion reads the property map on every call, so a changed mapping applies to
                // each frame individually.
                CmsEventRecordView csmEvent = GetCmsEventViewFromEventFrame(afEventFrame, this.afProvider);
                if (csmEvent != null)
                {
                    cmsEvents.Add(csmEvent);
                }
            }

            return cmsEvents;
        }

        /// <summary>
        /// Convert a Single AFEventFrames to List of CmsEventRecordView
        /// </summary>
        /// <param name="eventFrame">AFEventFrame</param>
        /// <param name="afProvider"></param>
        /// <returns>CmsEventRecordView</returns>
        public static CmsEventRecordView GetCmsEventViewFromEventFrame(AFEventFrame eventFrame, IAFProvider afProvider)
        {
            var rackNumberValue = string.Empty;

            //Extract Rack number from AF Attribute name="Rack" value
            var propertyMap = afProvider.GetPropertyMap();
            // Each key is the property-mapped attribute name used to index the frame's attributes.
            // The same logical names are used as record attribute keys below.
            var rackNumberKey = propertyMap.GetMappedPath("Rack", 0);
            var eventTypeKey = propertyMap.GetMappedPath("EventType", 0);
            var severityKey = propertyMap.GetMappedPath("EventSeverity", 0);
            var directionKey = propertyMap.GetMappedPath("EventDirection", 0);

            // The frame's EventType enumeration value decides both the display name and the
            // rule-name trimming below.
            EventType eventType = (EventType)AFHelper.GetAFEnumerationValue(eventFrame.Attributes[eventTypeKey]);

            // A frame with no primary referenced element gets an empty-GUID source ID, and its
            // asset path stays empty.
            var sourceValue = eventFrame.PrimaryReferencedElement?.ID ?? Guid.Empty;


            // The rack value stays empty when the attribute is absent or its value is null.
            // Otherwise it takes the string form of the AF value.
            if (eventFrame.Attributes.Contains(rackNumberKey))
            {
                var value = eventFrame.Attributes[rackNumberKey].GetValue();

                if (value != null && value.Value != null)
                {
                    rackNumberValue = value.ToString();
                }
            }

            var assetValue = string.Empty;
            if (eventFrame.PrimaryReferencedElement != null)
            {
                assetValue = eventFrame.PrimaryReferencedElement.Name;

                // For Tag elements the path is prefixed with the parent asset, for example
                // "Pump1\Flow". The prefix is added only when the parent element is found.
                if (afProvider.IsTypeOf(eventFrame.PrimaryReferencedElement, NormevexAFElementType.Tag))
                {
                    var elementId = eventFrame.PrimaryReferencedElement.Id();
                    var assetGuid = afProvider.GetParent(ref elementId);
                    var parentAsset = afProvider.GetAFElement(assetGuid);
                    if (parentAsset != null)
                    {
                        assetValue = parentAsset.Name + @"\" + eventFrame.PrimaryReferencedElement.Name;
                    }
                }
            }

            // Rule and user-defined-state events keep the frame's own name. Every other type shows
            // its translated type name.
            var nameValue = eventType == EventType.Rule ||
                            eventType == EventType.UserDefinedState ? eventFrame.Name : eventType.Name().Translate();

            if (eventType == EventType.Rule)
            {
                // For rules the name is cut before the first digit from one to nine. "Overheat2b"
                // gives index 8 and becomes "Overheat". A name that starts with such a digit gives
                // index 0 and is left whole.
                var endOfName = eventFrame.Name.IndexOfAny(RemoveRuleCharacters);
                if (endOfName > 0)
                {
                    nameValue = nameValue.Remove(endOfName);
                }
            }

            // The record takes the frame's ID, so callers and recordToAfMap refer to the same
            // identifier as AF. Both times are converted to UTC.
            var cmsEvent = new CmsEvent
            {
                Id = eventFrame.ID,
                Name = nameValue,
                Description = eventFrame.Description,
                StartTime = eventFrame.StartTime.ToUniversalTime(),
                EndTime = eventFrame.EndTime.ToUniversalTime()
            };

            // First, add categories and gather all the AssetAttributes.
            var categories = new List<Category>();

            // Each special category can be recognised by its translated display name or by its
            // short name. Both are compared case-insensitively using the provider's culture.
            var eventFrameSystemName = "SetpointTemplateName_Category_EventFrameSystem".Translate();
            var eventFrameSystemShort = "Setpoint.Category.EventFrame.System";
            var eventFrameAlarmName = "SetpointTemplateName_Category_EventFrameAlarm".Translate();
            var eventFrameAlarmShort = "Setpoint.Category.EventFrame.Alarm";
            var isSystemCategorized = false;
            var isAlarmCategorized = false;

            var configExtractor = new SetpointConfigExtractor();
            IList< Tuple<string, bool>> categoryRequiredAttributes = new List<Tuple<string, bool>>();

            foreach (var categoryItem in eventFrame.Categories)
            {
                // Every frame category becomes a Category with a fresh GUID whose parent is the
                // record. No de-duplication is done.
                categories.Add(new Category
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.Id,
                    Template = categoryItem.Name
                });

                // A category that matches the system names is not also checked against the alarm
                // names. A frame carrying both categories still sets both flags and gets two
                // EventCategory attributes.
                if (string.Compare(eventFrameSystemName, categoryItem.Name, true, afProvider.GetCulture()) == 0
                    || string.Compare(eventFrameSystemShort, categoryItem.Name, true, afProvider.GetCulture()) == 0)
                {
                    isSystemCategorized = true;
                }
                else if (string.Compare(eventFrameAlarmName, categoryItem.Name, true, afProvider.GetCulture()) == 0
                    || string.Compare(eventFrameAlarmShort, categoryItem.Name, true, afProvider.GetCulture()) == 0)
                {
                    isAlarmCategorized = true;
                }

                categoryRequiredAttributes.Append(configExtractor.RequiredAttributesPerCategory(new List<string> { categoryItem.Name }));

            }

            // These six attributes are always present. Their keys stay the logical names while
            // their display names come from the property map, and the loop below skips any frame
            // attribute with one of these keys.
            var attributes = new List<AssetAttribute>
            {
                new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "Asset Path",
                    DataType = DataType.String,
                    StringValue = assetValue,
                    Name = propertyMap.GetMappedPath("Asset Path", 0),
                },
                new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "EventSeverity", 
                    DataType = DataType.Enum,
                    IntValue = AFHelper.GetAFEnumerationValue(eventFrame.Attributes[severityKey]),
                    Name = propertyMap.GetMappedPath("EventSeverity", 0)
                },
                new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "EventDirection",
                    DataType = DataType.Enum,
                    IntValue = AFHelper.GetAFEnumerationValue(eventFrame.Attributes[directionKey]),
                    Name = propertyMap.GetMappedPath("EventDirection", 0)
                },
                new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "EventType",
                    DataType = DataType.Enum,
                    IntValue = AFHelper.GetAFEnumerationValue(eventFrame.Attributes[eventTypeKey]),
                    Name = propertyMap.GetMappedPath("EventType", 0)
                },
                new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "EventSourceId",
                    DataType = DataType.String,
                    StringValue = sourceValue.ToString(),
                    Name = propertyMap.GetMappedPath("EventSourceId", 0)
                },
                new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "Rack",
                    DataType = DataType.String,
                    StringValue = rackNumberValue,
                    Name = propertyMap.GetMappedPath("Rack", 0)
                }
            };

            // The alarm EventCategory attribute is added before the system one when both apply.
            if (isAlarmCategorized)
            {
                attributes.Add(new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "EventCategory",
                    DataType = DataType.Enum,
                    IntValue = (int)EventCategory.AlarmEvents,
                    Name = propertyMap.GetMappedPath("EventCategory", 0)
                });
            }

            if (isSystemCategorized)
            {
                attributes.Add(new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    ParentId = cmsEvent.AssetId(),
                    Key = "EventCategory",
                    DataType = DataType.Enum,
                    IntValue = (int)EventCategory.SystemEvents,
                    Name = propertyMap.GetMappedPath("EventCategory", 0)
                });
            }

            // The frame's remaining attributes are copied after the fixed ones. They are skipped
            // when their key already exists or their value is null.
            foreach (var attribute in eventFrame.Attributes)
            {
                var attributeName = attribute.Name;

                // lets see if we can find the "original" attribute name, in case we're using SP mapping.
                var originalAtt = categoryRequiredAttributes.FirstOrDefault(reqAtt =>
                {
                    var requiredName = reqAtt.Item1;
                    var mappedShortName = propertyMap.GetMappedPath(requiredName, 0);
                    return (attributeName == requiredName || attributeName == mappedShortName);
                });

                // Without a matching required attribute the AF attribute name is used as the key
                // unchanged.
                if (originalAtt != null && originalAtt.Item1.IsNotNullOrEmpty())
                {
                    attributeName = originalAtt.Item1;
                }

                // make sure this attribute doesn't already exist.
                var exists = attributes.Any(existingAtt => existingAtt.Key == attributeName);

                if (!exists)
                {
                    // ok, this is a new attribute
                    var att = new AssetAttribute
                    {
                        Id = Guid.NewGuid(),
                        ParentId = cmsEvent.AssetId(),
                        Key = attributeName,
                        Name = propertyMap.GetMappedPath(attributeName, 0)
                    };

                    // SetValue chooses how the AF value is stored in the attribute. Attributes
                    // whose value object is null are not added at all.
                    var attValue = attribute.GetValue();
                    if (attValue != null)
                    {
                        //value is set in setvalue function
                        att.SetValue(attValue.Value);

                        attributes.Add(att);
                    }
                }
            }
            return new CmsEventRecordView
            {
                Id = cmsEvent.Id,
                Event = cmsEvent,
                Categories = categories,
                Attributes = attributes
            };
        }

        /// <summary>
        /// Update Event Frames in PI AF Server
        /// </summary>
        /// <param name="eventViewList">Events from Setpoint to save in AF</param>
        protected void UpdateEventFrames(IList<CmsEventRecordView> eventViewList)
        {
            try
            {
                // Without an active provider or permission to manage events, nothing is written
                // and no error is logged.
                if (this.afProvider == null || !this.afProvider.IsActive() || !this.CanManageEvents())
                {
                    return;
                }

                IList<IAFTransactable> transactableEventFrames = new List<IAFTransactable>();

                foreach (var ev in eventViewList)
                {
                    AFEventFrame afEventFrame = null;

                    lock (Lock)
                    {
                        // Only records found through the map and the frame list are updated.
                        // Records not read or added through this service are skipped.
                        if (this.recordToAfMap.TryGetValue(ev.Id, out Guid eventGuid))
                        {
                            afEventFrame = this.eventFrameCache.FirstOrDefault(e => e.ID == eventGuid);
                        }
                    }

                    if (afEventFrame != null)
                    {
                        //Need to check out so we can update attributes
                        afEventFrame.CheckOut();
                        // The frame is checked out before its attributes change. Every changed
                        // frame is then checked in together in a single call below.
                        AFHelper.UpdateEventDataEventFrame(this.afProvider, ev, afEventFrame);

                        //remember we're going to write this event frame.
                        transactableEventFrames.Add(afEventFrame);
                    }
                }

                lock (Lock)
                {
                    // Update event frames in AF
                    var conn = this.afProvider.GetServerAndDatabase();

                    if (conn.Item2 != null)
                    {
                        // The check-in is skipped when no database is connected, leaving the
                        // checked-out frames uncommitted.
                        AFHelper.CheckInChanges((AFDatabase)conn.Item2, transactableEventFrames);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one during the check-in, is logged, and the rest of the
                // batch is abandoned.
                e.Log("AFEventService::Failed to UpdateEventFrames");
            }
        }

        /// <summary>
        /// Delete CmsEventRecordViews from Setpoint and their AFEventFrames from the PI AF Server
        /// </summary>
        /// <param name="eventViewList">CmsEventRecordViews to delete from source</param>
        /// <param name="useEventTimes">If true, then try to match record using Cursor times</param>
        protected void DeleteEventFrames(IList<CmsEventRecordView> eventViewList, bool useEventTimes)
        {
            // The guards run in order: provider present and active, permission to manage events,
            // then a connected database. Each one failing returns silently.
            if (this.afProvider == null || !this.afProvider.IsActive())
            {
                return;
            }

            if (!this.CanManageEvents())
            {
                return;
            }

            var afDb = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;

            if (afDb == null)
            {
                return;
            }

            // When useEventTimes is true, frames are matched by each record's cursor time through
            // a fresh query. Otherwise they are matched through the record-to-frame map built by
            // earlier reads and adds.
            if (useEventTimes)
            {
                this.DeleteUsingTime(eventViewList);
            }
            else
            {
                this.DeleteUsingCache(eventViewList, afDb);
            }
        }

        /// <summary>
        /// Delete events between the from/to times from source
        /// </summary>
        /// <param name="fromTimeUtc">From time in UTC</param>
        /// <param name="toTimeUtc">To time in UTC</param>
        protected override void DeleteFromSource(DateTime fromTimeUtc, DateTime toTimeUtc)
        {
            lock (Lock)
            {
                // Only frames of the event-frame template are deleted. Frames of other templates
                // in the same window are left alone.
                var eventTemplate = (AFElementTemplate)this.afProvider.GetATemplate(NormevexAFElementType.EventFrame);
                var afDb = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;

                if (afDb != null)
                {
                    IList<IAFTransactable> eventFramesToDelete = new List<IAFTransactable>();

                    // int.MaxValue removes any count limit. Each frame is marked deleted and
                    // collected so the single check-in below commits all of them.
                    this.GetEventsByCount(afDb, eventTemplate, null, AFSortOrder.Descending, fromTimeUtc, toTimeUtc, int.MaxValue).Each(ef =>
                    {
                        eventFramesToDelete.Add(ef);
                        ef.Delete();
                    });

                    AFHelper.CheckInChanges(afDb, eventFramesToDelete);
                    // The query cache is cleared because cached lists could still hold the frames
                    // just deleted.
                    this.lruCache.Clear();
                }
            }
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Delete event frames found at the cursor time of each record.
        /// </summary>
        /// <param name="eventViewList">Records to delete</param>
        private void DeleteUsingTime(IList<CmsEventRecordView> eventViewList)
        {
            IList<IAFTransactable> eventFramesToDelete = new List<IAFTransactable>();

            lock (Lock)
            {
                foreach (var ev in eventViewList)
                {
                    // The template and database are looked up again for each record, and a missing
                    // database skips that record.
                    var eventTemplate = (AFElementTemplate)this.afProvider.GetATemplate(NormevexAFElementType.EventFrame);
                    var afDb = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;

                    if (afDb != null)
                    {
                        // Both time bounds are the record's cursor time. Any frame returned for
                        // that instant is marked deleted.
                        this.GetEventsByCount(afDb, eventTemplate, null, AFSortOrder.Descending, ev.Event.CursorTime, ev.Event.CursorTime, int.MaxValue).Each(ef =>
                        {
                            eventFramesToDelete.Add(ef);
                            ef.Delete();
                        });

                        AFHelper.CheckInChanges(afDb, eventFramesToDelete);
                        // The cache is cleared after every record's check-in, so the next record's
                        // query is not answered from a cached list.
                        this.lruCache.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Get event frames for a particular attribute/value pair
        /// </summary>
        /// <param name="afDb">afDb</param>
        /// <param name="template">template</param>
        /// <param name="category">category</param>
        /// <param name="sortOrder">sortOrder</param>
        /// <param name="attribute">attribute</param>
        /// <param name="attributeValues">attributeValues</param>
        /// <param name="startTime">startTime</param>
        /// <param name="endTime">endTime</param>
        /// <param name="count">count</param>
        /// <returns>list of event frames</returns>
        private IList<AFEventFrame> GetEventsByAttribute(AFDatabase afDb, AFElementTemplate template, AFCategory category, AFSortOrder sortOrder, string attribute, IList<string> attributeValues, string valueType, DateTime startTime, DateTime endTime, int count)
        {
            // Logs the server version that decides below which query path is used.
            Log.AtDebug("AF Server Version: " + afDb.PISystem.ServerVersion);

            // The cache key adds the attribute name and values to the time, template, category,
            // order and count fields. Different attribute filters therefore get separate entries.
            var queryParameters = new GetEventsByCountParameters
            {
                DatabaseName = afDb == null ? string.Empty : afDb.Name,
                CategoryName = category == null ? string.Empty : category.Name,
                TemplateName = template == null ? string.Empty : template.Name,
                SortOrder = sortOrder,
                Attribute = attribute,
                AttributeValues = attributeValues,
                StartTime = startTime,
                EndTime = endTime,
                Count = count
            };

            IList<AFEventFrame> allEvents;
            // A cache hit returns the stored list itself, so callers share that list with the
            // cache.
            if (this.lruCache.TryGetValue(queryParameters, out allEvents))
            {
                Log.AtDebug(
                    $"{allEvents.Count} event frames from cache (size {this.lruCache.Size}, hit ratio {this.lruCache.HitRatio:F2}) for {queryParameters}");
                return allEvents;
            }

            // A null result is stored as an empty list, so the next identical query is a cache hit
            // instead of another server call.
            allEvents = this.GetEventsByAttributesInner(afDb, template, category, sortOrder, attribute, attributeValues, valueType, startTime, endTime, count)
                              ?? new List<AFEventFrame>();

            this.lruCache.Add(queryParameters, allEvents);
            return allEvents;
        }

        private IList<AFEventFrame> GetEventsByAttributesInner(AFDatabase afDb, AFElementTemplate template, AFCategory category, AFSortOrder sortOrder, string attribute, IList<string> attributeValues, string valueType, DateTime startTime, DateTime endTime, int count)
        {
            // The search-token path requires both an SDK that supports 2018 R2 features and a
            // server version at or above MinAfVersionForAfSdk2018R2Features. Otherwise filtering
            // is done on the client.
            if (this.afProvider.IsSupportedByAfSdk(AFProvider.AfSDKVersion2018R2) && MinAfVersionForAfSdk2018R2Features <= new Version(afDb.PISystem.ServerVersion))
            {
                return this.GetEventsByAttributeNew(afDb, template, category, sortOrder, attribute, attributeValues, valueType, startTime, endTime, count);
            }

            // The older path ignores valueType, because it compares values as strings.
            return this.GetEventsByAttributeOld(afDb, template, category, sortOrder, attribute, attributeValues, startTime, endTime, count);
        }

        private IList<AFEventFrame> GetEventsByAttributeOld(AFDatabase afDb, AFElementTemplate template, AFCategory category, AFSortOrder sortOrder, string attribute, IList<string> attributeValues, DateTime startTime, DateTime endTime, int count)
        {
            // Query AF Server
            IList<AFEventFrame> allEvents = this.GetEventsByCount(afDb, template, category, sortOrder, startTime, endTime, count);

            // With no attribute name or no values, the unfiltered list is returned unchanged.
            if (attribute.IsNotNullOrEmpty() && attributeValues.Any())
            {
                //filter by attribute.
                IList<AFEventFrame> evFrames = new List<AFEventFrame>();

                // The count limit is applied before filtering. A query for 10 frames in which 3
                // match returns only those 3.
                foreach (var ev in allEvents)
                {
                    var att = ev.Attributes[attribute];

                    if (att != null)
                    {
                        var value = att.GetValue();

                        if (value != null)
                        {
                            // Values are compared as exact, case-sensitive strings, so a GUID
                            // value must be formatted the same way as the supplied ID strings.
                            string valueString = Convert.ToString(value.Value);

                            if (attributeValues.Contains(valueString))
                            { evFrames.Add(ev); }
                        }
                    }
                }

                return evFrames;
            }

            return allEvents;
        }

        private IList<AFEventFrame> GetEventsByAttributeNew(
            AFDatabase afDb,
            AFElementTemplate template,
            AFCategory category,
            AFSortOrder sortOrder,
            string attribute,
            IList<string> attributeValues,
            string valueType,
            DateTime startTime,
            DateTime endTime,
            int count)
        {
            IList<AFSearchTokenBase> additionalSearchTokens = new List<AFSearchTokenBase>();
            if (attribute.IsNotNullOrEmpty() && attributeValues.Any())
            {
                AFSearchValueType afValueType;
                // The value type is matched case-insensitively. "GUID" selects a GUID comparison,
                // and an unrecognised name falls back to AFSearchValueType.Default.
                switch (valueType.ToLower())
                {
                    case "guid":
                        afValueType = AFSearchValueType.Guid;
                        break;
                    case "numeric":
                        afValueType = AFSearchValueType.Numeric;
                        break;
                    case "string":
                        afValueType = AFSearchValueType.String;
                        break;
                    case "enumerationset":
                        afValueType = AFSearchValueType.EnumerationSet;
                        break;
                    default:
                        afValueType = AFSearchValueType.Default;
                        break;
                }

                //filter by attribute.
                additionalSearchTokens.Add(new AFSearchValueToken($@"|{attribute}", attributeValues.ToArray(),
                    afValueType));
            }

            return GetEventsByCountNew(afDb, template, category, sortOrder, startTime, endTime, count, additionalSearchTokens);
        }

        /// <summary>
        /// Get events from EventFrame map config
        /// </summary>
        /// <param name="afDb">AF Database to use for getting event frames</param>
        /// <param name="template">Event frame element template to get</param>
        /// <param name="category">Event frame category to find</param>
        /// <param name="sortOrder">Sort order for event frames</param>
        /// <param name="startTime">Start time to use</param>
        /// <param name="endTime">End time to use</param>
        /// <param name="count">Count to use</param>
        /// <returns>List of AF Event Frames</returns>
        private IList<AFEventFrame> GetEventsByCount(AFDatabase afDb, AFElementTemplate template, AFCategory category, AFSortOrder sortOrder, DateTime startTime, DateTime endTime,
            int count)
        {
            IList<AFEventFrame> allEvents;

            // The attribute fields of the key are left unset here, so count queries and attribute
            // queries with the same other fields can share a cache entry.
            var queryParameters = new GetEventsByCountParameters
            {
                DatabaseName = afDb == null ? string.Empty : afDb.Name,
                CategoryName = category == null ? string.Empty : category.Name,
                TemplateName = template == null ? string.Empty : template.Name,
                SortOrder = sortOrder,
                StartTime = startTime,
                EndTime = endTime,
                Count = count
            };

            // theoretically you wouldn't get a subset...
            if (this.lruCache.TryGetValue(queryParameters, out allEvents))
            {
                Log.AtDebug(
                    $"{allEvents.Count} event frames from cache (size {this.lruCache.Size}, hit ratio {this.lruCache.HitRatio:F2}) for {queryParameters}");
                return allEvents;
            }

            // A null server result is replaced with an empty list and cached like any other
            // result.
            allEvents = this.GetEventsByCountInner(afDb, template, category, sortOrder, startTime, endTime, count)
                              ?? new List<AFEventFrame>();

            this.lruCache.Add(queryParameters, allEvents);

            Log.AtDebug($"{allEvents.Count} event frames from server for {queryParameters}");
            return allEvents;
        }

        private IList<AFEventFrame> GetEventsByCountInner(AFDatabase afDb, AFElementTemplate template, AFCategory category, AFSortOrder sortOrder, DateTime startTime, DateTime endTime,
            int count)
        {
            IList<AFEventFrame> allEvents;
            if (this.afProvider.IsSupportedByAfSdk(AFProvider.AfSDKVersion2018R2) && MinAfVersionForAfSdk2018R2Features <= new Version(afDb.PISystem.ServerVersion))
            {
                allEvents = GetEventsByCountNew(afDb, template, category, sortOrder, startTime, endTime, count);
            }
            else
            {
                allEvents = GetEventsByCountOld(afDb, template, category, sortOrder, startTime, endTime, count);
            }

            return allEvents;
        }

        [Obsolete]
        private static IList<AFEventFrame> GetEventsByCountOld(AFDatabase afDb, AFElementTemplate template, AFCategory category, AFSortOrder sortOrder, DateTime startTime, DateTime endTime,
            int count)
        {
            // Searches the whole database hierarchy for frames in the time window using
            // StartInclusive mode, filtered by category and template. Results are sorted by start
            // time in the given order, from index 0 up to count frames.
            var eventFrames = AFEventFrame.FindEventFrames(
                afDb, null, AFSearchMode.StartInclusive,
                startTime, endTime, string.Empty, string.Empty,
                category, template, null,
                true, AFSortField.StartTime, sortOrder, 0, count);

            // Bulk-loads the found frames so reading their attributes later does not cost one
            // round trip per frame.
            AFEventFrame.LoadEventFrames(eventFrames);

            return eventFrames;
        }

        private static IList<AFEventFrame> GetEventsByCountNew(
            AFDatabase afDb,
            AFElementTemplate template,
            AFCategory category,
            AFSortOrder sortOrder,
            DateTime startTime,
            DateTime endTime,
            int count,
            IList<AFSearchTokenBase> additionalSearchTokens = null)
        {
            // The filter keeps only frames that start at or after startTime and end at or before
            // endTime. Both times are sent as local times in round-trip "O" format. Results are
            // sorted by start time.
            IList<AFSearchTokenBase> searchTokens = new List<AFSearchTokenBase>
            {
                new AFSearchFilterToken(AFSearchFilter.StartTime, startTime.ToLocalTime().ToString("O"),
                    AFSearchOperator.GreaterThanOrEqual),
                new AFSearchFilterToken(AFSearchFilter.EndTime, endTime.ToLocalTime().ToString("O"),
                    AFSearchOperator.LessThanOrEqual),
                new AFSearchFilterToken(AFSearchFilter.SortOrder, sortOrder.ToString(), AFSearchOperator.Equal),
                new AFSearchFilterToken(AFSearchFilter.SortBy, "StartTime", AFSearchOperator.Equal)
            };

            var templateName = "(no template)";
            // Without a template no template filter is added, and the search name uses "(no
            // template)".
            if (template != null)
            {
                templateName = template.Name;
                // The template filter uses the template's full path, while the search name only
                // shows its short name.
                searchTokens.Add(new AFSearchFilterToken(AFSearchFilter.TemplateName, template.GetPath(), AFSearchOperator.Equal));
            }

            if (category != null)
            {
                searchTokens.Add(new AFSearchFilterToken(AFSearchFilter.Category, category.Name, AFSearchOperator.Equal));
            }

            if (additionalSearchTokens != null)
            {
                searchTokens.Append(additionalSearchTokens);
            }

            // The search name combines template and time range and is passed to the helper. The
            // count caps how many frames the helper returns.
            return AFHelper.AFEventFrameSearch(count, afDb,
                "Find Range: " + templateName + " (" + startTime + " - " + endTime + ")",
                searchTokens);
        }

        /// <summary>
        /// Delete using our event frame cache mapping.
        /// </summary>
        /// <param name="eventViewList">Records to delete</param>
        /// <param name="db">AFDatabase</param>
        private void DeleteUsingCache(IList<CmsEventRecordView> eventViewList, AFDatabase db)
        {
            try
            {
                IList<IAFTransactable> eventFramesToDelete = new List<IAFTransactable>();

                lock (Lock)
                {
                    // first you have to search through our frame cache.
                    foreach (var cmsEvent in eventViewList)
                    {
                        // Record IDs missing from the map are skipped. Only frames this service
                        // has read or created can be deleted this way.
                        if (this.recordToAfMap.TryGetValue(cmsEvent.Id, out Guid eventGuid))
                        {
                            eventFramesToDelete.Add(this.eventFrameCache.FirstOrDefault(e => e.ID == eventGuid));
                        }
                    }
                }

                lock (Lock)
                {
                    // now we have to clear our cache so future queries don't find deleted ones.
                    if (eventViewList.Any())
                    {
                        // The query cache is cleared for any non-empty batch, even before knowing
                        // whether a frame was found.
                        this.lruCache.Clear();
                    }

                    // The frame list is handed to the deletion helper along with the frames to
                    // delete.
                    AFReferenceDataProvider.DeleteEventFrames(db, eventFramesToDelete, this.eventFrameCache);

                    // Mappings are removed for every record in the batch. Removing an ID that was
                    // never mapped does nothing.
                    eventViewList.Each(evView => this.recordToAfMap.Remove(evView.Id));
                }
            }
            catch (Exception e)
            {
                e.Log("AFEventService::DeleteUsingCache failed");
            }
        }

        /// <summary>
        /// Add records to Setpoint Event Frame Cache, so we only reaplace event frames using the cache (because they are created using the cache too.)
        /// </summary>
        /// <param name="eventFrame">Event frame to add</param>
        /// <param name="id">Id of cms event.</param>
        protected void AddToCache(AFEventFrame eventFrame, Guid id)
        {
            // The indexer overwrites any earlier mapping for the same record ID, so the latest
            // frame wins.
            this.recordToAfMap[id] = eventFrame.ID;

            // The frame is added to the list only when it is not already present, so
            // re-registering a frame does not create duplicates.
            if (!this.eventFrameCache.Contains(eventFrame))
            {
                this.eventFrameCache.Add(eventFrame);
            }
        }

        /// <summary>
        /// Add CmsEventRecordViews to AF and Setpoint cache, so we can manage/remove them later.
        /// </summary>
        /// <param name="eventViewList">List of events</param>
        protected void AddEventFrames(IList<CmsEventRecordView> eventViewList)
        {
            // The guards run in order: provider present and active, then permission to manage
            // events, then a connected database. Each one failing returns silently.
            if (this.afProvider == null || !this.afProvider.IsActive())
            {
                return;
            }

            if (!this.CanManageEvents())
            {
                return;
            }

            var afDb = this.afProvider.GetServerAndDatabase().Item2 as AFDatabase;
            var afVersion = this.afProvider.GetVersion();

            if (afDb != null)
            {
                IList<IAFTransactable> transactableEventFrames = new List<IAFTransactable>();

                foreach (var ev in eventViewList)
                {
                    // The record's Source is treated as a raw asset ID, and the new frame is
                    // created with that element as input.
                    var afElement = this.afProvider.GetAFElement(Guid<IAsset>.FromRaw(ev.Source));
                    // Each frame is created with the database, the property map and the provider
                    // version that the helper uses to decide how to build it.
                    var afEventFrame = AFHelper.CreateEventDataEventFrameCms(afDb, this.afProvider.GetPropertyMap(), afVersion, ev, afElement);
                    transactableEventFrames.Add(afEventFrame);

                    // keep track of Setpoint event / AF Event frame mappings, so we can delete them later.
                    this.AddToCache(afEventFrame, ev.Id);
                }

                // An empty batch leaves the query cache intact and skips the check-in. Otherwise
                // the cache is cleared and all new frames are committed in one CheckIn call.
                if (transactableEventFrames.Any())
                {
                    this.lruCache.Clear();
                    afDb.PISystem.CheckIn(transactableEventFrames);
                }
            }
        }
        #endregion
    }
}
