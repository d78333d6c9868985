/*
 * Holds the shared time window for the CMS client: a visible range (startRange/endRange), a cursor
 * time (dynamicTime), a wider viewport (startMax/endMax and their internal copies) and a mode of
 * Historical, Running or HistoricalPlayback. Commands, bound properties and UI command bindings
 * change the backing fields, then call either UpdateStore, which hands UpdateStoreWork to a
 * ResetTask, or UpdateRangeNow, which runs UpdateStoreWork at once. UpdateStoreWork folds zoom
 * changes into the range, recomputes the viewport and pushes range, cursor and mode to the plot
 * time service when they differ from the last values sent. The viewport goes to the overall time
 * service, always in Historical mode, and TimeOrModeHasChanged copies incoming time service events
 * back into the fields before refreshing bound UI through UpdateTimeClients.
 */
using Arction.WPF.LightningChartUltimate;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;
using Setpoint.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.CoreDisplay.ViewModels;
using UiClient = Normevex.Core.Client.UI;

namespace Normevex.Client.CMS.ViewModels {
    public class TimeViewModel : PageViewModel {

        #region Main Commands

        public ICommand ZoomOut { get; set; }       // decrease the zooming
        public ICommand ZoomIn { get; set; }        // increase the zooming
        public ICommand Period { get; set; }        // allow user to set a time period for the window
        public ICommand Now { get; set; }           // set the window and time to now
        public ICommand HideCursors { get; set; }   // hide cursors on all plots
        public ICommand ScrollBack { get; set; }    // scroll back
        public ICommand ScrollForward { get; set; } // scroll forward
        public ICommand ShowCursorTimeWindow { get; set; } // Show set cursor time dialog
        public ICommand SetCursorTime { get; set; } // Set the cursor to the time of the dialog
        public ICommand CloseCursorTimeWindow { get; set; } // Close set cursor time dialog
        public ICommand TogglePlayback { get; set; }// allow user to play back tendency with current time range interval
        #endregion

        #region Properties

        /// <summary>
        /// Delay passed to updateStoreResetTask alongside UpdateStoreWork, so UpdateStore calls go
        /// through the reset task instead of running the work inline.
        /// </summary>
        const int IdleStoreWorkDelay = 50;
        private readonly ResetTask updateStoreResetTask;

        /// <summary>
        /// Two time services are kept apart: plotTimeService receives the visible range, cursor and
        /// mode, while overallTimeService only receives the viewport range, always as Historical.
        /// </summary>
        private readonly IPlaybackService playbackService;
        private readonly ITimeService overallTimeService;
        private readonly ITimeService plotTimeService;
        private readonly ITimeServiceEvents plotTimeServiceEvents;

        /// <summary>
        /// Backing fields are often written directly by the range methods below, which skips the
        /// local-time conversion and change notifications of the public setters; UpdateTimeClients
        /// raises those notifications afterwards.
        /// </summary>
        private DateTime dynamicTime;
        private DateTime endRange;
        private DateTime startZoom;
        private DateTime endZoom;
        /// <summary>
        /// The internal viewport bounds are the ones handed to the overall time service and the
        /// trend trace; they can drift one tick ahead of startMax/endMax when
        /// SafelyUpdateServiceAndUIWithViewPort nudges them.
        /// </summary>
        private DateTime internalStartMax;
        private DateTime startMax;
        private DateTime internalEndMax;
        private DateTime endMax;
        private TimeSpan rangePeriod;
        private TimeSeriesMode mode;
        /// <summary>
        /// Mode last pushed to plotTimeService; UpdateStoreWork compares it with mode to decide
        /// whether a push is needed.
        /// </summary>
        private TimeSeriesMode lastMode;
        private Container trend;

        public DateTime DynamicTime {
            get { return dynamicTime; }
            set {
                // Every incoming value is normalised to local time first, so the equality check
                // below compares like with like; MinValue is treated as "no value" and ignored.
                value = GetLocalTime(value);
                if (DateTime.MinValue != value && dynamicTime != value) {
                    if (Set(ref dynamicTime, value, nameof(DynamicTime))) {
                        Log.AtDebug("Dynamic time was set to " + dynamicTime.ToString());
                    }
                    // UpdateStore is only reached when the value actually changed, so repeated
                    // bindings of the same time do not schedule work.
                    UpdateStore();
                }
            }
        }

        public DateTime StartRange {
            get {
                // Only logs; a non-local range is still returned, which can happen because several
                // methods assign startRange directly without GetLocalTime.
                if (startRange.Kind != DateTimeKind.Local) {
                    Log.AtError("NON LOCAL START RANGE DETECTED FOR APP TIME!");
                }

                return startRange;
            }
            set {
                value = GetLocalTime(value);
                if (DateTime.MinValue != value && startRange != value) {
                    Set(ref startRange, value, nameof(StartRange));
                    UpdateTimeRange();
                }
            }
        }

        public string Duration {
            get {

                // Picks the coarsest unit that fits, for example a 90 minute range is under 24
                // hours and formats as HourDuration with Hours 1 and Minutes 30, while a 10 day
                // range falls into WeekDuration with 10 / 7 ≈ 1.43.
                TimeSpan duration = EndRange - StartRange;

                // Sub-second and sub-minute ranges use TotalSeconds so fractions survive, e.g.
                // 0.25 s or 42.5 s.
                if (duration < TimeSpan.FromSeconds(1))
                    return string.Format(Strings.SubSecondDuration, duration.TotalSeconds);

                if (duration < TimeSpan.FromSeconds(60) )
                   return string.Format(Strings.SecondDuration, duration.TotalSeconds);

                if (duration < TimeSpan.FromHours(1))
                    return string.Format(Strings.SubHourDuration, duration.Minutes, duration.Seconds);

                if (duration < TimeSpan.FromHours(24))
                    return string.Format(Strings.HourDuration, duration.Hours, duration.Minutes);

                if (duration < TimeSpan.FromDays(7))
                    return string.Format(Strings.DayDuration, duration.Days, duration.Hours);

                if(duration< TimeSpan.FromDays(365))
                    return string.Format(Strings.WeekDuration, duration.TotalDays / 7.0);

                return string.Format(Strings.YearDuration, duration.TotalDays / 365.0);
            }       
        }

        /// <summary>
        /// Shared formatter; StartRangeUI and EndRangeUI both refresh it from the current range on
        /// every read so the two strings always come from the same pair.
        /// </summary>
        private readonly FormattedTimeRange formattedRange = new FormattedTimeRange();

        public string StartRangeUI {
            get {
                formattedRange.Update(StartRange, EndRange);
                return formattedRange.Start;
            }
        }

        public string EndRangeUI {
            get {
                formattedRange.Update(StartRange, EndRange);
                return formattedRange.End;
            }
        }

        public DateTime EndRange {
            get {
                if (endRange.Kind != DateTimeKind.Local) {
                    Log.AtError("NON LOCAL END RANGE DETECTED FOR APP TIME!");
                }

                return endRange;
            }
            set {
                value = GetLocalTime(value);
                if (DateTime.MinValue != value && endRange != value) {
                    // A range ending past the viewport maximum is logged but still applied; the
                    // viewport is adjusted later in UpdateTimeRangeAndViewPort.
                    if (value > endMax) {
                        Log.AtDebug("Found end range greater than end max");
                    }

                    Set(ref endRange, value, nameof(EndRange));
                    // The formatter is refreshed here and both UI strings notified because the
                    // start string can depend on the end as well.
                    formattedRange.Update(StartRange, EndRange);
                    Notify(nameof(EndRangeUI));
                    Notify(nameof(StartRangeUI));
                    UpdateTimeRange();
                }
            }
        }

        public DateTime StartZoom {
            get {
                return startZoom;
            }
            set {
                value = GetLocalTime(value);
                if (DateTime.MinValue != value && startZoom != value) {
                    Set(ref startZoom, value, nameof(StartZoom));
                    UpdateTimeRange();
                }
            }
        }

        public DateTime EndZoom {
            get {
                return endZoom;
            }
            set {
                value = GetLocalTime(value);
                if (DateTime.MinValue != value && endZoom != value) {
                    Set(ref endZoom, value, nameof(EndZoom));
                    UpdateTimeRange();
                }
            }
        }

        public DateTime StartMax {
            get {
                return startMax;
            }
            set {
                value = GetLocalTime(value);
                // Rejects anything at or before 1 Jan 1980 local time, so an uninitialised or tiny
                // value cannot widen the viewport start; EndMax has no such lower bound.
                if (value > new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Local)
                    && DateTime.MinValue != value
                    && value != startMax
                ) {
                    Set(ref startMax, value, nameof(StartMax));
                }
            }
        }

        public DateTime EndMax {
            get {
                return endMax;
            }
            set {
                value = GetLocalTime(value);

                if (DateTime.MinValue != value
                    && value != endMax
                ) {
                    Set(ref endMax, value, nameof(EndMax));
                }
            }
        }

        private DateTime GetLocalTime(DateTime value) {
            // After ReconcileDateTime, ToLocalTime leaves a Local-kind value unchanged and shifts
            // a Utc or Unspecified value as if it were UTC.
            value = TimeAndModeSetting.ReconcileDateTime(value);
            return value.ToLocalTime();
        }

        public TimeSpan RangePeriod {
            get {
                return rangePeriod;
            }

            set {
                // Set raises the change notification for RangePeriod; nothing else in this class
                // reads the value.
                Set(ref rangePeriod, value, nameof(RangePeriod));
            }
        }

        public bool IsHistorical {
            get {
                return mode == TimeSeriesMode.Historical;
            }
            set {
                // Setting false is ignored, so the three mode flags act like a radio group where
                // only the selected flag is written; leaving HistoricalPlayback here pauses and
                // stops the playback service before switching.
                if (value && mode != TimeSeriesMode.Historical) {
                    StopPlayback();
                    SetMode(TimeSeriesMode.Historical);
                    UpdateStore();
                }
            }
        }

        /// <summary>
        /// Setting the interval to PausedPlayback also calls playbackService.Skip through the
        /// property setter, before StopPlayback is called.
        /// </summary>
        private void StopPlayback() {
            PlaybackInterval = PlaybackIntervals.PausedPlayback;
            playbackService.StopPlayback();
        }

        public bool IsReporting { get; set; }

        public bool IsPlayback {
            get {
                return mode == TimeSeriesMode.HistoricalPlayback;
            }
            set {
                // Starts the service before changing mode; a false value is ignored, and the
                // playback interval is left as it is.
                if (value) {
                    playbackService.StartPlayback();
                    SetMode(TimeSeriesMode.HistoricalPlayback);
                    UpdateStore();
                }
            }
        }

        public bool IsRunning {
            get {
                return mode == TimeSeriesMode.Running;
            }
            set {
                // Read before SetMode, because after it IsRunning is already true and GoNow would
                // never run.
                var wasRunning = IsRunning;

                if (value) {
                    SetMode(TimeSeriesMode.Running);
                    StopPlayback();
                    if (!wasRunning) {
                        // Jumps the window to the present only on the transition into Running, not
                        // when Running is selected again.
                        GoNow();
                    }

                    UpdateStore();
                }
            }
        }

        /// <summary>
        /// Get the server time
        /// </summary>
        /// <returns></returns>
        private DateTime GetNowTime() {

            return plotTimeService.GetServerTime();
        }

        /// <summary>
        /// Make the current time centered on the screen
        /// </summary>
        private void CenterOnNow() {
            // Caps the visible span at one hour: a one day range becomes the last hour ending now,
            // a 20 minute range stays 20 minutes.
            var d = endRange - startRange;
            d = d > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : d;
            var now = GetNowTime();
            startRange = now.Subtract(d);
            endRange = now;
            dynamicTime = now;
            // The fields are written without UpdateStore; the CenterCursor handler then runs
            // CenterOnTime on the new end, which keeps the end at server time, and callers such as
            // the Now command call UpdateStore afterwards.
            UiClient.RaiseCommandHandlers(CmsCommands.CenterCursor, endRange);
        }

        /// <summary>
        /// Make the current time align to the right hand boundary
        /// </summary>
        private void EndOnNow() {
            // Unlike CenterOnNow, the full current span is kept and the range is pushed
            // immediately via UpdateRangeNow rather than through the reset task.
            var d = endRange - startRange;
            var now = GetNowTime();
            var start = now.Subtract(d);
            dynamicTime = now;
            UpdateRangeNow(start, now);
        }

        private void GoNow() {
            // OSIPI connections put now on the right edge; every other connection type centres on
            // now with the one-hour cap.
            if (Provider.ConnectionType == ConnectionType.OSIPI) {
                EndOnNow();
            } else {
                CenterOnNow();
            }
        }

        public TimeViewModel(
            Plugin plugin,
            IStore store, 
            ITimeService overallTimeService,
            ITimeService timeService, 
            ITimeServiceEvents timeServiceEvents,
            IPlaybackService playbackService,
            IProvider provider,
            IProviderEvents providerEvents,
            TreeHierarchyViewModel breadCrumbs,
            IDataStore dataStore,
            string nameId = null) :base(
                plugin, 
                new List<PlotTypes>() { PlotTypes.TimeInfoText}, //plot requirements
                store, 
                null, 
                provider,
                breadCrumbs,
                dataStore,
                nameId) 
        {
            this.playbackService = playbackService;
            this.overallTimeService = overallTimeService;
            this.plotTimeService = timeService;
            this.plotTimeServiceEvents = timeServiceEvents;

            // Both event sources are optional; without plotTimeServiceEvents, external time
            // changes never reach this view model.
            if (plotTimeServiceEvents != null) {
                plotTimeServiceEvents.TimeOrModeChangedEvent += TimeOrModeHasChanged;
            }

            if (providerEvents != null) {
                providerEvents.DatabaseInitializedEvent += UpdateStore;
            }
            // The first action is a no-op; UpdateStoreWork is the work scheduled by each
            // UpdateStore call.
            updateStoreResetTask = new ResetTask(() => { }, UpdateStoreWork, IdleStoreWorkDelay);

            Width = 100;
            Height = 100;
            SelectAllPoints = true;

            //setup store commands
            ZoomOut = new ParameterlessDelegateCommand(ZoomOutTimeRange);
            ZoomIn = new ParameterlessDelegateCommand(ZoomInTimeRange);

            ShowCursorTimeWindow = new ParameterlessDelegateCommand(ExecuteShowCursorTimeWindow);
            SetCursorTime = new ParameterlessDelegateCommand(ExecuteSetCursorTime);
            CloseCursorTimeWindow = new ParameterlessDelegateCommand(ExecuteCloseCursorTimeWindow);


            // The command parameter is a number of seconds; the end stays put and the start moves
            // back, e.g. 3600 gives the hour ending at EndRange.
            Period = new DelegateCommand<int>(i => UpdateRange(EndRange.Subtract(TimeSpan.FromSeconds(i)), EndRange));

            Now = new ParameterlessDelegateCommand(() => {
                // Already following the present, so nothing needs to move.
                if (IsRunning) {
                    return;
                }
                GoNow();
                UpdateStore();

            });

            ScrollForward = new ParameterlessDelegateCommand(ScrollForwardTimeRange);
            ScrollBack = new ParameterlessDelegateCommand(ScrollBackTimeRange);
            TogglePlayback = new ParameterlessDelegateCommand(ExecuteTogglePlayback);
            #region Init

            DateTime nowTime = GetNowTime();

            // Viewport end starts at server time; startMax stays at its default until the first
            // UpdateTimeRangeAndViewPort sizes the viewport.
            endMax = nowTime;
            internalEndMax = nowTime;
            // Goes through the setter, so when mode is not already Historical this stops playback,
            // raises TimeMode and schedules a store update.
            IsHistorical = true;
            RangePeriod = new TimeSpan(1, 0, 0, 0);
            dynamicTime = nowTime;

            // The visible range defaults to the day ending at the server time, with the cursor on
            // the right edge.
            if (DynamicTime != DateTime.MinValue) {
                startRange = DynamicTime.Subtract(new TimeSpan(1, 0, 0, 0));
            }
            endRange = DynamicTime;
            LoadSubscriptionData = true;

            HideCursors = new DelegateCommand<object>(
                _ => true,
                s => CmsCommands.ClearTrackingElements.Execute(s, UiClient.MainControl)
           );

            #endregion

            #region UI Client Block

            // Command bindings are added only once the main window has loaded; before that, raised
            // CenterCursor or SetCursor commands have no handler here.
            UiClient.MainWindowLoaded += () => {
                UiClient.AddApplicationCommandBinding(CmsCommands.SetCursor, (_, time) => {
                    // A null time is ignored instead of being cast.
                    if (time == null) {
                        return;
                    }
                    // Outside playback the setter normalises to local time and only schedules work
                    // on change; during playback the field is written directly, notified on the UI
                    // thread and a store update is scheduled even for the same time.
                    if(!IsPlayback) {
                        DynamicTime = DateTime.SpecifyKind((DateTime)time, DateTimeKind.Local);
                    } else {
                        dynamicTime = DateTime.SpecifyKind((DateTime)time, DateTimeKind.Local);
                        UiClient.Update(()=> {
                            Notify(nameof(DynamicTime));
                        });
                        UpdateStore();

                    }
                  
                });

                UiClient.AddApplicationCommandBinding(
                    CmsCommands.CenterCursor,
                    (_, timeSource) => {
                        switch (timeSource) {
                            case DateTime time: {
                                    CenterOnTime(time);
                                    break;
                                }
                            case EventView eventView: {
                                    // An end timestamp in the year of DateTime.MaxValue is treated
                                    // as an open event and collapsed to its start, so it is
                                    // centred like a point event.
                                    if (eventView.EndTimeStamp.Year == DateTime.MaxValue.Year) {
                                        eventView.EndTimeStamp = eventView.TimeStamp;
                                    }
                                    if (eventView.TimeStamp != eventView.EndTimeStamp) {
                                        dynamicTime = eventView.TimeStamp;
                                        // Events with a duration get a window padded by 10 seconds
                                        // on each side, with the cursor on the event start.
                                        UpdateRange(eventView.TimeStamp.Subtract(TimeSpan.FromSeconds(10)), eventView.EndTimeStamp.AddSeconds(10));
                                    } else {
                                        CenterOnTime(eventView.TimeStamp);
                                    }
                                    break;
                                }
                            case Range<DateTime> timeRange: {
                                    var localTimeRange = new Range<DateTime>(
                                        timeRange.Start.ToLocalTime(),
                                        timeRange.End.ToLocalTime()
                                    );
                                    // Incoming range bounds are converted to local time before
                                    // comparing with the server time.
                                    var nowTime = plotTimeService.GetServerTime().ToLocalTime();
                                    // The window ends at the server time only when that is earlier
                                    // than the requested start; otherwise it ends at the requested
                                    // end.
                                    var nowOrMax = nowTime < localTimeRange.Start ? nowTime : localTimeRange.End;
                                    dynamicTime = localTimeRange.Start;
                                    UpdateRange(localTimeRange.Start, nowOrMax);
                                    break;
                                }
                        }
                    });

                UiClient.AddApplicationCommandBinding(
                    CmsCommands.SynchronizeZoomRanges,
                    (_, times) => {
                        var zoomRange = (Range<DateTime>)times;
                        // Zoom ranges with no width or reversed bounds are dropped; each valid
                        // bound goes through its setter, which schedules a store update.
                        if (zoomRange.End > zoomRange.Start) {
                            StartZoom = DateTime.SpecifyKind(zoomRange.Start, DateTimeKind.Local);
                            EndZoom = DateTime.SpecifyKind(zoomRange.End, DateTimeKind.Local);
                        }
                    });

                UiClient.AddApplicationCommandBinding(
                    CmsCommands.SetRange,
                    (_, time) => {
                        // Applies the requested range at once through UpdateRangeNow, bypassing
                        // the reset task used by most other paths.
                        UpdateRangeNow(DateTime.SpecifyKind(((Range<DateTime>)time).Start, DateTimeKind.Local), DateTime.SpecifyKind(((Range<DateTime>)time).End, DateTimeKind.Local));
                    }
                );
            };

            #endregion //UI Client

            EnableEditsAndUpdates = false;
            EnableUpdates = true;
        }

        private void ExecuteTogglePlayback() {
            //Get the current index 
            var currentIndex = (int)PlaybackInterval;
            //Get the names of our playback modes
            var playbackModes = Enum.GetValues(typeof(PlaybackIntervals));
            //Find the current mode in the range of playbackModes
            var i = 0;
            // Enum.GetValues returns the values sorted, so the loop stops at the first interval
            // larger than the current one.
            for (; i < playbackModes.Length; i++) {
                if (((int)playbackModes.GetValue(i)) > currentIndex) {
                    break;
                }
            }
            //We are at the end so go back to the beginning
            if (i >= playbackModes.Length) {
                // Wrapping goes to the value at index 1, not index 0, so the first enum value is
                // skipped when cycling.
                i = 1;
            }
            //Update our PlaybackInterval
            PlaybackInterval = (PlaybackIntervals)playbackModes.GetValue(i);
        }

        private PlaybackIntervals playbackIntervals;

        public string PlaybackMode {
            get {
                // Image path built from the interval's Name(); PlaybackModePretty uses the same
                // name under the Icons folder instead of Images.
                return "../Windows/Images/"+playbackIntervals.Name()+".png";
            }
        }
        public string PlaybackModePretty {
            get {
                return "../Windows/Icons/" + playbackIntervals.Name() + ".png";
            }
        }
        public PlaybackIntervals PlaybackInterval {
            get {
                return playbackIntervals;
            }
            set {
                // Skip is called and both image paths are notified on every assignment, even when
                // the value did not change.
                Set(ref playbackIntervals, value, nameof(PlaybackInterval));
                playbackService.Skip(playbackIntervals);
                Notify(nameof(PlaybackMode));
                Notify(nameof(PlaybackModePretty));
            }
        }

        /// <summary>
        /// Center a time on the screen, keeping the end of the range no later than the server time
        /// </summary>
        /// <param name="time">The desired time to center</param>
        private void CenterOnTime(DateTime time) {
            // Example: a 2 hour range gives halfRange of 1 hour; a requested 10:00 yields 09:00 to
            // 11:00 unless 11:00 is past server time.
            var halfRange = TimeSpan.FromMilliseconds((EndRange - StartRange).TotalMilliseconds / 2);

            var localTime = DateTime.SpecifyKind(time, DateTimeKind.Local);
            var end = localTime.Add(halfRange);

            // Falls back to endMax when no plot time service was supplied.
            var nowTime = plotTimeService != null ? plotTimeService.GetServerTime() : endMax;
            end = end > nowTime ? nowTime : end;

            // The start is taken from the clamped end, so clamping shifts the whole window left
            // and the requested time may no longer be centred, though the span is kept.
            var start = end.Subtract(halfRange).Subtract(halfRange);

            // The cursor still lands on the requested time even when the window was shifted.
            dynamicTime = DateTime.SpecifyKind(time, DateTimeKind.Local);
            UpdateRange(start, end);
        }

        private Trace TrendTrace { get; set; }
        public Container Trend {
            get {
                return trend;
            }
            set {
                Set(ref trend, value, nameof(Trend));
            }
        }

        /// <summary>
        /// Creates a trace that will generate time trend data
        /// </summary>
        /// <returns></returns>
        private Trace InitializeTrend() {
            // The trace is fabricated rather than read from a point, and covers the internal
            // viewport range captured at the moment of creation.
            TrendTrace = new Trace {
                Id = Guid.NewGuid(),
                SupportsNoData = false,
                Active = true,
                XPath = nameof(DateTime),
                IsFabricated = true,
                TimeSeriesRange = Range<DateTime>.Create(internalStartMax, internalEndMax),
                YPath = nameof(Double),
                IsReversed = false,
            };

            return TrendTrace;
        }

        protected override void LoadData() {
            // The base load runs first; the trend container is then rebuilt on the UI thread.
            base.LoadData();
            LoadTrend();
        }

        /// <summary>
        /// Cause our time trend data to be loaded
        /// </summary>
        private void LoadTrend() {

            // A new container with a fresh Id replaces Trend each time, and its traces are linked
            // to it through ContainerId.
            UiClient.Update(()=> {
                Trend = new Container {
                    Id = Guid.NewGuid(),
                    
                    Traces = new ObservableCollection<Trace>(new List<Trace> {
                        InitializeTrend()
                    }),
                    NameId = "TimeLine"
                };

                foreach (var trace in Trend.Traces) {
                    trace.ContainerId = Trend.Id;
                }
            });

        }
        protected override void OnPagePositioned() {
            // Only acts when the page has plots; AddDefaultTraces then looks for a TimeInfoText
            // plot among them.
            if (Page.Plots.Any()) {
                AddDefaultTraces();
            }
        }

        /// <summary>
        /// Add Trend traces from the time info plot, if found
        /// </summary>
        private void AddDefaultTraces() {
            IEnumerable<Trace> culprits;

            try {
                // No TimeInfoText plot, or one with no traces, leaves the fabricated trend trace
                // in place.
                culprits = Page.Plots.FirstOrDefault(p => p.Type == PlotTypes.TimeInfoText)?.Traces;
                if (culprits != null && culprits.Any()) {
                    UiClient.Update(()=> {

                        // The existing Trend container is kept and only its Traces are replaced
                        // with a new collection built from the plot's traces.
                        var traces = new ObservableCollection<Trace>(new List<Trace>().Append(culprits));
                        var container = Trend;
                        container.Traces = traces;
                        
                    });
                }
            } catch (Exception ex) {
                // Failures are logged and swallowed so page positioning continues.
                ex.Log("Failed to Set Default Trace");
            }
        }

        /// <summary>
        /// Indicate that the tiem or mode has changed, signal PlotInfo to update, and process the change
        /// </summary>
        /// <param name="id"></param>
        /// <param name="wasTimestamp"></param>
        /// <param name="isTimestamp"></param>
        /// <param name="wasTimeRange"></param>
        /// <param name="isTimeRange"></param>
        /// <param name="wasMode"></param>
        /// <param name="isMode"></param>
        private void TimeOrModeHasChanged(TimeSources id,
            DateTime wasTimestamp,
            DateTime isTimestamp,
            Range<DateTime> wasTimeRange,
            Range<DateTime> isTimeRange,
            TimeSeriesMode wasMode,
            TimeSeriesMode isMode
        ) {
            // During playback incoming range changes are ignored so the playback window is not
            // overridden.
            var rangesChanged = !IsPlayback && !wasTimeRange.Equals(isTimeRange);
            var timeStampChanged = wasTimestamp != isTimestamp;
            var modeChanged = !wasMode.Equals(isMode);
            if (rangesChanged || timeStampChanged || modeChanged) {
                if (rangesChanged) {
                    UpdateTimeRangeAndViewPort(isTimeRange.Start, isTimeRange.End);
                }

                if (!IsPlayback && timeStampChanged) {
                    // The cursor is written to the field only; UpdateTimeClients below raises the
                    // notification.
                    dynamicTime = isTimestamp;
                }

                if (modeChanged) {
                    SetMode(isMode);
                }
                // Nothing here calls UpdateStore, so values received from the time service are not
                // pushed back to it.
                UpdateTimeClients();
            }
        }

        /// <summary>
        /// MinValue marks "no range yet"; UpdateStoreWork skips the push to plotTimeService while
        /// the start is still MinValue.
        /// </summary>
        private DateTime startRange = DateTime.MinValue;
        /// <summary>
        /// Limits how far one ZoomOut moves the start back (30 days) and the smallest half-span
        /// ZoomIn will accept (1 second).
        /// </summary>
        private readonly TimeSpan maximumZoomRange = new TimeSpan(30, 0, 0, 0);
        private readonly TimeSpan minimumZoomRange = new TimeSpan(0, 0, 1);
        #endregion

        #region Methods

        /// <summary>
        /// Furthest end range seen so far; SafelyUpdateServiceAndUIWithViewPort compares against it
        /// to detect a new end.
        /// </summary>
        private DateTime largestEndRange = DateTime.MinValue;

        /// <summary>
        /// Snapshot of the values last pushed to plotTimeService, compared in UpdateStoreWork to
        /// skip redundant pushes.
        /// </summary>
        private DateTime lastDynamicTime = DateTime.MinValue;
        private DateTime lastStart = DateTime.MinValue;
        private DateTime lastEnd = DateTime.MinValue;
        /// <summary>
        /// Zoom bounds as left by the last ApplyZoomChanges, used to tell a new zoom request from a
        /// stale one.
        /// </summary>
        private DateTime lastStartZoom = DateTime.MinValue;
        private DateTime lastEndZoom = DateTime.MinValue;

        /// <summary>
        /// Update time-related services and UI to indicate various different times for the tuple of dynamicTime, startRange, and EndRange
        /// </summary>
        private void UpdateTimeClients() {

            // Playback and reporting suppress both the timeline broadcast and the UI refresh.
            if (IsPlayback || IsReporting) {
                return;
            }

            //update other time clients of a time range - specifically the ones receiving data
            UiClient.RaiseCommandHandlers(CmsCommands.SetTimelineInfo, new TimeInfo { StartRange = startRange, EndRange = endRange });
            UiClient.Update(() => {
                Notify(nameof(DynamicTime));
                Notify(nameof(StartRange));
                Notify(nameof(EndRange));
                Notify(nameof(Duration));
                Notify(nameof(EndRangeUI));
                Notify(nameof(StartRangeUI));
            });

        }

        private void ZoomOutTimeRange() {

            // Only the start moves back, by the current span capped at 30 days: 10:00 to 12:00
            // becomes 08:00 to 12:00, while a 40 day range moves its start back 30 days.
            var dateTimeSpan = endRange - startRange;

            if (dateTimeSpan > maximumZoomRange) {
                dateTimeSpan = maximumZoomRange;
            }

            startRange = startRange.Subtract(dateTimeSpan);

            UpdateStore();
        }

        public void ZoomInTimeRange() {
            var dateTimeSpan = endRange - startRange;
            // Halves the span by moving the start forward: 10:00 to 12:00 becomes 11:00 to 12:00;
            // once the half-span is 1 second or less nothing changes.
            var zoomSpan = new TimeSpan(dateTimeSpan.Ticks / 2);
            if (zoomSpan > minimumZoomRange) {
                startRange = startRange.Add(zoomSpan);
                UpdateStore();
            }
        }
        public DateTime CursorDate {
            // Each cursor field is seeded lazily from DynamicTime on first read, then keeps its
            // own value until set again.
            get => cursorDate ?? (cursorDate = DynamicTime).Value;
            set => SetNotifyOnly(ref cursorDate, value);
        }

        public int CursorTimeHour {
            get => cursorTimeHour ?? (cursorTimeHour = DynamicTime.Hour).Value;
            set => SetNotifyOnly(ref cursorTimeHour, value);
        }
        public int CursorTimeMinute {
            get => cursorTimeMinute ?? (cursorTimeMinute = DynamicTime.Minute).Value;
            set => SetNotifyOnly(ref cursorTimeMinute, value);
        }
        public int CursorTimeSecond {
            get => cursorTimeSecond ?? (cursorTimeSecond = DynamicTime.Second).Value;
            set => SetNotifyOnly(ref cursorTimeSecond, value);
        }

        public int CursorTimeMillisecond {
            get => cursorTimeMillisecond ?? (cursorTimeMillisecond = DynamicTime.Millisecond).Value;
            set => SetNotifyOnly(ref cursorTimeMillisecond, value);
        }

        DateTime? cursorDate;
        int? cursorTimeHour;
        int? cursorTimeMinute;
        int? cursorTimeSecond;
        int? cursorTimeMillisecond;

        /// <summary>
        /// Show set cursor dialog
        /// </summary>
        public void ExecuteShowCursorTimeWindow() {
            // All five fields are reloaded before the dialog opens, otherwise it would show values
            // cached from an earlier cursor.
            CursorDate = DynamicTime.Date;
            CursorTimeHour = DynamicTime.Hour;
            CursorTimeMinute = DynamicTime.Minute;
            CursorTimeSecond = DynamicTime.Second;
            CursorTimeMillisecond = DynamicTime.Millisecond;
            UiClient.ShowDialog<ISetCursorTime>(this);
        }

        /// <summary>
        /// Perform resetting the cursor to that time spceified by the SetCursorTime dialog
        /// </summary>
        public void ExecuteSetCursorTime() {
            try {
                // Invalid components such as hour 25 or day 31 in a 30 day month make the DateTime
                // constructor throw ArgumentOutOfRangeException, which is logged; the dialog is
                // still closed.
                var desiredTime = new DateTime(CursorDate.Year, CursorDate.Month, CursorDate.Day, CursorTimeHour, CursorTimeMinute,
                    CursorTimeSecond, CursorTimeMillisecond);


                // Goes through the CenterCursor binding, so CenterOnTime marks the time as local
                // and keeps the window end no later than server time.
                UiClient.RaiseCommandHandlers(CmsCommands.CenterCursor, desiredTime);

            } catch (ArgumentOutOfRangeException ex) {
                ex.Log("Yo yo set cursor is out of range");
            }

            //dismiss the window
            ExecuteCloseCursorTimeWindow();

        }

        /// <summary>
        /// Close the dialog but do not change cursor time
        /// </summary>
        public void ExecuteCloseCursorTimeWindow() {
            // Passes false to the dialog close call; the cursor is not touched here.
            UiClient.CloseDialog<ISetCursorTime>(false);
        }


        public void ScrollBackTimeRange() {
            // Moves the whole window back by one span with no lower limit: 10:00 to 12:00 becomes
            // 08:00 to 10:00.
            var dateTimeSpan = endRange.Subtract(startRange);
            startRange = startRange.Subtract(dateTimeSpan);
            endRange = endRange.Subtract(dateTimeSpan);

            UpdateStore();
        }

        public void ScrollForwardTimeRange() {
            var dateTimeSpan = endRange.Subtract(startRange);
            var nowTime = GetNowTime();
            // The shift is clamped so the end lands at most at server time: 10:00 to 12:00 with
            // now at 13:00 moves by one hour to 11:00 to 13:00; if the end is already past now the
            // shift is negative and the window moves back to end at now.
            if (endRange.Add(dateTimeSpan) > nowTime) {
                dateTimeSpan = nowTime.Subtract(endRange);
            }
            endRange = endRange.Add(dateTimeSpan);
            startRange = startRange.Add(dateTimeSpan);

            UpdateStore();
        }

        /// <summary>
        /// Same assignment as UpdateRange but runs UpdateStoreWork immediately instead of
        /// scheduling it through the reset task.
        /// </summary>
        protected void UpdateRangeNow(DateTime start, DateTime end) {
            startRange = start;
            endRange = end;
            UpdateStoreWork();
        }

        public void UpdateRange(DateTime start, DateTime end) {
            startRange = start;
            endRange = end;
            UpdateStore();
        }

        private void UpdateTimeRange() {
            UpdateStore();
        }

        private bool EndRangeChangedWhileRunning(DateTime previousEndRange, DateTime nextEndRange) {
            // Only in Running or Playback, and only when a previous end exists: an end more than 5
            // seconds earlier counts, e.g. previous 12:00:00 and next 11:59:50 is a change, next
            // 11:59:57 is not.
            var changed = (IsRunning || IsPlayback)
                && previousEndRange != new DateTime()
                && nextEndRange < previousEndRange.Subtract(new TimeSpan(0, 0, 5));

            if (IsRunning || IsPlayback) {
                // Side effect: lastEnd is updated here in Running or Playback, so the later
                // lastEnd checks in UpdateStoreWork see the new end.
                lastEnd = nextEndRange;
                if (changed) {
                    // Moving the end back while live drops the view to Historical.
                    SetMode(TimeSeriesMode.Historical);
                }
            }

            return changed;
        }

        private void UpdateTimeRangeAndViewPort(DateTime start, DateTime end) {
            // Rejects unset or reversed ranges, and during playback or reporting any request
            // sharing a bound with the current range.
            if (start == DateTime.MinValue
                || end == DateTime.MinValue
                || start >= end
                || ((IsPlayback || IsReporting) && (start == startRange || end == endRange))
            ) {
                return;
            }

            var nowTime = GetNowTime();

            startRange = start;
            endRange = end;

            // An end more than a day past server time shifts the whole window so it ends at now,
            // keeping its span, with the cursor on the end.
            if (endRange > nowTime.AddDays(1)) {
                var offSet = endRange - nowTime;
                endRange -= offSet;
                startRange -= offSet;
                dynamicTime = endRange;
            }

            var currentPeriod = endRange - startRange;
            var viewPortPeriod = endMax - startMax;
            var desiredViewPortPeriod = DetermineViewPortRange(currentPeriod);

            var viewPortPeriodHourOffset = Math.Abs((desiredViewPortPeriod - viewPortPeriod).TotalHours);
            // The tolerance is one thirtieth of the desired viewport: for 14 days (336 hours) the
            // viewport is resized only when it differs by more than 11.2 hours.
            var maxPeriodHourOffsetNeededForChange = TimeSpan.FromMinutes(desiredViewPortPeriod.TotalMinutes / 30).TotalHours;


            if (viewPortPeriodHourOffset > maxPeriodHourOffsetNeededForChange) {
                Log.AtDebug("Resizing timeline view port range to " + desiredViewPortPeriod.TotalDays + ", was: " + viewPortPeriod.TotalDays);
                // A resize puts the viewport end a third of the desired period past the range end,
                // clamped by SetViewPortMax to five minutes after now, and the start one full
                // period before that.
                SetViewPortMax(endRange.Add(TimeSpan.FromMinutes(desiredViewPortPeriod.TotalMinutes / 3)));
                startMax = endMax.SafeSubtract(desiredViewPortPeriod);
                internalStartMax = startMax;
            } else if (startRange.SafeSubtract(TimeSpan.FromMinutes(1)) < internalStartMax) {
                Log.AtDebug("Moving timeline view port back in time");
                endMax = endRange.AddMinutes(10);
                internalEndMax = endMax;
                startMax = endMax.SafeSubtract(desiredViewPortPeriod);
                internalStartMax = startMax;
            } else if (endRange.AddMinutes(1) > internalEndMax && endRange <= GetNowTime()) {
                var desiredViewPortMax = startRange.Add(desiredViewPortPeriod).SafeSubtract(TimeSpan.FromMinutes(10));
                SetViewPortMax(desiredViewPortMax);
                startMax = endMax.SafeSubtract(desiredViewPortPeriod);
                internalStartMax = startMax;
                Log.AtDebug("Moving timeline viewport forward in time");
            }

            // Runs whether or not the viewport moved, so the overall service and the UI are
            // refreshed on each accepted range.
            SafelyUpdateServiceAndUIWithViewPort();
        }

        /// <summary>
        /// Update the service and/or UI in a "Safe" way
        /// Use:  Update the overall time service to give a chance for new events to be loaded if
        /// needed
        /// Use: Update UI if endMax did not change so UI is aware if the range needs expanded
        /// so we avoid duplicate loading of data
        /// </summary>
        private void SafelyUpdateServiceAndUIWithViewPort() {
            // Running mode never counts as a new end.
            var isNewEndRange = (mode != TimeSeriesMode.Running) && (endRange > largestEndRange);

            if (isNewEndRange) {
                // A one tick nudge makes the range handed to the overall time service differ from
                // the previous one even when the viewport did not move.
                internalStartMax = internalStartMax.AddTicks(1);
                internalEndMax = internalEndMax.AddTicks(1);
                Log.AtInfo("Forcing overall time service to update so new events are loaded");
            }

            // The tracked end combines the current range end and the previous largest through the
            // Max and Min extensions, bounded by DateTime.Now.
            largestEndRange = DateTime.Now.Min(endRange.Max(largestEndRange));

            var timeRange = Range<DateTime>.Create(internalStartMax, internalEndMax);

            // The overall service gets the viewport end as its timestamp.
            overallTimeService.SetTimeAndMode(timeRange.End, timeRange, TimeSeriesMode.Historical);
            UpdateTimeClients();
        }


        /// <summary>
        /// Create a view port range for the plot that will always be larger than the current range
        /// in order to allow the plot to have enough data to pan on without unnecessarily complicating processing as much
        /// </summary>
        /// <param name="period"></param>
        /// <returns></returns>
        private static TimeSpan DetermineViewPortRange(TimeSpan period) {
            var viewPortRange = new TimeSpan(14, 0, 0, 0); // two weeks is the default

            // Over 6 days gives 90 days, under 4 hours gives 8 hours, 4 to 20 hours gives 2 days,
            // and everything from 20 hours to 6 days keeps 14 days; a 12 hour range, for example,
            // gets 2 days.
            if (period > new TimeSpan(6, 0, 0, 0)) {
                viewPortRange = new TimeSpan(90, 0, 0, 0);
            } else if (period.TotalHours < 4) {
                viewPortRange = new TimeSpan(0, 8, 0, 0);
            } else if (period.TotalHours < 20) {
                viewPortRange = new TimeSpan(2, 0, 0, 0);
            }

            return viewPortRange;
        }

        private void SetViewPortMax(DateTime desiredEndMax) {
            var nowTime = GetNowTime();

            // The viewport end never goes more than five minutes past server time; the internal
            // copy is kept equal.
            endMax = desiredEndMax < nowTime.AddMinutes(5) ? desiredEndMax : nowTime.AddMinutes(5);
            internalEndMax = endMax;
        }

        private void UpdateStore() {
            // Any number of calls only signal the reset task; the actual work is UpdateStoreWork.
            updateStoreResetTask.Set();
        }

        private void SetMode(TimeSeriesMode isMode) {
            // Leaving playback pauses the interval, which also calls playbackService.Skip through
            // the PlaybackInterval setter.
            if (isMode != TimeSeriesMode.HistoricalPlayback && mode == TimeSeriesMode.HistoricalPlayback) {
                PlaybackInterval = PlaybackIntervals.PausedPlayback;
            }
            mode = isMode;
            // Other components learn the new mode through the TimeMode command before the three
            // flags are notified on the UI thread.
            UiClient.RaiseCommandHandlers(CmsCommands.TimeMode, mode);
            UiClient.Update(() => {
                Notify(nameof(IsRunning));
                Notify(nameof(IsHistorical));
                Notify(nameof(IsPlayback));
            });
        }

        /// <summary>
        /// Update the time range of the time serviec and store, assuming that no endless processing of times is going on
        /// </summary>
        private void UpdateStoreWork() {

            // Zoom is applied first so the range compared below already includes any accepted
            // zoom.
            ApplyZoomChanges();

            var start = startRange;
            var end = endRange;

            // A reversed range is logged and nothing is pushed or recalculated.
            if (start > end) {
                Log.AtError("Start time was before end");
                return;
            }

            var timeRangeChanged = lastStart != start || lastEnd != end;

            // The viewport is only recalculated when the range differs from the last one pushed.
            if (timeRangeChanged) {
                UpdateTimeRangeAndViewPort(start, end);
            }

            // Pushes when live and the end moved back, or outside Running and reporting when
            // cursor or range changed, or in Running when cursor or start changed, or whenever the
            // mode changed since the last push.
            if (start != DateTime.MinValue
                && (EndRangeChangedWhileRunning(lastEnd, end)
                    || (!IsRunning && !IsReporting
                        && (lastDynamicTime != dynamicTime || start != lastStart || lastEnd != end)) //historical edits before now and mode
                    || ((IsRunning && (lastDynamicTime != dynamicTime || start != lastStart)) || lastMode != mode)) //present
                ) {

                // Snapshots are taken before the push so the same state is not sent again on the
                // next run.
                lastDynamicTime = dynamicTime;
                lastStart = start;
                lastEnd = end;
                lastMode = mode;

                // Passes the DynamicTime property, not the field, together with the local start
                // and end.
                plotTimeService.SetTimeAndMode(DynamicTime, Range<DateTime>.Create(start, end), mode);
            }
        }

        /// <summary>
        /// Passes the values straight to the plot time service without touching this view model's
        /// fields or snapshots.
        /// </summary>
        public void SetApplicationDataRange(DateTime localDynamicTimestamp, Range<DateTime> localTimeRange, TimeSeriesMode mode) {
            plotTimeService.SetTimeAndMode(localDynamicTimestamp, localTimeRange, mode);
        }

        /// <summary>
        /// Apply a changed zoom range to the time range when it lies within the time range,
        /// otherwise reset the zoom range to the time range.
        /// Update lastStart/end zoom to the resulting zoom range
        /// </summary>
        private void ApplyZoomChanges() {
            // A zoom is taken only when it changed since the last pass and lies inside the current
            // range with a positive width.
            if ((lastEndZoom != endZoom || lastStartZoom != startZoom)
                && StartZoom >= StartRange
                && StartZoom <= EndRange
                && EndZoom > StartZoom
                && EndZoom <= EndRange) {


                // Very narrow zooms are widened to 10 ms by moving the start back from the end.
                if (endZoom - startZoom < TimeSpan.FromSeconds(0.01)) {
                    startZoom = endZoom.Subtract(TimeSpan.FromSeconds(0.01));
                }

                // Example: range 10:00 to 12:00 with zoom 10:30 to 11:00 becomes the range 10:30
                // to 11:00; a zoom of 09:00 to 11:00 starts outside the range and is rejected.
                startRange = startZoom;
                endRange = endZoom;

            } else {
                // Rejected or unchanged zooms snap back to the current range, so the next
                // comparison starts from it.
                startZoom = startRange;
                endZoom = endRange;
            }

            lastStartZoom = startZoom;
            lastEndZoom = endZoom;
        }

        #endregion
    }
}
