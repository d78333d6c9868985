/*
 * Keeps one time source's query range, dynamic timestamp and time series mode in UTC, and can
 * override them for single items keyed by a normalized CacheId, either with fixed values or by
 * delegating to another time service. GetTime resolves an item in order: fixed override, then
 * delegated service, then the shared state, whose end is pushed up to the current server or data
 * time in Running mode. After that, time parameters encoded in the item's attribute replace those
 * values, and the result is returned in local time. SetTimeAndMode stores a change only when it
 * differs, writes it to the edit store record and queues change notifications on the scheduler.
 * Start must run before polling, trace-lock handling, database-initialized handling or the
 * persisted setting take effect, and Dispose stops the poller loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using IProvider = Normevex.Core.Interfaces.IProvider;
using TimeSources = Normevex.Core.Domain.TimeSources;

namespace Normevex.Core.Service
{
    public class TimeAndModeService : IDisposable, ITimeService, IClientService, ITimeServiceEvents, IClientEvents
    {
        /// <summary>
        /// TimeOrModeChanged queues each notification on this scheduler rather than invoking the
        /// event directly.
        /// </summary>
        private readonly SchedulerService schedulerService = new SchedulerService(null)
        {
            ScheduleType = ScheduleType.Single
        }; 

        /// <summary>
        /// Guards both custom maps and the three query fields in GetTime, SetTime, GetTimes,
        /// SetTimeAndMode and ProcessCustomTimes.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string name;
        private readonly IProvider provider;
        private readonly IProviderEvents providerEvents;
        private readonly IDataTime dataTimeService;

        /// <summary>
        /// Fixed per-item overrides, keyed by the normalized id from GetCacheIdToUse. Values are
        /// stored as the caller passed them, and GetTime converts them with ToLocalTime on the way
        /// out.
        /// </summary>
        private readonly IDictionary<CacheId, Tuple<DateTime, Range<DateTime>, TimeSeriesMode>> customTimeMap = new Dictionary<CacheId, Tuple<DateTime, Range<DateTime>, TimeSeriesMode>>();
        /// <summary>
        /// Items whose time follows another service. ProcessCustomTimes fills this for unlocked
        /// primary traces. GetTime consults it only when customTimeMap has no entry for the key.
        /// </summary>
        private readonly IDictionary<CacheId, ITimeService> customFallbackTimeMap = new Dictionary<CacheId, ITimeService>();

        /// <summary>
        /// The shared state below is held in UTC, because SetTimeAndMode converts before storing.
        /// It starts as the zero-length range now..now.
        /// </summary>
        private Range<DateTime> queryTimeRange;
        private DateTime queryTimestamp;
        private TimeSeriesMode timeMode;
        /// <summary>
        /// Not readonly, because Dispose clears it after ending the loop.
        /// </summary>
        private IPoller updatePoller;

        private readonly TimeSources timeSourceId;
        private readonly IStore editStore;
        private readonly ITimeService fallbackTimeService;

        /// <summary>
        /// Only stores its arguments. The poller, events, edit store, fallback and data time
        /// service may each be null, and nothing is wired up until Start.
        /// </summary>
        public TimeAndModeService(TimeSources id, IProvider assetProvider, IProviderEvents assetProviderEvents, IPoller poller, IStore editStore, ITimeService fallbackTimeService, string name, IDataTime dataTimeService = null)
        {
            DateTime now = DateTime.UtcNow;
            queryTimeRange = Range<DateTime>.Create(now, now);
            queryTimestamp = now;
            timeSourceId = id;
            updatePoller = poller;
            this.provider = assetProvider;
            this.providerEvents = assetProviderEvents;
            this.name = name;
            this.editStore = editStore;
            this.fallbackTimeService = fallbackTimeService;
            this.dataTimeService = dataTimeService;
        }

        /// <summary>
        /// Builds a User-source service that is never started, so it has no poller, edit store or
        /// event wiring. It fixes a Historical range with a MinValue dynamic time, and the inputs
        /// must not have Local kind.
        /// </summary>
        public static ITimeService CreateTemporary(IProvider provider, DateTime start, DateTime end)
        {
            PreconditionExtensions.Throws<InvalidOperationException>(start.Kind != DateTimeKind.Local, "Time must be local");
            PreconditionExtensions.Throws<InvalidOperationException>(end.Kind != DateTimeKind.Local, "Time must be local");

            var instance = new TimeAndModeService(TimeSources.User, provider, null, null, null, null, "temporary");
            instance.SetTimeAndMode(DateTime.MinValue, new Range<DateTime>(start, end), TimeSeriesMode.Historical);
            return instance;
        }

        #region ITimeService implementation
        /// <summary>
        /// Defaults to the whole MinValue..MaxValue range, Historical mode and a MinValue
        /// timestamp. These are what the caller gets if an exception is thrown before any lookup
        /// assigns them.
        /// </summary>
        public Tuple<DateTime, Range<DateTime>, TimeSeriesMode> GetTime(CacheId id)
        {
            DateTime dynamicTime = DateTime.MinValue;
            TimeSeriesMode mode = TimeSeriesMode.Historical;
            Range<DateTime> range = Range<DateTime>.Create(DateTime.MinValue, DateTime.MaxValue);

            try
            {
                // Normalizing here makes the lookup hit the same keys that SetTime and
                // ProcessCustomTimes wrote.
                CacheId newId = GetCacheIdToUse(id);
                Tuple<DateTime, Range<DateTime>, TimeSeriesMode> customData;
                ITimeService currentTimeService;
                lock (_lock)
                {
                    if (customTimeMap.TryGetValue(newId, out customData))
                    {
                        dynamicTime = customData.Item1;
                        range = customData.Item2;
                        mode = customData.Item3;

                    }
                    else if (customFallbackTimeMap.TryGetValue(newId, out currentTimeService) && currentTimeService.IsNotNull())
                    {
                        // The delegate's values are used as returned. If they already have Local
                        // kind, the final ToLocalTime leaves them unchanged.
                        Tuple<DateTime, Range<DateTime>, TimeSeriesMode> customTimeForAsset = currentTimeService.GetTime(newId);
                        dynamicTime = customTimeForAsset.Item1;
                        range = customTimeForAsset.Item2;
                        mode = customTimeForAsset.Item3;
                    }
                    else
                    {
                        // Falls back to the shared state, including the Running-mode extension of
                        // the end time.
                        range = GetTimes(out dynamicTime, out mode);
                    }
                }

                // Splits on the first character of the delimiter constant only. The parameter
                // names below are looked up with their first character removed.
                string[] components = id.AttributeWithEncoding.Split(new[] { CacheId.ConfigurationParameter_Delimiter[0] });

                // A MinValue result is treated as "parameter not present" in the two assignments
                // that follow.
                DateTime customDynamicTime = ViewModelConfigurator.GetTimeValue(components, CacheId.ConfigurationParameter_DynamicTime.Substring(1));
                DateTime customEndTime = ViewModelConfigurator.GetTimeValue(components, CacheId.ConfigurationParameter_EndTime.Substring(1));
                DateTime customStartTime = ViewModelConfigurator.GetTimeValue(components, CacheId.ConfigurationParameter_StartTime.Substring(1));

                dynamicTime = customDynamicTime != DateTime.MinValue ? customDynamicTime : dynamicTime;
                // If either bound is encoded, both bounds are replaced and the missing one stays
                // MinValue. For example, an encoded end of 10:00 with no start yields
                // MinValue..10:00, whatever the resolved range was.
                range = customStartTime != DateTime.MinValue || customEndTime != DateTime.MinValue ? new Range<DateTime>(customStartTime, customEndTime) : range;
            }
            catch (Exception e)
            {
                e.Log("TimeAndModeService::Failed to GetTime: " + id.PrettyPrint());
            }

            // Converts every value to local time, so callers never see the UTC values held
            // internally.
            return Tuple.Create(dynamicTime.ToLocalTime(), Range<DateTime>.Create(range.Start.ToLocalTime(), range.End.ToLocalTime()), mode);
        }

        /// <summary>
        /// Stores a fixed override for the normalized id and raises no notification, so subscribers
        /// learn of it only on their next GetTime. Failures are logged, not thrown.
        /// </summary>
        public void SetTime(CacheId id, DateTime dynamicTimestamp, Range<DateTime> timeRange, TimeSeriesMode mode)
        {
            try
            {
                lock (_lock)
                {
                    customTimeMap[GetCacheIdToUse(id)] = Tuple.Create(dynamicTimestamp, timeRange, mode);
                }
            }
            catch (Exception e)
            {
                e.Log("TimeAndModeService::Failed to SetTime: " + id.PrettyPrint());
            }
        }

        /// <summary>
        /// Uses the id exactly as passed, without GetCacheIdToUse, so it removes an entry only when
        /// the id already equals a stored key.
        /// </summary>
        public bool RemoveCustomTime(CacheId id)
        {
            return customTimeMap.Remove(id);
        }

        /// <summary>
        /// Key for a plain element id, with an empty associated id. ProcessCustomTimes uses it for
        /// measurement elements.
        /// </summary>
        private CacheId GetCacheIdToUse(Guid id)
        {
            return new CacheId(id, Guid.Empty);
        }  

        /// <summary>
        /// Drops everything but Id. For relationship types that IsSpeedReference accepts, it keeps
        /// ActiveAssociatedId when set, otherwise AssociatedId. For example, a speed reference with
        /// ActiveAssociatedId = trace.ChildId is keyed per trace.
        /// </summary>
        private CacheId GetCacheIdToUse(CacheId id)
        {
            CacheId newId = new CacheId(id.Id, Guid.Empty);
            if (DataReference.IsSpeedReference(id.RelationshipTypeId))
            {
                newId.AssociatedId = id.ActiveAssociatedId == Guid.Empty ? id.AssociatedId : id.ActiveAssociatedId;
            }

            return newId;
        }



        /// <summary>
        /// Sends every item back to the shared state and raises no notification.
        /// </summary>
        public void ClearCustomTimes()
        {
            try
            {
                customTimeMap.Clear();
                customFallbackTimeMap.Clear();
            }
            catch (Exception e)
            {
                e.Log("TimeAndModeService::Failed to ClearCustomTimes");
            }
        }

        /// <summary>
        /// Copies the shared state under the lock. In Running mode the end becomes the later of the
        /// current time and the stored end, and the timestamp equals that end. The current time
        /// comes from dataTimeService when it has one, else from the provider's server time in UTC.
        /// </summary>
        private Range<DateTime> GetTimes(out DateTime currentTimestamp, out TimeSeriesMode currentMode)
        {
            Range<DateTime> timeRange = null;

            lock(_lock)
            {
                currentTimestamp = queryTimestamp;
                timeRange = Range<DateTime>.Create(queryTimeRange.Start, queryTimeRange.End);
                currentMode = timeMode;

            }

            if (IsUpdateMode(currentMode))
            {
                DateTime currentTimestamp2 = dataTimeService.IsNotNull() && dataTimeService.HasTime() ? dataTimeService.GetTime() : provider.GetServerTimeUniversal();
                // For example, with a stored end of 10:00 and a current time of 10:05, the result
                // is start..10:05 with timestamp 10:05. With a current time of 09:55, the end
                // stays 10:00.
                DateTime adjustedEndTime = currentTimestamp2 > queryTimeRange.End ? currentTimestamp2 : queryTimeRange.End;
                timeRange = Range<DateTime>.Create(timeRange.Start, adjustedEndTime);
                currentTimestamp = adjustedEndTime;
            }

            return timeRange;
        }
        #endregion

        /// <summary>
        /// The poller receives this same method in Loop and EndLoop, so both calls refer to the
        /// same callback.
        /// </summary>
        private void MakeCallback()
        {
            UpdateNow();
        }

        /// <summary>
        /// Only Running mode gets the live end-time extension and poll notifications.
        /// </summary>
        private bool IsUpdateMode(TimeSeriesMode mode)
        {
            return mode == TimeSeriesMode.Running;
        }

        /// <summary>
        /// Compares the stored state with the extended values from GetTimes, without writing
        /// anything back. In Running mode every poll therefore reports a change from the stored end
        /// to the current time.
        /// </summary>
        private void UpdateNow()
        {
            try
            {
                DateTime lastTime = queryTimestamp;

                Range<DateTime> lastTimeRange = new Range<DateTime>(queryTimeRange.Start, queryTimeRange.End);

                TimeSeriesMode lastMode = timeMode;

                DateTime currentTimestamp;
                TimeSeriesMode currentMode;
                Range<DateTime> currentTimeRange = GetTimes(out currentTimestamp, out currentMode);

                // In any other mode nothing is raised, so polling is silent outside Running.
                if (IsUpdateMode(currentMode))
                {
                    InvokeTimeOrModeChanged(lastTime, currentTimestamp, lastTimeRange, currentTimeRange, lastMode, currentMode);
                }
            }
            catch (Exception e)
            {
                e.Log(string.Format("TimeAndModeService({0})::Failed to update time subscribers", name));
            }
        }

        /// <summary>
        /// Logs mode transitions, then converts every UTC value to local time before raising the
        /// change.
        /// </summary>
        private void InvokeTimeOrModeChanged(DateTime lastTime, DateTime currentTime, Range<DateTime> lastTimeRange, Range<DateTime> currentTimeRange,
            TimeSeriesMode lastMode, TimeSeriesMode currentMode)
        {
            if (lastMode != currentMode)
            {
                Log.AtDebug("Changing " + TimeSourceName + " mode from " + lastMode + " to " + currentMode);
            }

            TimeOrModeChanged(timeSourceId,
                lastTime.ToLocalTime(),
                currentTime.ToLocalTime(),
                Range<DateTime>.Create(lastTimeRange.Start.ToLocalTime(), lastTimeRange.End.ToLocalTime()),
                Range<DateTime>.Create(currentTimeRange.Start.ToLocalTime(), currentTimeRange.End.ToLocalTime()),
                lastMode, currentMode);
        }

        /// <summary>
        /// Converts the inputs to UTC. Range bounds within 15 ms of the stored ones count as
        /// unchanged, while the timestamp and mode must match exactly. For example, moving only the
        /// end by 10 ms with the same timestamp and mode does nothing. Failures are logged and
        /// shown through the UI notifier.
        /// </summary>
        public void SetTimeAndMode(DateTime dynamicTime, Range<DateTime> timeRange, TimeSeriesMode mode)
        {
            try
            {

                DateTime start = timeRange.Start.ToUniversalTime();
                DateTime end = timeRange.End.ToUniversalTime();
                DateTime dynamicUTCTime = dynamicTime.ToUniversalTime();
                TimeSeriesMode newMode = mode;

                lock (_lock)
                {
                    TimeSeriesMode oldMode = timeMode;



                    Range<DateTime> oldRange = queryTimeRange;
                    DateTime oldTimestamp = queryTimestamp;

                    double endDiff = Math.Abs((oldRange.End - end).TotalMilliseconds);
                    double startDiff = Math.Abs((oldRange.Start - start).TotalMilliseconds);

                    // Any difference triggers three steps in order: store the state, persist it to
                    // the edit store, then notify.
                    if (startDiff > 15 || endDiff > 15 || oldTimestamp != dynamicUTCTime || oldMode != newMode)
                    {
                        queryTimeRange = Range<DateTime>.Create(start, end);
                        queryTimestamp = dynamicUTCTime;
                        timeMode = newMode;

                        // Upserts the edit store record for this source and name, which
                        // SetInitialTime reads back on Start.
                        SetTimeRecord();
                        InvokeTimeOrModeChanged(oldTimestamp, queryTimestamp, oldRange, queryTimeRange, oldMode, timeMode);

                        Log.AtDebug(string.Format("TimeAndModeService({0})::TIME:: R: ({1} [{3}], {2} [{4}])", name, oldRange.Start, oldRange.End, start, end)
                            + string.Format(" C: {0} [{1}]", oldTimestamp, dynamicUTCTime) + string.Format("M: {0} [{1}]", oldMode, newMode));

                        // In Running mode this sends a second notification with the end extended
                        // to the current time; otherwise it does nothing.
                        MakeCallback();
                    }
                }

            }
            catch (Exception e)
            {
                string errMessage = string.Format("TimeAndModeService({0})::Failed to set time and mode.", name);
                e.Log(errMessage);
                UI.Update(() => UI.Notifier.Notify = errMessage);


            }
        }

        #region Time Service Event Implementation

        /// <summary>
        /// All timestamps and ranges in the arguments are local time: source, old and new
        /// timestamp, old and new range, old and new mode.
        /// </summary>
        public event Action<TimeSources, DateTime, DateTime, Range<DateTime>, Range<DateTime>, TimeSeriesMode, TimeSeriesMode> TimeOrModeChangedEvent;

        /// <summary>
        /// Checks for subscribers before queuing and again inside the job, since the subscriber
        /// list can change before the scheduler runs it. The arguments are captured when the job is
        /// queued.
        /// </summary>
        public void TimeOrModeChanged(TimeSources timeSourceId, DateTime wasTimestamp, DateTime isTimestamp, Range<DateTime> wasTimeRange, Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            if (TimeOrModeChangedEvent != null)
            {
                schedulerService.Add(Guid.Empty, () =>
                {
                    if (TimeOrModeChangedEvent != null)
                    {
                        TimeOrModeChangedEvent(timeSourceId, wasTimestamp, isTimestamp, wasTimeRange, isTimeRange, wasMode, isMode);
                    }
                });

            }
        }
        #endregion

        #region Event methods

        /// <summary>
        /// Wires up the edit store, poller and database events first, then loads the persisted
        /// setting. Loading goes through SetTimeAndMode, so subscribers added before Start see that
        /// change.
        /// </summary>
        public void Start()
        {
            if (editStore.IsNotNull())
            {
                // Each change to a trace's IsLocked property recomputes the overrides for that one
                // trace.
                editStore.RegisterPropertyChangedNotification("IsLocked", (rec, propValue, propName, oldPropValue) => 
                {
                     var trace = rec as Trace;
                     if (trace.IsNotNull())
                     {
                        UpdateTraceTime(trace);
                     }
                }, false);
            }

            if(updatePoller.IsNotNull())
            {
                // The poller repeatedly runs MakeCallback, which produces the Running-mode
                // updates.
                updatePoller.Loop(MakeCallback);
            }

            if (providerEvents.IsNotNull())
            {
                providerEvents.DatabaseInitializedEvent += providerEvents_DatabaseInitializedEvent;
            }

            SetInitialTime();
        }

        /// <summary>
        /// Forces Historical mode with unchanged times and notifies. This runs without the lock and
        /// is not written to the edit store.
        /// </summary>
        void providerEvents_DatabaseInitializedEvent()
        {
            TimeSeriesMode lastMode = timeMode;
            timeMode = TimeSeriesMode.Historical;
            InvokeTimeOrModeChanged(queryTimestamp, queryTimestamp, queryTimeRange, queryTimeRange, lastMode, timeMode);
        }

        /// <summary>
        /// Keeps a failure on one trace from escaping the property-changed callback.
        /// </summary>
        private void UpdateTraceTime(Trace trace)
        {
            try
            {
                 ProcessCustomTimes(new List<Trace> { trace });
            }
            catch (Exception e)
            {
                e.Log("TimeAndModeService::Failed to handle update trace time");
            }
        }

        /// <summary>
        /// For each primary trace, collects the measurement elements under its parent plus its
        /// speed reference, if any. A locked trace copies each item's current delegated time into a
        /// fixed override. An unlocked trace makes each item follow fallbackTimeService again. A
        /// failing trace is logged and the rest continue, and at most one notification follows.
        /// </summary>
        private void ProcessCustomTimes(IList<Trace> traces)
        {
            bool didChange = false;

            lock (_lock)
            {
                foreach (Trace trace in traces)
                {
                    try
                    {

                        bool isPrimary = false;
                        // A missing "Is Primary" value counts as false, so that trace is skipped.
                        object isPrimaryObj = provider.GetAttributeValue(trace.ChildId, "Is Primary", provider.GetServerTime(), null, false);

                        if (isPrimaryObj.IsNotNull())
                        {
                            isPrimary = (bool)isPrimaryObj;
                        }

                        if (!isPrimary)
                            continue;

                        Guid<IAsset> parentAsset = provider.GetParent(trace.ChildId);
                        List<CacheId> measurementCacheIds = new List<Location>(provider.GetElements(parentAsset, NormevexAFElementType.Measurement))
                        .ConvertAll<CacheId>(delegate(Location obj) { return GetCacheIdToUse(obj.AssetId); });


                        object speedRefId = provider.GetAttributeValue(trace.ChildId, "Speed Reference ID", provider.GetServerTime(), null, false);

                        // The boxed value is compared with Guid.Empty, so an empty reference id
                        // adds no item.
                        if (speedRefId.IsNotNull() && !speedRefId.Equals(Guid.Empty))
                        {
                            measurementCacheIds.Add(GetCacheIdToUse(new CacheId(((Guid)speedRefId), DataReference.HasSampleSpeed)
                            { ActiveAssociatedId = trace.ChildId }));
                        }

                        foreach (CacheId childId in measurementCacheIds)
                        {
                            if (trace.IsLocked)
                            {

                                ITimeService currentTime = null;
                                // Locking acts only on items that already have a delegated entry,
                                // so an item never unlocked before gets no fixed override.
                                if (customFallbackTimeMap.TryGetValue(childId, out currentTime) && currentTime.IsNotNull())
                                {
                                    // Takes a snapshot of the delegate's current result, which
                                    // freezes the item at that time while the fallback keeps
                                    // moving.
                                    customTimeMap[childId] = currentTime.GetTime(childId); // Trust this to move the time locked to the other
                                    didChange = true;
                                    customFallbackTimeMap.Remove(childId);
                                }
                            }
                            else
                            {
                                // Counts as a change when the item was not already delegated or
                                // when it had a fixed override. An item already delegated with no
                                // override changes nothing.
                                didChange = didChange || !customFallbackTimeMap.ContainsKey(childId) || customTimeMap.ContainsKey(childId);
                                // If fallbackTimeService is null, GetTime skips this entry and the
                                // item uses the shared state.
                                customFallbackTimeMap[childId] = fallbackTimeService;

                                Tuple<DateTime, Range<DateTime>, TimeSeriesMode> customTimeObj;
                                if (customTimeMap.TryGetValue(childId, out customTimeObj))
                                {
                                    customTimeMap.Remove(childId);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.Log("TimeAndModeService::Failed to ProcessCustomTimes for trace: " + trace.Id);
                    }
                }

                if (didChange)
                {
                    // Old and new values are identical. The notification only tells subscribers to
                    // re-query per-item times.
                    InvokeTimeOrModeChanged(queryTimestamp, queryTimestamp, queryTimeRange, queryTimeRange, timeMode, timeMode);
                }
            }
        }


        /// <summary>
        /// Finds the record by time source and a case-insensitive name match. SetTimeAndMode then
        /// applies it, notifies and writes the record back. Without a record, the state from the
        /// constructor stays.
        /// </summary>
        private void SetInitialTime()
        {
            try
            {
                if (editStore.IsNotNull())
                {
                    TimeAndModeSetting tam = editStore.All(new TimeAndModeSetting()).FirstOrDefault(r => r.TimeSource == timeSourceId && 0 == string.Compare(r.TimeSourceName, name, true));

                    if (tam.IsNotNull())
                    {
                        Range<DateTime> range = Range<DateTime>.Create(tam.StartRange, tam.EndRange);
                        SetTimeAndMode(tam.CurrentTimestamp, range, tam.Mode);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to set initial time for: " + timeSourceId);
            }
        }
        #endregion

        #region ITimeServices Implementation
        /// <summary>
        /// Provider server time, normalized to UTC and then to local. MinValue is returned if that
        /// throws.
        /// </summary>
        public DateTime GetServerTime()
        {
            DateTime systemTime = DateTime.MinValue;

            try
            {
                systemTime = GetProviderSystemTime().ToLocalTime();
            }
            catch (Exception e)
            {
                e.Log("TimeAndModeService::Failed to GetServerTime");
            }

            return systemTime;
        }

        public IProvider GetProvider()
        {
            return provider;
        }

        /// <summary>
        /// Without a provider this logs a warning and uses the local machine's UTC clock.
        /// </summary>
        private DateTime GetProviderSystemTime()
        {
            if (provider.IsNotNull())
            {
                return provider.GetServerTime().ToUniversalTime();
            }
            else
            {
                Log.AtWarning("No provider found while getting server time");
                return DateTime.UtcNow;
            }
        }
        #endregion

        #region ITimeService Properties
        public TimeSources TimeSourceId
        {
            get
            {
                return timeSourceId;
            }
        }

        public string TimeSourceName
        {
            get
            {
                return name;
            }
        }
        #endregion

        #region IDisposable Implmentation
        /// <summary>
        /// Ends the poll loop. Clearing the field makes a second Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            if (updatePoller.IsNotNull())
            {
                updatePoller.EndLoop(MakeCallback);
                updatePoller = null;
            }
        }
        #endregion

        #region SET TIME Record Implementation
        /// <summary>
        /// Writes the current UTC state into the record found the same way as in SetInitialTime, or
        /// adds a new record with a fresh Id. Updating also rewrites the stored name to this
        /// instance's casing. It is called only from SetTimeAndMode, while _lock is held.
        /// </summary>
        private void SetTimeRecord()
        {
            try
            {
                if (editStore.IsNull())
                {
                    return;
                }

                TimeAndModeSetting tam = editStore.All(new TimeAndModeSetting()).FirstOrDefault(r => r.TimeSource == timeSourceId && 0 == string.Compare(r.TimeSourceName, name, true));

                if (tam.IsNotNull())
                {
                    tam.CurrentTimestamp = queryTimestamp;
                    tam.StartRange = queryTimeRange.Start;
                    tam.EndRange = queryTimeRange.End;
                    tam.Mode = timeMode;
                    tam.TimeSourceName = name;
                    editStore.Update(tam);
                }
                else
                {
                    tam = new TimeAndModeSetting
                    {
                        Id = Guid.NewGuid(),
                        CurrentTimestamp = queryTimestamp,
                        StartRange = queryTimeRange.Start,
                        EndRange = queryTimeRange.End,
                        Mode = timeMode,
                        TimeSource = timeSourceId,
                        TimeSourceName = name
                    };

                    editStore.Add(tam);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to set time record");
            }
        }
        #endregion

        /// <summary>
        /// Keeps the part of the base string after its last dot and appends the source id, for
        /// example "TimeAndModeService (User) ".
        /// </summary>
        public override string ToString()
        {
            return base.ToString().Split('.').Last() + " (" + timeSourceId + ") ";
        }

        #region IClientEvents Implementation

        /// <summary>
        /// Both IClientEvents members are empty, so registration and heartbeats have no effect
        /// here.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        #endregion
    }
}
