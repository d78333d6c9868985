/*
 * Tracks cursor positions over a chart and publishes the values under them as ChartValueDisplay
 * items, for subclasses that supply the chart geometry, series setup, visibility and final
 * display. Event handlers and dependency-property callbacks mostly just record intent: the
 * reloadCursors and labelsNeedLoading flags, the net arrow-key count and the last mouse-up point.
 * A poller started on Loaded drains these through UI.Update and redraws the active cursors. Each
 * redraw feeds UpdateCursorLegends, which sets Focus, writes X back and fills both a Container's
 * Label collection and a ContentControl added to this canvas. Unloaded disposes the element. Label
 * displays live in a static cache shared by every instance; the SetCursor command or a trace's
 * AssetPath change clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Cursors;
using Normevex.Client.CMS.Controls.Cursors;
using System.Collections;
using System.Threading;
using Mindscape.WpfElements.Charting;
using Container = Normevex.Core.Domain.CMS.Container;

namespace Normevex.CoreDisplay.Controls
{
    public abstract class BaseTrackingElement : Canvas, ICursorHost
    {
        #region Constants
        /// <summary>
        /// These names are compared with ICursorType.Name, so a cursor only reacts to ShowSimple or
        /// ShowDifference if its Name matches exactly; IsMainLine also relies on the Difference
        /// name.
        /// </summary>
        private const string SimpleCursorName = "Simple";
        private const string DifferenceCursorName = "Difference";

        #endregion

        #region Static Variables

        /// <summary>
        /// Raised from Dispose with the closing element's Focus as its argument; every loaded
        /// element binds OnClosed to it and may adopt that focus.
        /// </summary>
        public static readonly RoutedUICommand TrackingElementClosed = new RoutedUICommand("TrackingElementClosed", "TrackingElementClosed", typeof(BaseTrackingElement));
        /// <summary>
        /// Static, so every tracking element shares and reuses the same label displays. The key
        /// lambda concatenates its two parts, so GetLabel's cursor/type/order string and the trace
        /// id string form one key.
        /// </summary>
        private static readonly Cache<ChartValueDisplay, string, string> LabelCache = new Cache<ChartValueDisplay, string, string>((id, name) => id + name, int.MaxValue) { IsReadOnly = true };

        #endregion

        #region Instance Variables
        
        /// <summary>
        /// Last full set of displays from Refresh or UpdateCursorLegends; it is replaced with a new
        /// list, never edited in place.
        /// </summary>
        private List<ChartValueDisplay> labels = new List<ChartValueDisplay>();
        /// <summary>
        /// Set by subclasses before a wheel zoom; ChartZoomed consumes it once so that zoom does
        /// not suppress the next mouse-up placement.
        /// </summary>
        protected bool IsMouseWheeled;
        /// <summary>
        /// Maps trace Id to its series control. It is null until InitializeLineSeries creates it,
        /// and DetachTraces sets it back to null, so AddLineSeries and ToLogicalPoint need it
        /// populated first.
        /// </summary>
        protected Dictionary<Guid, Control> LineSeries;
        /// <summary>
        /// Last X value this element pushed out through UpdateXValue. OnXPropertyChanged ignores an
        /// incoming X equal to it, so the element does not react to its own echo. Starting as a
        /// bare object means no real value matches it, and ClearCursors resets it to null.
        /// </summary>
        private object currentValue = new object();
        /// <summary>
        /// Written by ReloadCursors on the UI side and read by ProcessKeyboardInput on the poller,
        /// hence volatile; any number of reloads between polls collapse into one redraw.
        /// </summary>
        private volatile bool reloadCursors;
        private ContentControl valueHost;
        /// <summary>
        /// Net arrow-key movement since the last poll: Left subtracts one and Right adds one, so
        /// two Rights and a Left leave 1 for the next RedrawCursor.
        /// </summary>
        private int moveCount;
        /// <summary>
        /// Set by a non-wheel zoom so that the mouse-up ending that zoom does not also move the
        /// cursor; ChartMouseUp always clears it.
        /// </summary>
        private bool zoomProcessing;
        /// <summary>
        /// Pending mouse-up point; the poller draws from it once and resets it to null.
        /// </summary>
        private Point? trackingMouseMove;
        private DisposablePoller poller;
        private bool disposed;
        /// <summary>
        /// AddLabel is retried on every poll until a DataContext exists, then this is cleared.
        /// </summary>
        private bool labelsNeedLoading;
        /// <summary>
        /// Point, sample and trace of the main label. A non-null value is what LabelsAreShowing
        /// treats as labels being visible.
        /// </summary>
        private Tuple<Point, DataSample, Trace> focus;

        #endregion

        public abstract double ChartActualWidth { get; }
        public abstract double ChartActualHeight { get; }

        /// <summary>
        /// Set by UpdateCursorLegends and OnClosed and nulled by ClearCursors; RedrawCursor moves
        /// cursors by key only while it is non-null.
        /// </summary>
        public Tuple<Point, DataSample, Trace> Focus
        {
            get { return focus; }
            set { focus = value; }
        }

        #region Dependency Properties

        /// <summary>
        /// Forwarded to each cursor's Click as the orientation flag.
        /// </summary>
        public static readonly DependencyProperty UseVerticalProperty =
            DependencyProperty.Register("UseVertical", typeof (bool), typeof (BaseTrackingElement),
                                        new PropertyMetadata(false));

        public bool UseVertical
        {
            get { return (bool)GetValue(UseVerticalProperty); }
            set { SetValue(UseVerticalProperty, value); }
        }


        public static readonly DependencyProperty ValueDisplayTemplateProperty =
            DependencyProperty.Register("ValueDisplayTemplate", typeof(DataTemplate), typeof(BaseTrackingElement),
                                        new FrameworkPropertyMetadata());

        public DataTemplate ValueDisplayTemplate
        {
            get { return (DataTemplate)GetValue(ValueDisplayTemplateProperty); }
            set { SetValue(ValueDisplayTemplateProperty, value); }
        }

        /// <summary>
        /// Name of the DataSample property read through GetValue to compare and publish X values;
        /// it defaults to the sample's DateTime.
        /// </summary>
        public static readonly DependencyProperty SyncPathProperty =
            DependencyProperty.Register("SyncPath", typeof (string), typeof (BaseTrackingElement),
                                        new PropertyMetadata("DateTime"));

        public string SyncPath
        {
            get { return (string)GetValue(SyncPathProperty); }
            set { SetValue(SyncPathProperty, value); }
        }

        /// <summary>
        /// When non-empty it replaces every trace's own YPath in GetYPath.
        /// </summary>
        public static readonly DependencyProperty AlternateYPathProperty =
            DependencyProperty.Register("AlternateYPath", typeof(string), typeof (BaseTrackingElement), new UIPropertyMetadata(""));

        public string AlternateYPath
        {
            get { return (string)GetValue(AlternateYPathProperty); }
            set { SetValue(AlternateYPathProperty, value); }
        }

        /// <summary>
        /// The callback copies this into the volatile cursorsEnabled field so that the cursor
        /// update paths can check it without a dependency-property read.
        /// </summary>
        public static readonly DependencyProperty CursorsEnabledProperty =
            DependencyProperty.Register("CursorsEnabled", typeof (bool), typeof (BaseTrackingElement),
                                        new UIPropertyMetadata(true, OnCursorsEnabledChanged));

        public bool CursorsEnabled
        {
            get { return (bool) GetValue(CursorsEnabledProperty); }
            set { SetValue(CursorsEnabledProperty, value); }
        }

        /// <summary>
        /// While true, cursors refresh to the last sample instead of following X; switching it off
        /// clears the labels if any are showing.
        /// </summary>
        public static readonly DependencyProperty ShowLastSampleProperty =
            DependencyProperty.Register("ShowLastSample", typeof (bool), typeof (BaseTrackingElement),
                                        new UIPropertyMetadata(false, OnShowLastSampleChanged));

        public bool ShowLastSample
        {
            get { return (bool) GetValue(ShowLastSampleProperty); }
            set { SetValue(ShowLastSampleProperty, value); }
        }

        /// <summary>
        /// Switching this on immediately snaps all active cursors to the last sample; RedrawCursor
        /// keeps them there on later polls.
        /// </summary>
        public static readonly DependencyProperty InRunningManProperty =
            DependencyProperty.Register("InRunningMan", typeof (bool), typeof (BaseTrackingElement),
                                        new UIPropertyMetadata(false, OnInRunningManChanged));

        private bool showLastSample;
        /// <summary>
        /// Gates whether the ClearTrackingElements application command may clear this element's
        /// labels.
        /// </summary>
        public static readonly DependencyProperty AllowCursorClearingCommandProperty =
            DependencyProperty.Register("AllowCursorClearingCommand", typeof (bool), typeof (BaseTrackingElement),
                                        new UIPropertyMetadata(true, OnAllowCursorClearingCommandChanged));

        /// <summary>
        /// Read in OnLoaded to add the SetCursor binding and in Dispose to remove it.
        /// </summary>
        public static readonly DependencyProperty AllowSetCursorCommandProperty =
            DependencyProperty.Register("AllowSetCursorCommand", typeof(bool), typeof(BaseTrackingElement),
                                        new UIPropertyMetadata(true));

        public bool InRunningMan
        {
            get { return (bool) GetValue(InRunningManProperty); }
            set { SetValue(InRunningManProperty, value); }
        }

        private bool inRunningMan;
        private volatile bool showOnChange;

        /// <summary>
        /// Mirrors the value into the inRunningMan field that RedrawCursor reads; only the true
        /// transition triggers an immediate redraw.
        /// </summary>
        public static void OnInRunningManChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var te = d as BaseTrackingElement;
            te.inRunningMan = (bool) e.NewValue;
            if (te.inRunningMan)
            {
                te.SetCursorLastSample();
            }
        }

        public bool AllowCursorClearingCommand
        {
            get { return (bool) GetValue(AllowCursorClearingCommandProperty); }
            set { SetValue(AllowCursorClearingCommandProperty, value); }
        }

        public bool AllowSetCursorCommand
        {
            get { return (bool)GetValue(AllowSetCursorCommandProperty); }
            set { SetValue(AllowSetCursorCommandProperty, value); }
        }

        /// <summary>
        /// With ShowOnChange set and no pending arrow moves, each redraw re-seeks the cursor to the
        /// Focus sample's SyncPath value, or to X when there is no focus.
        /// </summary>
        public static readonly DependencyProperty ShowOnChangeProperty =
            DependencyProperty.Register("ShowOnChange", typeof(bool), typeof(BaseTrackingElement),
                                        new UIPropertyMetadata(false, OnShowOnChangeChanged));

        public bool ShowOnChange
        {
            get { return (bool)GetValue(ShowOnChangeProperty); }
            set { SetValue(ShowOnChangeProperty, value); }
        }

        /// <summary>
        /// External value to move the cursor to. A double is matched against SyncPath and a
        /// DateTime against sample timestamps; UpdateXValue writes the cursor's own position back
        /// here.
        /// </summary>
        public static readonly DependencyProperty XProperty =
            DependencyProperty.Register("X", typeof(object), typeof(BaseTrackingElement),
                                        new UIPropertyMetadata(OnXPropertyChanged));

        public object X
        {
            get { return GetValue(XProperty); }
            set { SetValue(XProperty, value); }
        }

        /// <summary>
        /// If the value is a Container, its Label collection receives the label displays; any
        /// change triggers a cursor reload.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(BaseTrackingElement),
                                        new UIPropertyMetadata(OnLabelSet));


        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Defaults to true, and the callback runs ActivateCursor, so setting it activates the
        /// Simple cursor exclusively.
        /// </summary>
        public static readonly DependencyProperty ShowSimpleProperty =
            DependencyProperty.Register("ShowSimple", typeof (bool), typeof (BaseTrackingElement),
                                        new UIPropertyMetadata(true, OnShowSimpleChanged));

        /// <summary>
        /// ActivateCursor and DeactivateCursor assign a deferred Where query, which keeps tracking
        /// IsActive changes until OnLoaded replaces it with a fixed list.
        /// </summary>
        public IEnumerable<ICursorType> ActiveCursors { get; set; }

        public bool ShowSimple
        {
            get { return (bool) GetValue(ShowSimpleProperty); }
            set { SetValue(ShowSimpleProperty, value); }
        }

        private static void OnShowSimpleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnShowCursorVisibilityChanged(d, e, SimpleCursorName);
        }

        public static readonly DependencyProperty ShowDifferenceProperty =
            DependencyProperty.Register("ShowDifference", typeof (bool), typeof (BaseTrackingElement),
                                        new PropertyMetadata(false, OnShowDifferenceChanged));

        public bool ShowDifference
        {
            get { return (bool) GetValue(ShowDifferenceProperty); }
            set { SetValue(ShowDifferenceProperty, value); }
        }


        private static void OnShowDifferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnShowCursorVisibilityChanged(d, e, DifferenceCursorName);
        }

        /// <summary>
        /// Activation is exclusive: every cursor whose name differs is turned off. Setting
        /// ShowSimple true and then ShowDifference true leaves only Difference active.
        /// </summary>
        protected void ActivateCursor(string name)
        {
            Cursors.Each(x => x.IsActive = x.Name == name);
            ActiveCursors = Cursors.Where(x => x.IsActive);
        }

        /// <summary>
        /// Turns off only the named cursor and leaves the others as they are, unlike
        /// ActivateCursor.
        /// </summary>
        protected void DeactivateCursor(string name)
        {
            foreach (var cursor in Cursors)
            {
                if (cursor.Name == name)
                {
                    cursor.IsActive = false;
                }
            }

            ActiveCursors = Cursors.Where(x => x.IsActive);
        }

        /// <summary>
        /// Shared handler for the Show* properties: it ignores non-tracking objects and non-bool
        /// values, applies the activation change, then requests a redraw.
        /// </summary>
        protected static void OnShowCursorVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e, string cursorName)
        {
            var element = d as BaseTrackingElement;
            if (element == null || !(e.NewValue is bool))
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                element.ActivateCursor(cursorName);
            }
            else
            {
                element.DeactivateCursor(cursorName);
            }
            element.ReloadCursors();
        }

        /// <summary>
        /// Any new Label target needs its displays rebuilt, so a reload is requested.
        /// </summary>
        public static void OnLabelSet(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var te = d as BaseTrackingElement;
            te.ReloadCursors();

        }

        /// <summary>
        /// Only the off transition clears, and ClearCursors does nothing unless a focus exists.
        /// </summary>
        public static void OnShowLastSampleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var te = d as BaseTrackingElement;
            te.showLastSample = (bool) e.NewValue;
            if (!te.showLastSample)
            {
                te.ClearCursors();
            }
        }

        public static void OnCursorsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var te = d as BaseTrackingElement;
            te.cursorsEnabled = (bool) e.NewValue;
        }

        /// <summary>
        /// Its default of true matches the CursorsEnabled registration default, because the
        /// callback only runs on a change.
        /// </summary>
        private volatile bool cursorsEnabled = true;

        public static void OnAllowCursorClearingCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var te = d as BaseTrackingElement;
            te.allowCursorClearingCommand = (bool) e.NewValue;
        }

        /// <summary>
        /// Volatile copy of AllowCursorClearingCommand, read by the command handler.
        /// </summary>
        private volatile bool allowCursorClearingCommand = true;

 
        /// <summary>
        /// Mirrors ShowOnChange into the volatile field that RedrawCursor reads on the poller's
        /// dispatch.
        /// </summary>
        public static void OnShowOnChangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var te = d as BaseTrackingElement;
            te.showOnChange = (bool)e.NewValue;
        }

        /// <summary>
        /// The registration default is null; the constructor gives each element its own collection.
        /// </summary>
        public static readonly DependencyProperty CursorsProperty =
            DependencyProperty.Register("Cursors", typeof(ObservableCollection<ICursorType>), typeof(BaseTrackingElement), new PropertyMetadata(null));

        public ObservableCollection<ICursorType> Cursors
        {
            get { return (ObservableCollection<ICursorType>)GetValue(CursorsProperty); }
            set { SetValue(CursorsProperty, value); }
        }

        #endregion

        /// <summary>
        /// Runs once for the type, so the cache-clearing SetCursor handler is registered one time
        /// however many elements exist.
        /// </summary>
        static BaseTrackingElement()
        {
            RegisterSetCursor();
        }

        public static void RegisterSetCursor()
        {
            UI.AddApplicationCommandBinding(DisplayCommands.SetCursor, ClearCacheOnSetCursor);
        }

        /// <summary>
        /// Any SetCursor request invalidates the shared label cache for all elements, separate from
        /// the per-instance SetCursorContext handler.
        /// </summary>
        private static void ClearCacheOnSetCursor(Guid ownerId, object time)
        {
            ClearCursorCache();
        }

        /// <summary>
        /// The poller is only created here; OnLoaded gives it its loop body and starts it.
        /// </summary>
        protected BaseTrackingElement()
        {
            Cursors = new ObservableCollection<ICursorType>();
            moveCount = 0;
            ActiveCursors = new List<ICursorType>();
            Loaded += OnLoaded;
            Unloaded += TrackingElement_Unloaded;
            poller = new DisposablePoller(250, "Keyboard");
        }

        /// <summary>
        /// Bound to the SetCursor command while loaded. A time that is not a DateTime throws
        /// InvalidCastException, which is logged and clears the labels, the same outcome as finding
        /// no sample.
        /// </summary>
        public void SetCursorContext(Guid ownerId, object time)
        {
            try
            {
                if (!UpdateCursorToTime((DateTime)time, false))
                {
                    ClearCursors();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update tracking element time");
                ClearCursors();
            }
        }

        #region Cleanup

        /// <summary>
        /// The disposed flag makes a second Unloaded a no-op. The element's own OnClosed binding is
        /// removed before TrackingElementClosed is raised, so that handler is no longer bound when
        /// its Focus goes out to the other elements.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                UI.RemoveApplicationCommandBinding(NormevexCommands.ClearTrackingElements, ClearTrackingElements);
                UI.RemoveApplicationCommandBinding(TrackingElementClosed, OnClosed);
                UI.RaiseCommandHandlers(TrackingElementClosed, Focus);

                if(AllowSetCursorCommand)
                    UI.RemoveApplicationCommandBinding(DisplayCommands.SetCursor, SetCursorContext);

                Loaded -= OnLoaded;
                Unloaded -= TrackingElement_Unloaded;

                // Trace collection handlers are unhooked before the subclass Cleanup runs, so
                // sample changes no longer request reloads.
                DetachTraces();
                Cleanup();
                if (poller != null)
                {
                    poller.Dispose();
                    poller = null;
                }

                // Drops this element's displays from the shared container so it does not keep
                // showing them.
                var container = Label as Container;
                if (container != null)
                {
                    container.Label = null;
                }

                ClearCursors();
            }
        }

        /// <summary>
        /// Unloading is treated as end of life: bindings and the poller are released here.
        /// </summary>
        private void TrackingElement_Unloaded(object sender, RoutedEventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Initialize runs in OnLoaded before InitializeLineSeries; Cleanup runs in Dispose after
        /// the traces are detached.
        /// </summary>
        protected abstract void Initialize();
        protected abstract void Cleanup();

        #endregion

        /// <summary>
        /// The poller loop is attached before Start, and Initialize comes before
        /// InitializeLineSeries, which must create LineSeries. Labels load at once only when
        /// UIBlocksToCompletion is set; otherwise the poller loads them. Every active cursor must
        /// be a SimpleCursor, or the casts below throw.
        /// </summary>
        public virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            poller.Loop(ProcessKeyboardInput);
            poller.Start();

            UI.AddApplicationCommandBinding(NormevexCommands.ClearTrackingElements, ClearTrackingElements);
            UI.AddApplicationCommandBinding(TrackingElementClosed, OnClosed);

            if (AllowSetCursorCommand)
                UI.AddApplicationCommandBinding(DisplayCommands.SetCursor, SetCursorContext);

            Initialize();
            InitializeLineSeries();
            labelsNeedLoading = true;
            if (CoreTaskExtensions.UIBlocksToCompletion)
                AddLabel();
            
            ActiveCursors = GetActiveCursors(Cursors);

            ActiveCursors.Each(c =>
                {
                    var cursor = (SimpleCursor) c;
                    cursor.RefreshAll = true;
                });

            ReloadCursors();
        }

        /// <summary>
        /// Returns a fixed list of the currently active cursors from the Cursors property.
        /// </summary>
        public virtual List<ICursorType> GetActiveCursors(ObservableCollection<ICursorType> cursors)
        {
            return Cursors.Where(x => x.IsActive).ToList();
        }

        /// <summary>
        /// RefreshAll is switched off for key moves, the reverse of OnLoaded. Only Left and Right
        /// are handled and marked Handled; Interlocked is used because the poller reads and resets
        /// moveCount from its own loop.
        /// </summary>
        protected void ChartKeyDown(object sender, KeyEventArgs e)
        {
            ActiveCursors.Each(c =>
            {
                var cursor = (SimpleCursor)c;
                cursor.RefreshAll = false;
            });

            if (e.Key == Key.Left)
            {
                e.Handled = true;
                Interlocked.Decrement(ref moveCount);
                ReloadCursors();
            }
            else if (e.Key == Key.Right)
            {
                e.Handled = true;
                Interlocked.Add(ref moveCount, 1);
                ReloadCursors();
            }
        }

        /// <summary>
        /// Asks each active cursor for its displays, passing the last-sample mode. A failing cursor
        /// is logged, and whatever was gathered before it is still returned.
        /// </summary>
        public virtual List<ChartValueDisplay> Refresh()
        {
            var displays = new List<ChartValueDisplay>();
            try
            {
                ActiveCursors.Each(c => displays.Append(c.Refresh(this, showLastSample)));
            }
            catch (Exception ex)
            {
                ex.Log("Failed to refresh cursors");
            }
            return displays;
        }

        /// <summary>
        /// A focus handed over by a closing element is adopted only if its trace is one of this
        /// chart's active traces; a reload follows either way.
        /// </summary>
        private void OnClosed(Guid ownerId, object context)
        {
            if(context is Tuple<Point, DataSample, Trace>)
            {
                var sentFocus = context as Tuple<Point, DataSample, Trace>;
                if(GetConfig().Any(t => t.Id == sentFocus.Item3.Id))
                {
                    Focus = sentFocus;
                }
            }
            ReloadCursors();
        }

        #region Cursor Handlers

        /// <summary>
        /// Handler for the application-wide clear command, gated by the volatile copy of
        /// AllowCursorClearingCommand.
        /// </summary>
        private void ClearTrackingElements(Guid ownerId, object context)
        {
            try
            {
                if (allowCursorClearingCommand)
                {
                    ClearCursors();
                }
            }
            
            catch (Exception ex)
            {
                ex.Log("Attempted Resource.ClearTrackingElements failed.");
            }
        }

        /// <summary>
        /// Returns early for a null value, a disabled element or a value equal to currentValue (its
        /// own echo from UpdateXValue). Last-sample mode only refreshes; doubles are matched
        /// through SyncPath and DateTimes through timestamps; other types are ignored. A failed
        /// match or an exception clears the labels.
        /// </summary>
        private static void OnXPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as BaseTrackingElement;
            try
            {
                if (e.NewValue.IsNull() 
                  || (element == null) 
                  || !element.cursorsEnabled
                  || (e.NewValue != null && element.currentValue != null && element.currentValue.Equals(e.NewValue)))
                    return;

                if(element.showLastSample)
                {
                    element.Refresh();
                }
                else if (e.NewValue is double)
                {
                    if (!element.UpdateCursorTo((double)e.NewValue, ds => (double)ds.GetValue(element.SyncPath), updateX: false))
                    {
                        element.ClearCursors();
                    }
                }
                else if (e.NewValue is DateTime)
                {
                    if (!element.UpdateCursorToTime((DateTime) e.NewValue, false))
                    {
                        element.ClearCursors();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update tracking element time");
                if (element != null)
                    element.ClearCursors();
            }
        }

        /// <summary>
        /// Searches on DateTime ticks from each sample's DateTime, whatever SyncPath is, so T is
        /// long and the long interpolation branch applies.
        /// </summary>
        private bool UpdateCursorToTime(object newValue, bool updateX = true, Trace inputTrace = null) 
        {
            return UpdateCursorTo(((DateTime) newValue).Ticks, ds => ds.DateTime.Ticks, updateX: updateX, inputTrace: inputTrace);
        }

        /// <summary>
        /// Returns false when the chart is hidden, cursors are disabled or no sample reaches the
        /// value. Otherwise the found sample is converted to screen coordinates with its own trace
        /// and drawn with search off, because the point is already exact.
        /// </summary>
        private bool UpdateCursorTo<T>(T newValue, Func<DataSample, T> find = null, bool updateX = true, Trace inputTrace = null) where T : IComparable<T> 
        {
            if (!IsChartVisible() || !cursorsEnabled || newValue == null)
                return false;

            var updated = false;
            var sample_trace = GetSample(newValue, find, inputTrace);
            var sample = sample_trace.Item1;

            if (sample != null) 
            {
                DrawFromPoint(ToScreenCoordinates(sample_trace.Item2, sample), updateX, false);
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Searches one trace when inputTrace is given, otherwise every active trace. It stops at
        /// the first trace where the value has both a following and a preceding sample; otherwise
        /// it moves on, and the trace returned is the last one examined. Types other than double,
        /// long and DateTime never interpolate or stop.
        /// </summary>
        private Tuple<DataSample, Trace> GetSample<T>(T newValue, Func<DataSample, T> find, Trace inputTrace = null) where T : IComparable<T>
        {
            DataSample sample = null;
            Trace trace = null;
            IEnumerable<Trace> config = inputTrace == null ? GetConfig() : new List<Trace> {inputTrace};
            foreach (var t in config)
            {
                trace = t;
                if (t != null && t.DataSamples != null)
                {
                    // Starts from the first sample at or after the requested value.
                    sample = t.DataSamples.FirstOrDefault(ds => ds != null && find(ds).CompareTo(newValue) >= 0);
                    // Null here means every sample lies below the value. A match on the very first
                    // sample has no predecessor and is left uninterpolated.
                    if (sample != null)
                    {
                        // The predecessor is the sample just before the match by reference; a null
                        // entry ends TakeWhile early, giving the last sample before that null.
                        var previousSample = t.DataSamples.TakeWhile(ds => ds != null && ds != sample).LastOrDefault(); 
                        if (previousSample.IsNull())
                        {

                            "Could not find previous sample".AtDebug();
                        }
                        else
                        {
                            if (
                                previousSample.IsNotNull() &&
                                typeof (T) == typeof (double))
                            {
                                // For keys 10 and 20 and a requested 14, the bracketing pair and
                                // all three numbers are handed to the interpolator, and its result
                                // replaces the matched sample.
                                sample = PointInterpolater.InterpolateSampleByRatio(previousSample, sample,
                                                                                    (double)(object)find(previousSample),
                                                                                    (double)(object)find(sample),
                                                                                    (double)(object)newValue);
                                break;
                            } 
                            if (
                               previousSample.IsNotNull() &&
                                typeof(T) == typeof(long))
                            {
                                   sample = PointInterpolater.InterpolateSampleByRatio(previousSample, sample,
                                                                                      (long)(object)find(previousSample),
                                                                                      (long)(object)find(sample),
                                                                                      (long)(object)newValue);
                                break;
                            }
                                 if (
                               previousSample.IsNotNull() &&
                                typeof(T) == typeof(DateTime))
                            {
                                   // DateTime keys are reduced to ticks so the same long-based
                                   // interpolation can be used.
                                   sample = PointInterpolater.InterpolateSampleByRatio(previousSample, sample,
                                                                                      ((DateTime)(object)find(previousSample)).Ticks,
                                                                                      ((DateTime)(object)find(sample)).Ticks,
                                                                                     ((DateTime)(object)newValue).Ticks);
                                break;
                            }
                        }
                    }
                }
            }

            return Tuple.Create(sample, trace);
        }
      
        /// <summary>
        /// Event-handler signature wrapper so ReloadCursors can be attached directly to events.
        /// </summary>
        protected void ReloadCursors(object sender, EventArgs e)
        {
            ReloadCursors();
        }

        /// <summary>
        /// Only marks a redraw for the poller, and only while the chart is visible; with default
        /// cursors shown it also refreshes the cursors immediately.
        /// </summary>
        protected virtual void ReloadCursors()
        {
            if (IsChartVisible())
            {
                reloadCursors = true;
                if (CursorViewModel.ShowDefaultCursors)
                    Refresh();
            }
        }

        /// <summary>
        /// A wheel zoom just consumes IsMouseWheeled. Any other zoom sets zoomProcessing, so the
        /// mouse-up that ends it does not place the cursor.
        /// </summary>
        protected void ChartZoomed(object sender, ChartZoomEventArgs e)
        {
            try
            {
                if (IsMouseWheeled)
                {
                    IsMouseWheeled = false;
                    return;
                }

                zoomProcessing = true;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to reposition");
            }
        }

        /// <summary>
        /// The point is only stored; the poller draws from it. zoomProcessing is reset on every
        /// mouse-up so it suppresses at most one.
        /// </summary>
        public void ChartMouseUp(Point point)
        {
            if (!zoomProcessing && cursorsEnabled)
            {
                ChartFocus();
                trackingMouseMove = point;
            }
            zoomProcessing = false;
        }

        /// <summary>
        /// Width changes of 5 or less, such as 800 to 803, are ignored, while 800 to 810 reloads;
        /// height changes never do.
        /// </summary>
        protected void Chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var size = e.NewSize;
            //Ignore small changes.
            if (Math.Abs(size.Width - e.PreviousSize.Width) > 5)
                ReloadCursors();
        }

        /// <summary>
        /// Rebuilds the trace map from the new series and defers label loading to the next poll.
        /// </summary>
        protected void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                DetachTraces();
                InitializeLineSeries();
                labelsNeedLoading = true;
            }
            catch (Exception ex)
            {
                ex.Log("Series changed failed");
            }
        }

        /// <summary>
        /// Unhooks each trace's sample handler before dropping the map, so old traces stop
        /// triggering reloads.
        /// </summary>
        private void DetachTraces()
        {
            if (LineSeries != null)
            {
                foreach (var ls in LineSeries)
                {
                    var trace = ls.Value.DataContext as Trace;
                    if (trace != null)
                        trace.DataSamples.CollectionChanged -= DataSamples_CollectionChanged;
                }
                LineSeries = null;
            }
        }

        /// <summary>
        /// The handler is removed before it is added so a trace is never subscribed twice; a second
        /// series for an already mapped trace Id is ignored.
        /// </summary>
        protected void AddLineSeries(Control series)
        {
            if (IsRealSeries(series))
            {
                var trace = series.DataContext as Trace;
                if (trace != null && !LineSeries.ContainsKey(trace.Id))
                {
                    trace.DataSamples.CollectionChanged -= DataSamples_CollectionChanged;
                    trace.DataSamples.CollectionChanged += DataSamples_CollectionChanged;
                    LineSeries.Add(trace.Id, series);
                }
            }
        }

        /// <summary>
        /// Any change to a tracked trace's samples schedules a cursor redraw.
        /// </summary>
        private void DataSamples_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ReloadCursors();
        }

        /// <summary>
        /// Does nothing while no focus exists unless forced. The work is posted through
        /// UI.BeginUpdate, so Focus is checked again inside. Container labels are hidden rather
        /// than removed, and currentValue is reset so the next X, even a repeated one, is
        /// processed.
        /// </summary>
        private void ClearCursors(bool forceClearing = false)
        {
            if (!LabelsAreShowing() && !forceClearing)
            {
                return;
            }

            UI.BeginUpdate(() =>
                               {
                                   currentValue = null;

                                   if(LabelsAreShowing())
                                   {
                                        labels = new List<ChartValueDisplay>();
                                        if (valueHost != null && valueHost.Content != null)
                                        {
                                            ((ManualObservableCollection<ChartValueDisplay>) valueHost.Content).Clear();
                                        }

                                        var container = Label as Container;
                                        if (container != null && container.Label != null)
                                        {
                                            foreach (var item in container.Label)
                                            {
                                                item.Visibility = Visibility.Hidden;
                                            }
                                        }
                                   }
                                   Focus = null;
                               });
        }

        /// <summary>
        /// Excludes fabricated traces, traces with no sample collection and those whose title
        /// contains UserEvents. Any exception is logged and yields an empty list, so callers never
        /// get null.
        /// </summary>
        protected IEnumerable<Control> ActiveLineSeries()
        {
            try
            {
                if (LineSeries == null)
                    return new List<Control>();
                return LineSeries.Values.Where(l =>
                 {
                     var trace = l.DataContext as Trace;
                     return trace != null && !trace.IsFabricated
                         && trace.DataSamples != null
                         && !trace.TraceTitle.Contains("UserEvents");
                 }).ToList();
            }
            catch (Exception ex)
            {
                ex.Log("active line series failed");
            }
            return new List<Control>();               
        }

        /// <summary>
        /// Container labels get only the IsLabel displays, ordered by trace SortKey. The value host
        /// is created once with all displays, and it stays hidden when no ValueDisplayTemplate is
        /// set.
        /// </summary>
        private void AddLabel()
        {
            labels = Refresh();

            var container = Label as Container;
            if (container != null)
            {
                    container.Label =
                        new ManualObservableCollection<ChartValueDisplay>(
                            labels.Where(l => l.IsLabel).OrderBy(v => v.Trace.SortKey));
                    SetIsLastBinding(container);
            }

            if (valueHost == null)
            {
                var host = new ContentControl{ Content = new ManualObservableCollection<ChartValueDisplay>(labels.OrderBy(v => v.Trace.SortKey)), ContentTemplate = ValueDisplayTemplate };
                if (ValueDisplayTemplate == null) { host.Visibility = Visibility.Hidden; }

                host.IsHitTestVisible = true;
                valueHost = host;
                valueHost.ClipToBounds = false;
                Children.Add(host);
            }
        }

        /// <summary>
        /// The poller's loop body. Each pending item is snapshotted and reset before its UI.Update,
        /// so each request is drawn once. The X value is written back only when arrow keys moved
        /// the cursor.
        /// </summary>
        private void ProcessKeyboardInput()
        {
            var local_move_count = moveCount;
            moveCount = 0;
            if (labelsNeedLoading)
            {
                UI.Update(()=>
                    {
                        if (DataContext != null)
                        {
                            AddLabel();
                            labelsNeedLoading = false;
                        }
                    });
            }

            if (reloadCursors)
            {
                reloadCursors = false;
                UI.Update(()=>RedrawCursor(local_move_count, false, local_move_count != 0));
            }

            // The point is copied into a local so the queued drawing uses this click even if
            // trackingMouseMove changes before it runs.
            var local_tracking_mouse_move = trackingMouseMove;
            trackingMouseMove = null;
            if (local_tracking_mouse_move != null)
            {
                UI.Update(() => DrawFromPoint(local_tracking_mouse_move.Value));                
            }
        }

        /// <summary>
        /// Priority order: last-sample modes first; then ShowOnChange re-seeking when there were no
        /// key moves; then key-driven movement of each active cursor, which needs an existing
        /// Focus. With none of these, nothing is drawn.
        /// </summary>
        private void RedrawCursor(int goLeft, bool redraw = false, bool update_x = true)
        {
            try
            {
                if (inRunningMan || showLastSample)
                {
                    SetCursorLastSample();
                }
                else if(showOnChange && goLeft == 0)
                {
                    var value = Focus != null ? Focus.Item2.GetValue(SyncPath) : X;
                    if (value is double)
                        UpdateCursorTo((double)value, ds => (double)ds.GetValue(SyncPath), updateX: false);
                    else if (value is DateTime)
                        UpdateCursorToTime((DateTime)value, updateX: false);
                }
                else if (Focus != null)
                {
                    var visuals = new List<ChartValueDisplay>();
                    foreach (var cur in ActiveCursors)
                    {
                        visuals.Append(CursorPressKey(cur, goLeft));
                    }
                    UpdateCursorLegends(visuals, update_x);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to move element");
            }
        }

        /// <summary>
        /// Each active cursor is refreshed in last-sample mode and the legends are updated without
        /// writing X back.
        /// </summary>
        private void SetCursorLastSample()
        {
            var visuals = new List<ChartValueDisplay>();
            ActiveCursors.Each(cur => visuals.Append(cur.Refresh(this, true)));
            UpdateCursorLegends(visuals, false);
        }

        /// <summary>
        /// Hook for subclasses to change how a cursor responds to a clicked screen point.
        /// </summary>
        protected virtual IEnumerable<ChartValueDisplay> CursorClick(ICursorType cursor, Point physical, bool search)
        {
            return cursor.Click(this, physical, search, UseVertical);
        }

        /// <summary>
        /// Hook for subclasses to change how a cursor moves by a net key count.
        /// </summary>
        protected virtual IEnumerable<ChartValueDisplay> CursorPressKey(ICursorType cursor, int goLeft)
        {
            return cursor.PressKey(this, goLeft);
        }

        /// <summary>
        /// A point with an X or Y of exactly 0, such as (0,120), is ignored; this also covers the
        /// empty points returned by the coordinate helpers. search is true for clicks and false
        /// when the point comes from an already found sample.
        /// </summary>
        public void DrawFromPoint(Point physical, bool updateX = true, bool search = true)
        {
            try
            {
                if (physical.X != 0 && physical.Y != 0)
                {
                    var visuals = new List<ChartValueDisplay>();
                    foreach (ICursorType cur in ActiveCursors)
                    {
                        visuals.Append(CursorClick(cur, physical, search));
                    }
                    UpdateCursorLegends(visuals, updateX);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Draw Elements");
            }            
        }

        /// <summary>
        /// While a Difference display is present the line with order 1 is the main one; otherwise
        /// order 0 is.
        /// </summary>
        protected virtual bool IsMainLine(IList<ChartValueDisplay> visuals, int x)
        {
           if( visuals.Any(c => c.CursorName == DifferenceCursorName))
           {
               return x == 1;
           }
           return x == 0;
        }

        /// <summary>
        /// The main visible label becomes Focus, or the selected line when ShowDifference is on;
        /// with no match, Focus and labels stay as they were. The subclass then finalizes the
        /// displays, the container labels are updated in place and the value host is cleared in
        /// last-sample mode or replaced.
        /// </summary>
        private void UpdateCursorLegends(IList<ChartValueDisplay> visuals, bool updateX)
        {
            var focusItem = visuals.FirstOrDefault(x => x.Sample != null && x.Visibility == Visibility.Visible 
                                                        && x.IsLabel && IsMainLine(visuals, x.Order));
            if (ShowDifference)
            {
                focusItem = 
                    visuals.FirstOrDefault(
                        x => x.Sample != null && x.Visibility == Visibility.Visible && x.IsLabel && x.IsLineSelected);
            }

            if (focusItem != null)
            {
                labels = visuals.ToList();
                // The trace is looked up among the active traces by Id, so it is null when the
                // display's trace is no longer charted.
                Trace focusTrace = GetConfig().FirstOrDefault(x => x.Id == focusItem.Trace.Id);
                Focus = Tuple.Create(focusItem.Point, focusItem.Sample, focusTrace);
                if (updateX)
                {
                    UpdateXValue();
                }
            }

            FinalizeDisplay(visuals);

            var container = Label as Container;
            if(container != null)
            {
                var aux = visuals.Where(x => x.IsLabel).ToList();

                if (container.Label != null)
                {
                    container.Label.Update(aux.OrderBy(v => v.Trace.SortKey));
                    container.UpdateAuxInfo();
                }
                else
                {
                    container.Label = new ManualObservableCollection<ChartValueDisplay>(aux.OrderBy(v => v.Trace.SortKey));
                }

                SetIsLastBinding(container);
            }

            if(valueHost != null)
            {
                var collection = valueHost.Content as ManualObservableCollection<ChartValueDisplay>;
                if(collection != null)
                {
                    if (showLastSample)
                        collection.Clear();
                    else
                        collection.ReplaceRange(visuals);
                }
                else
                {
                    valueHost.Content =
                        new ManualObservableCollection<ChartValueDisplay>(visuals.OrderBy(v => v.Trace.SortKey));
                }
            }
        }

        /// <summary>
        /// Only the final item gets IsLast = true, after all are reset; an empty collection is left
        /// untouched.
        /// </summary>
        private static void SetIsLastBinding(Container container)
        {
            if(container.Label.Count > 0)
            {
                container.Label.Each(item => item.IsLast = false);
                (container.Label.Last()).IsLast = true;
            }
        }

        #endregion

        /// <summary>
        /// A non-null Focus is the only signal that labels are on screen.
        /// </summary>
        private bool LabelsAreShowing()
        {
            return Focus != null;
        }

        /// <summary>
        /// Default does nothing; subclasses may override it.
        /// </summary>
        public virtual void SetVisible(string name)
        {
        }

        /// <summary>
        /// Subclass contract: visibility gates every cursor update, and FinalizeDisplay runs on
        /// each legend update before the labels are published.
        /// </summary>
        protected abstract bool IsChartVisible();
        protected abstract void ChartFocus();
        protected abstract void InitializeLineSeries();
        protected abstract bool IsRealSeries(Control control);
        protected abstract void FinalizeDisplay(IEnumerable<ChartValueDisplay> displays);

        #region ICursorHost Members

        public Point ToScreenCoordinates(Trace trace, double x, double y)
        {
            return ToPhysicalPoint(trace, new Point(x, y));
        }

        public abstract Point ToPhysicalPoint(Trace trace, Point logical);

        /// <summary>
        /// Returns (0,0) for a trace that is not mapped; the mapped control must be a DataSeries
        /// for the conversion, and LineSeries must not be null.
        /// </summary>
        public Point ToLogicalPoint(Trace trace, Point physical)
        {
            Control lineSeries = null;
            if (LineSeries.TryGetValue(trace.Id, out lineSeries))
            {
                return (lineSeries as DataSeries).ConvertPhysicalToLogicalPoint(physical);
            }
            return new Point();
        }

        public Point ToLogicalCoordinates(Trace trace, double x, double y)
        {
            return ToLogicalPoint(trace, new Point(x, y));
        }

        /// <summary>
        /// The sample's logical point is built from the trace's XPath and YValue, then mapped to
        /// the screen by the subclass.
        /// </summary>
        public Point ToScreenCoordinates(Trace trace, DataSample sample)
        {
            return ToPhysicalPoint(trace, SamplesLogicalPoint(trace, sample));
        }

        /// <summary>
        /// Maps the point through the series control's trace rather than the trace passed in.
        /// </summary>
        public Point ToScreenCoordinates(Trace trace, DataSample sample, Control seriesControl)
        {
            var logical = SamplesLogicalPoint(trace, sample);
            return ToScreenCoordinates(seriesControl, logical.X, logical.Y);
        }

        /// <summary>
        /// The series control's DataContext is its trace (see GetConfig).
        /// </summary>
        public Point ToScreenCoordinates(Control seriesControl, double x, double y)
        {
            // A null control or a non-Trace DataContext gives (0,0), which DrawFromPoint then
            // ignores.
            var trace = seriesControl == null ? null : seriesControl.DataContext as Trace;
            return trace == null ? new Point() : ToPhysicalPoint(trace, new Point(x, y));
        }

        /// <summary>
        /// Null for a null trace, an uninitialized map or an unmapped trace Id.
        /// </summary>
        public Control GetSeriesControl(Trace trace)
        {
            Control control;
            return trace != null && LineSeries != null && LineSeries.TryGetValue(trace.Id, out control) ? control : null;
        }

        /// <summary>
        /// Only series controls that are DataSeries are returned; the list is a copy.
        /// </summary>
        public List<DataSeries> GetSeries()
        {
            return LineSeries == null ? new List<DataSeries>() : LineSeries.Values.OfType<DataSeries>().ToList();
        }

        /// <summary>
        /// A sample the cursors are pinned to; null lets them follow the pointer.
        /// </summary>
        public DataSample SetCursorSample { get; set; }

        /// <summary>
        /// The new value is stored in currentValue before X is set on the UI thread, so
        /// OnXPropertyChanged sees X equal to currentValue and does not move the cursor again.
        /// </summary>
        private void UpdateXValue()
        {
            if(Focus !=null && Focus.Item2 != null)
            {
                if ((currentValue == null || currentValue != Focus.Item2.GetValue(SyncPath)))
                {
                    currentValue = Focus.Item2.GetValue(SyncPath);
                    UI.Update(() => X = currentValue);
                }
            }
        }

        protected abstract double YValue(Trace trace, DataSample found);
        protected abstract double XValue(string path, DataSample found);

        /// <summary>
        /// A DateTime X is converted to its tick count as a double; any other X value must be a
        /// boxed double, or the cast throws.
        /// </summary>
        public virtual Point SamplesLogicalPoint(Trace trace, DataSample dataSample)
        {
            var xValue = dataSample.GetValue(trace.XPath);
            var x = xValue is DateTime ? ((DateTime)xValue).Ticks : (double)xValue;
            var y = YValue(trace, dataSample);

            return new Point(x, y);
        }

        #endregion

        /// <summary>
        /// Checks the starting object itself first, then walks up the visual parents, returning
        /// null past the root.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject from) where T : class
        {
            if (from == null) { return null; }

            var candidate = from as T;

            return candidate ?? FindAncestor<T>(VisualTreeHelper.GetParent(from));
        }

        /// <summary>
        /// Returns one display per cursor name, type, order and trace, shared through the static
        /// cache. A new entry first reuses a matching display already in the container; otherwise
        /// it is created with the sample at CursorViewModel.SyncTime, and its trace is subscribed
        /// for AssetPath changes.
        /// </summary>
        public virtual ChartValueDisplay GetLabel(Trace trace, string cursorName, Guid type, int order)
        {
            var mustShow = ActiveCursors.Any(cursor => cursor.Name == cursorName);

            var label = LabelCache.Check(cursorName + type + order, trace.Id.ToString(),
                                         name =>
                                             {
                                                 var container = Label as Container;
                                                 if (container != null && container.Label != null)
                                                 {
                                                     var control = container.Label.FirstOrDefault(x => x.CursorName == cursorName
                                                                       && x.TypeId == type
                                                                       && x.Order == order
                                                                       && x.Trace.Id == trace.Id);
                                                     if (control != null)
                                                         return control;
                                                 }

                                                 DataSample sample = null;
                                                 if (CursorViewModel.ShowDefaultCursors || mustShow)
                                                     sample = GetSample(CursorViewModel.SyncTime, ds => ds.DateTime, trace).Item1;

                                                 if (trace.IsNotNull()) trace.PropertyChanged += Trace_PropertyChanged;
                                                 return new ChartValueDisplay
                                                 {
                                                     Id = Guid.NewGuid(),
                                                     Trace = trace,
                                                     Order = order,
                                                     SidebandNumber = order,
                                                     CursorName = cursorName,
                                                     TypeId = type,
                                                     HasSpeed = trace.HasSpeed,

                                                     Visibility = sample != null ? Visibility.Visible : Visibility.Collapsed,
                                                     Sample = sample
                                                 };
                                             });

            // A cached label without a sample gets one once samples exist. When default cursors
            // are off, a label that already has a sample is hidden even for an active cursor.
            if (label.Sample == null && trace.DataSamples.Count > 0 && (CursorViewModel.ShowDefaultCursors || mustShow))
            {
                label.Sample = GetSample(CursorViewModel.SyncTime, ds => ds.DateTime, trace).Item1;
                label.Visibility = label.Sample != null ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (!CursorViewModel.ShowDefaultCursors)
                label.Visibility = Visibility.Hidden;

            // Trace and brush are reassigned on every call because a cached display may come from
            // an earlier instance of the trace.
            label.Trace = trace;
            label.Brush = trace.Brush;
            return label;
        }

        /// <summary>
        /// Static handler, so one subscription per cached trace is enough to invalidate labels for
        /// every element.
        /// </summary>
        private static void Trace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AssetPath")
            {
                ClearCursorCache();
            }
        }

        /// <summary>
        /// Clear cache that may have become invalid.
        /// </summary>
        public static void ClearCursorCache()
        {
            // Unsubscribes each cached trace before clearing, mirroring the subscription made when
            // GetLabel creates a display.
            foreach (var cache in LabelCache.Items)
            {
                if (cache.Trace.IsNotNull())
                    cache.Trace.PropertyChanged -= Trace_PropertyChanged;
            }
            LabelCache.Clear();
        }

        /// <summary>
        /// The active traces, taken from the DataContext of each active series control.
        /// </summary>
        public IEnumerable<Trace> GetConfig()
        {
            var lines = ActiveLineSeries();
            if (lines.Any())
                return lines.Where(x => x.DataContext is Trace)
                    .Select(x => x.DataContext as Trace);

            return new List<Trace>();
        }

        /// <summary>
        /// A non-empty AlternateYPath applies to every trace; otherwise each trace keeps its own
        /// YPath.
        /// </summary>
        public string GetYPath(Trace trace)
        {
            if (!string.IsNullOrEmpty(AlternateYPath))
            {
                return AlternateYPath;
            }

            return trace.YPath;
        }
    }
}
