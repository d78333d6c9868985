/*
 * Keeps one time source's current timestamp, query range and time-series mode, stored in UTC under
 * a lock, and tells subscribers on a background scheduler when any of them changes, after
 * converting the values to local time. SetTimeAndMode applies a new state, saves it to the edit
 * store and raises the change. Start wires up the poller, the database-initialised event and trace
 * lock notifications, then restores the last saved state. In Update mode each poll moves the range
 * end up to the latest data or server time. Per-CacheId overrides live in two maps, a fixed time
 * snapshot or a fallback time service, and GetTime checks both before the service's own state.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Setpoint.Core.Extensions;

#endregion

namespace Normevex.CoreDisplay.Services
{
    public sealed class TimeAndModeService : IDisposable, ITimeService, IClientService, ITimeServiceEvents, IClientEvents
    {
        #region IClientService

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        #endregion

        #region IClientEvents

        /// <summary>
        ///     This is the only time we invoke an event in a background thread. This was specifically done due to
        ///     workspaces that did work within a spin-lock. Since events are invoked when timestamps change, certain parts would
        ///     block the main thread with locks while they waited for time changes. We solved it buy invoking these asynchronously
        ///     so as to not block the UI for normal operations.
        /// </summary>
        public event Action<TimeSources, DateTime, DateTime, Range<DateTime>, Range<DateTime>, TimeSeriesMode, TimeSeriesMode
        > TimeOrModeChangedEvent;

        /// <summary>
        /// Only schedules work when at least one handler is attached. The scheduled action re-reads
        /// the event with a null check, because handlers may unsubscribe before the background task
        /// runs.
        /// </summary>
        public void TimeOrModeChanged(TimeSources timeSourceId, DateTime wasTimestamp, DateTime isTimestamp,
            Range<DateTime> wasTimeRange,
            Range<DateTime> isTimeRange,
            TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            // Invoke the events if it was a time change or mode change
            if (TimeOrModeChangedEvent != null)
            {
                // Guid.Empty is passed as the scheduling key for every change notification, so all
                // of them share one key.
                schedulerService.Add(Guid.Empty, () =>
                {
                    TimeOrModeChangedEvent?.Invoke(timeSourceId, wasTimestamp, isTimestamp, wasTimeRange, isTimeRange,
                        wasMode,
                        isMode);
                });
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Optional; when null, both loading the saved state in SetInitialTime and saving it in
        /// SetTimeRecord return without doing anything.
        /// </summary>
        private readonly IStore editStore;
        private readonly IProvider provider;
        private readonly IProviderEvents providerEvents;
        private readonly SchedulerService schedulerService = new SchedulerService {ScheduleType = ScheduleType.Background};
        /// <summary>
        /// Stored per CacheId by ProcessCustomTimes for primary traces that become unlocked, so
        /// their reads follow this service instead of a frozen snapshot.
        /// </summary>
        private readonly ITimeService fallbackTimeService;
        /// <summary>
        /// When set and HasTime() is true, GetTimes takes the live end time from here instead of
        /// the provider's server clock.
        /// </summary>
        private readonly IDataTime dataTimeService;

        /// <summary>
        /// These three fields are written only under _lock in SetTimeAndMode and hold UTC values,
        /// since that method converts its inputs before storing them.
        /// </summary>
        private Range<DateTime> queryTimeRange;
        private DateTime queryTimestamp;
        private TimeSeriesMode timeMode;
        private IPoller updatePoller;
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are normalised by GetCacheIdToUse, so ids that differ only in relationship type or
        /// association share one entry. Holds fixed snapshots for locked traces and values written
        /// by SetTime.
        /// </summary>
        private readonly IDictionary<CacheId, Tuple<DateTime, Range<DateTime>, TimeSeriesMode>> customTimeMap = new Dictionary<CacheId, Tuple<DateTime, Range<DateTime>, TimeSeriesMode>>();
        /// <summary>
        /// A key is in this map or in customTimeMap, not both, after ProcessCustomTimes runs for a
        /// trace. A null value is treated by GetTime as if the entry were missing.
        /// </summary>
        private readonly IDictionary<CacheId, ITimeService> customFallbackTimeMap = new Dictionary<CacheId, ITimeService>();

        #endregion

        #region Constructors

        public TimeAndModeService(TimeSources id, IProvider assetProvider, IProviderEvents assetProviderEvents,
            IPoller poller, IStore editStore, ITimeService fallbackTimeService, string name, IDataTime dataTimeService = null)
        {
            // Range and timestamp start at the construction instant, so the first SetTimeAndMode
            // call with a different time counts as a change.
            var utcNow = DateTime.UtcNow;
            queryTimeRange = Range<DateTime>.Create(utcNow, utcNow);
            queryTimestamp = utcNow;

            TimeSourceId = id;
            updatePoller = poller;
            provider = assetProvider;
            providerEvents = assetProviderEvents;
            TimeSourceName = name;
            this.editStore = editStore;
            this.fallbackTimeService = fallbackTimeService;
            this.dataTimeService = dataTimeService;
        }

        /// <summary>
        /// Builds a service with no events, poller, edit store or fallback. Nothing is persisted,
        /// Start has nothing to subscribe to and Dispose does nothing. The state is fixed to the
        /// given range in Static mode, with DateTime.MinValue as the timestamp.
        /// </summary>
        public static ITimeService CreateTemporary(IProvider provider, DateTime start, DateTime end)
        {
            // The checks reject inputs whose Kind is not Local, so the UTC conversion in
            // SetTimeAndMode starts from a known zone.
            PreconditionExtensions.Throws<InvalidOperationException>(start.Kind != DateTimeKind.Local,
                "Time must be local");
            PreconditionExtensions.Throws<InvalidOperationException>(end.Kind != DateTimeKind.Local,
                "Time must be local");

            var tempTimeService = new TimeAndModeService(TimeSources.Global, provider, null, null, null, null,
                "temporary");
            tempTimeService.SetTimeAndMode(DateTime.MinValue, new Range<DateTime>(start, end),
                TimeSeriesMode.Static);
            return tempTimeService;
        }

        /// <summary>
        /// Used both as the poller's loop delegate and right after a state change. EndLoop in
        /// Dispose needs this same method to stop the loop.
        /// </summary>
        private void MakeCallback()
        {
            UpdateNow();
        }

        private static bool IsUpdateMode(TimeSeriesMode mode)
        {
            return mode == TimeSeriesMode.Update;
        }

        /// <summary>
        /// Does not store what it computes. Each poll reports the stored state as the "was" values
        /// and the extended range as the "is" values. Example: stored range 10:00–10:05 in Update
        /// mode, server time 10:07. The event carries was 10:00–10:05 and is 10:00–10:07, with both
        /// timestamps 10:05 and 10:07.
        /// </summary>
        private void UpdateNow()
        {
            try
            {
                var lastTime = queryTimestamp;
                Range<DateTime> lastTimeRange = new Range<DateTime>(queryTimeRange.Start, queryTimeRange.End);
                var lastMode = timeMode;

                Range<DateTime> currentTimeRange = GetTimes(out var currentTime, out var currentMode);
                // In Static mode a poll changes nothing, so no event is raised.
                if (IsUpdateMode(currentMode))
                {
                    InvokeTimeOrModeChanged(lastTime, currentTime, lastTimeRange, currentTimeRange, lastMode, currentMode);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so one failed poll does not stop the poller
                // from calling again.
                ex.Log(string.Format("TimeAndModeService({0})::Failed to update time subscribers", TimeSourceName));
            }
        }

        private void InvokeTimeOrModeChanged(
            DateTime lastTime, DateTime currentTime,
            Range<DateTime> lastTimeRange, Range<DateTime> currentTimeRange,
            TimeSeriesMode lastMode, TimeSeriesMode currentMode)
        {
            if (lastMode != currentMode)
            {
                Log.AtDebug(
                    "Changing " + TimeSourceName + " mode from " + lastMode.ToString() + " to " +
                    currentMode.ToString());
            }

            // Subscribers always receive local times, although the service stores UTC.
            TimeOrModeChanged(
                TimeSourceId,
                lastTime.ToLocalTime(), currentTime.ToLocalTime(),
                Range<DateTime>.Create(lastTimeRange.Start.ToLocalTime(), lastTimeRange.End.ToLocalTime()),
                Range<DateTime>.Create(currentTimeRange.Start.ToLocalTime(), currentTimeRange.End.ToLocalTime()),
                lastMode, currentMode);
        }

        /// <summary>
        /// Inputs are converted to UTC before they are compared or stored. If nothing differs
        /// beyond the tolerances below, the call does nothing: no save, no event and no poll-style
        /// refresh.
        /// </summary>
        public void SetTimeAndMode(DateTime dynamicTime, Range<DateTime> timeRange, TimeSeriesMode mode)
        {
            try
            {
                var start = timeRange.Start.ToUniversalTime();
                var end = timeRange.End.ToUniversalTime();
                var time = dynamicTime.ToUniversalTime();
                var newMode = mode;
                lock (_lock)
                {
                    var lastMode = timeMode;
                    var lastTimeRange = queryTimeRange;
                    var lastTime = queryTimestamp;
                    // Range ends may drift up to 15 ms without counting as a change, while the
                    // timestamp and the mode must match exactly. Example: only the start moves by
                    // 10 ms, so the state is unchanged. A 20 ms move, or a switch from Static to
                    // Update, applies the new state.
                    if (Math.Abs((lastTimeRange.Start - start).TotalMilliseconds) > 15 ||
                        Math.Abs((lastTimeRange.End - end).TotalMilliseconds) > 15 ||
                        lastTime != time ||
                        lastMode != newMode)
                    {
                        queryTimeRange = Range<DateTime>.Create(start, end);
                        queryTimestamp = time;
                        timeMode = newMode;

                        // Runs after the fields are assigned, because the saved record is read
                        // from them.
                        SetTimeRecord();

                        // Reports the exact change first. In Update mode, the MakeCallback call
                        // below then raises a second event with the end pushed to the current data
                        // or server time. GetTimes locks _lock again, which works because Monitor
                        // locks can be re-entered by the same thread.
                        InvokeTimeOrModeChanged(lastTime, queryTimestamp, lastTimeRange, queryTimeRange, lastMode, timeMode);

                        Log.AtDebug(string.Format("TimeAndModeService({0})::TIME:: R: ({1} [{3}], {2} [{4}])",
                                                     TimeSourceName, lastTimeRange.Start, lastTimeRange.End, start, end) +
                                                 string.Format(" C: {0} [{1}]", lastTime, time) +
                                                 string.Format("M: {0} [{1}]", lastMode, newMode));

                        MakeCallback();
                    }
                }
            }
            catch (Exception ex)
            {
                var errMessage = string.Format("TimeAndModeService({0})::Failed to set time and mode.",
                    TimeSourceName);
                ex.Log(errMessage);
                // Besides logging, the failure message is shown to the user through the UI
                // notifier.
                UI.Update(
                    () => { UI.Notifier.Notify = errMessage; });
            }
        }

        /// <summary>
        /// Lookup order is the custom snapshot, then a stored fallback service, then this service's
        /// own state (extended to now in Update mode). Time values encoded in the id's attributes
        /// then override the result. If an exception occurs, whatever had been assigned by then is
        /// returned, starting from MinValue, an unbounded range and Static mode.
        /// </summary>
        public Tuple<DateTime, Range<DateTime>, TimeSeriesMode> GetTime(CacheId id)
        {
            var dynamicTimestamp = DateTime.MinValue;
            var mode = TimeSeriesMode.Static;
            var timeRange = Range<DateTime>.Create(DateTime.MinValue, DateTime.MaxValue);

            try
            {
                var idToUse = GetCacheIdToUse(id);
                lock (_lock)
                {
                    if (customTimeMap.TryGetValue(idToUse, out Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time))
                    {
                        dynamicTimestamp = time.Item1;
                        timeRange = time.Item2;
                        mode = time.Item3;
                    }
                    else if (customFallbackTimeMap.TryGetValue(idToUse, out ITimeService fallbackService) &&
                             fallbackService != null)
                    {
                        var time2 = fallbackService.GetTime(idToUse);
                        dynamicTimestamp = time2.Item1;
                        timeRange = time2.Item2;
                        mode = time2.Item3;
                    }
                    else
                    {
                        timeRange = GetTimes(out dynamicTimestamp, out mode);
                    }
                }

                // The attribute string is split on the first character of the delimiter constant.
                // Each key is looked up without its first character.
                var attributes = id.AttributeWithEncoding.Split(CacheId.ConfigurationParameter_Delimiter[0]);
                var dynamicTime =
                    ViewModelConfigurator.GetTimeValue(attributes, CacheId.ConfigurationParameter_DynamicTime.Substring(1));
                var end =
                    ViewModelConfigurator.GetTimeValue(attributes, CacheId.ConfigurationParameter_EndTime.Substring(1));
                var start =
                    ViewModelConfigurator.GetTimeValue(attributes, CacheId.ConfigurationParameter_StartTime.Substring(1));

                // A missing value comes back as DateTime.MinValue. Example: only an end time is
                // encoded, so the range becomes MinValue to that end and the looked-up start is
                // dropped.
                dynamicTimestamp = dynamicTime != DateTime.MinValue ? dynamicTime : dynamicTimestamp;
                timeRange = start != DateTime.MinValue || end != DateTime.MinValue
                    ? new Range<DateTime>(start, end)
                    : timeRange;
            }
            catch (Exception ex)
            {
                ex.Log("TimeAndModeService::Failed to GetTime: " + id.PrettyPrint());
            }

            return Tuple.Create(dynamicTimestamp.ToLocalTime(),
                Range<DateTime>.Create(timeRange.Start.ToLocalTime(), timeRange.End.ToLocalTime()),
                mode);
        }

        /// <summary>
        /// Stores the values as given, without the UTC conversion that SetTimeAndMode applies.
        /// GetTime still converts them with ToLocalTime on the way out.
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
            catch (Exception ex)
            {
                ex.Log("TimeAndModeService::Failed to SetTime: " + id.PrettyPrint());
            }
        }

        private CacheId GetCacheIdToUse(Guid id)
        {
            return new CacheId(id, Guid.Empty);
        }

        /// <summary>
        /// Keys on Id with an empty second Guid. Speed references also keep the active associated
        /// id, or the associated id when no active one is set, so each trace's speed reference gets
        /// its own entry.
        /// </summary>
        private CacheId GetCacheIdToUse(CacheId id)
        {
            var idCopy = new CacheId(id.Id, Guid.Empty);
            if (DataReference.IsSpeedReference(id.RelationshipTypeId))
            {
                idCopy.AssociatedId = id.ActiveAssociatedId == Guid.Empty ? id.AssociatedId : id.ActiveAssociatedId;
            }

            return idCopy;
        }

        public void ClearCustomTimes()
        {
            try
            {
                customTimeMap.Clear();
                customFallbackTimeMap.Clear();
            }
            catch (Exception ex)
            {
                ex.Log("TimeAndModeService::Failed to ClearCustomTimes");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Takes a copy of the state under the lock. In Update mode the end is the later of the
        /// live time and the stored end, so the range never shrinks. Example: stored end 10:05 with
        /// server time 10:03 keeps 10:05, and the returned timestamp becomes that end as well.
        /// </summary>
        private Range<DateTime> GetTimes(out DateTime currentTimestamp, out TimeSeriesMode currentMode)
        {
            Range<DateTime> range;
            lock (_lock)
            {
                currentMode = timeMode;
                currentTimestamp = queryTimestamp;
                range = Range<DateTime>.Create(queryTimeRange.Start, queryTimeRange.End);
            }

            if (IsUpdateMode(currentMode))
            {
                var end = (dataTimeService != null && dataTimeService.HasTime()
                    ? dataTimeService.GetTime()
                    : provider.GetServerTimeUniversal()).Max(queryTimeRange.End);
                currentTimestamp = end;
                range = Range<DateTime>.Create(range.Start, end);
            }

            return range;
        }

        public void Start()
        {
            // Only Trace records are handled. A lock change switches that trace's related ids
            // between a frozen snapshot and the fallback service.
            if (editStore != null) editStore.RegisterPropertyChangedNotification("IsLocked", (rec, propValue, propName, oldPropValue) =>
            {
                var trace = rec as Trace;
                if (trace != null)
                {
                    UpdateTraceTime(trace);
                }
            });

            updatePoller?.Loop(MakeCallback);
            if (providerEvents != null)
            {
                providerEvents.DatabaseInitializedEvent += providerEvents_DatabaseInitializedEvent;
            }

            // Runs last, so restoring the saved state raises events through the notifications
            // already set up and writes the record back.
            SetInitialTime();
        }

        /// <summary>
        /// Forces Static mode and reports it with unchanged times, so subscribers stop expecting
        /// live updates.
        /// </summary>
        private void providerEvents_DatabaseInitializedEvent()
        {
            var wasTimeMode = timeMode;
            timeMode = TimeSeriesMode.Static;

            InvokeTimeOrModeChanged(queryTimestamp, queryTimestamp, queryTimeRange, queryTimeRange, wasTimeMode, timeMode);
        }

        private void UpdateTraceTime(Trace trace)
        {
            try
            {
                ProcessCustomTimes(new List<Trace> {trace});
            }
            catch (Exception ex)
            {
                ex.Log("TimeAndModeService::Failed to handle update trace time");
            }
        }

        /// <summary>
        /// Only traces whose "Is Primary" attribute is true are handled. The affected ids are the
        /// element-template elements under the trace's parent plus its speed reference, if one
        /// exists. One trace's exception is logged and the loop moves on to the next trace.
        /// </summary>
        private void ProcessCustomTimes(IList<Trace> traces)
        {
            bool withUpdate = false;
            lock (_lock)
            {
                foreach (var trace in traces)
                {
                    try
                    {
                        var isPrimary = false;
                        var childId = trace.ChildId;
                        var primary = provider.GetAttributeValue(ref childId, "Is Primary", provider.GetServerTime());
                        if (primary != null)
                        {
                            isPrimary = (bool) primary;
                        }

                        if (!isPrimary)
                        {
                            continue;
                        }

                        // childId is reset before each provider call because it is passed by ref
                        // and could have been changed by the previous call.
                        childId = trace.ChildId;
                        var parent = provider.GetParent(ref childId);
                        var cacheIdsForTimeAndModeService = provider.GetElements(ref parent, NormevexAFElementType.ElementTemplate)
                            .Select(obj => GetCacheIdToUse(obj.AssetId)).ToList();
                        childId = trace.ChildId;
                        var speedRef =
                            provider.GetAttributeValue(ref childId, "Speed Reference ID", provider.GetServerTime());
                        if (speedRef != null && !speedRef.Equals(Guid.Empty))
                        {
                            // ActiveAssociatedId is set to the trace's child id, so the normalised
                            // key identifies this trace's speed reference.
                            cacheIdsForTimeAndModeService.Add(GetCacheIdToUse(new CacheId((Guid) speedRef,
                                DataReference.HasSampleSpeed) {ActiveAssociatedId = trace.ChildId})); // Want to get settings for the trace
                        }

                        foreach (var id in cacheIdsForTimeAndModeService)
                        {
                            // Locking freezes the id at the fallback's current time, but only if a
                            // fallback was stored for it. With no stored fallback, nothing
                            // changes.
                            if (trace.IsLocked)
                            {
                                // Restore old time service factory/state
                                if (customFallbackTimeMap.TryGetValue(id,
                                    out ITimeService fallbackTimeService) && fallbackTimeService != null)
                                {
                                    var time = fallbackTimeService.GetTime(id);
                                    customTimeMap[id] = time;
                                    withUpdate = true;
                                    customFallbackTimeMap.Remove(id);
                                }
                            }
                            else
                            {
                                // Save to fallback/clear out custom map
                                withUpdate = withUpdate || !customFallbackTimeMap.ContainsKey(id) || customTimeMap.ContainsKey(id);
                                customFallbackTimeMap[id] = fallbackTimeService;
                                customTimeMap.Remove(id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("TimeAndModeService::Failed to ProcessCustomTimes for trace: " + trace.Id);
                    }
                }

                if (withUpdate)
                {
                    // Raises a change with identical was and is values, so subscribers re-read
                    // their times through GetTime.
                    InvokeTimeOrModeChanged(queryTimestamp, queryTimestamp, queryTimeRange, queryTimeRange, timeMode, timeMode);
                }
            }
        }

        private void SetInitialTime()
        {
            try
            {
                if (editStore == null)
                {
                    return;
                }

                // The first record matching the source id and the name, compared without regard to
                // case, is used. SetTimeRecord uses the same match, so restoring and saving refer
                // to the same record.
                var timeModeSetting = editStore.All<TimeAndModeSetting>(new TimeAndModeSetting())
                    .FirstOrDefault(
                        r => r.TimeSource == TimeSourceId &&
                             string.Compare(r.TimeSourceName, TimeSourceName, true) == 0
                    );

                if (timeModeSetting != null)
                {
                    SetTimeAndMode(timeModeSetting.CurrentTimestamp,
                        Range<DateTime>.Create(timeModeSetting.StartRange, timeModeSetting.EndRange),
                        timeModeSetting.Mode);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to set initial time for: " + TimeSourceId);
            }
        }

        /// <summary>
        /// Returns local time. If the provider call fails, it returns DateTime.MinValue instead of
        /// throwing.
        /// </summary>
        public DateTime GetServerTime()
        {
            var systemTime = DateTime.MinValue;

            try
            {
                systemTime = GetProviderSystemTime().ToLocalTime();
            }
            catch (Exception ex)
            {
                ex.Log("TimeAndModeService::Failed to GetServerTime");
            }

            return systemTime;
        }

        public IProvider GetProvider()
        {
            return provider;
        }

        private DateTime GetProviderSystemTime()
        {
            if (provider != null)
            {
                return provider.GetServerTime().ToUniversalTime();
            }

            Log.AtWarning("No provider found while getting server time");

            // Without a provider, the local machine's UTC clock is used after logging a warning.
            return DateTime.UtcNow;
        }

        #endregion

        #region Properties

        public TimeSources TimeSourceId { get; }

        public string TimeSourceName { get; }

        #endregion

        #region IDisposable

        /// <summary>
        /// Nulls the poller so a second Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (updatePoller != null)
            {
                updatePoller.EndLoop(MakeCallback);
                updatePoller = null;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Upserts the persisted state for this source id and name: it updates the matching record,
        /// or adds a new one with a fresh Id.
        /// </summary>
        private void SetTimeRecord()
        {
            try
            {
                if (editStore == null)
                {
                    return;
                }

                var timeModeSetting = editStore.All<TimeAndModeSetting>(new TimeAndModeSetting())
                    .FirstOrDefault(r =>
                        r.TimeSource == TimeSourceId && string.Compare(r.TimeSourceName, TimeSourceName, true) == 0);

                if (timeModeSetting != null)
                {
                    timeModeSetting.CurrentTimestamp = queryTimestamp;
                    timeModeSetting.StartRange = queryTimeRange.Start;
                    timeModeSetting.EndRange = queryTimeRange.End;
                    timeModeSetting.Mode = timeMode;
                    timeModeSetting.TimeSourceName = TimeSourceName;
                    editStore.Update(timeModeSetting);
                }
                else
                {
                    timeModeSetting = new TimeAndModeSetting
                    {
                        Id = Guid.NewGuid(),
                        CurrentTimestamp = queryTimestamp,
                        StartRange = queryTimeRange.Start,
                        EndRange = queryTimeRange.End,
                        Mode = timeMode,
                        TimeSource = TimeSourceId,
                        TimeSourceName = TimeSourceName
                    };
                    editStore.Add(timeModeSetting);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to set time record");
            }
        }

        #endregion

        public override string ToString()
        {
            // Keeps only the short type name after the last dot, giving for example
            // "TimeAndModeService (Global) ".
            return base.ToString().Split('.').Last() + " (" + TimeSourceId + ") ";
        }
    }
}
