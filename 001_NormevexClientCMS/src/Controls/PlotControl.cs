/*
 * A WPF chart that turns the traces of a Container set as its DataContext into chart series, and
 * keeps the series in step as the container changes. When DataContext changes, OnPropertyChanged
 * first tears down the old container's series, axes and event handlers, then subscribes to the new
 * container, its Traces collection and each trace, and builds series for every trace. Later
 * collection and property notifications add, remove or rebuild series one trace at a time. With
 * HasMultipleYAxis set, each trace is filed into an AxisRange by its scale title: the first
 * becomes YPrimaryRange, drawn on YAxis, and the others go into Ranges with a matching entry in
 * AlternativeYAxes. When IsCompressorMap is set, the control listens to the Application store
 * while loaded and rebuilds the operating point series whenever its scan time changes.
 */
using Normevex.CoreDisplay.Controls.Automation;
using Normevex.Client.CMS.Converters;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Mindscape.WpfElements.Charting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Container = Normevex.Core.Domain.CMS.Container;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    ///     Control that plots the traces found in the dataContext container.
    ///     Should be no code to take what is bound to data context and configure the chart.
    ///     After construction the Container object (bound to datacontext) should have the traces setup
    /// </summary>
    public class PlotControl : Chart
    {
        /// <summary>
        /// Defaults to false. A change is pushed only onto YPrimaryRange, and
        /// OnYPrimaryRangeChanged copies it again whenever a new primary range is assigned, so the
        /// flag survives promotion in DeleteRanges.
        /// </summary>
        public static readonly DependencyProperty PadAxisScalesProperty =
            DependencyProperty.Register("PadAxisScales", typeof(bool), typeof(PlotControl),
                new PropertyMetadata(false, OnPadAxisScalesPropertyChanged));

        /// <summary>
        /// Static, so one list is shared by every PlotControl instance. A unit listed here never
        /// becomes the primary axis in AddAlternateYAxes or DeleteRanges, and CreateAlternateYAxes
        /// marks its range IsHidden.
        /// </summary>
        private static readonly List<Guid> HiddenUnitsIds = new List<Guid>();

        /// <summary>
        /// The Traces collection that currently has OnChartTracesCollectionChanged attached. It is
        /// kept so that when Container.Traces is replaced, the handler can be detached from the
        /// previous collection before attaching to the new one.
        /// </summary>
        private INotifyCollectionChanged hookedTraces;

        /// <summary>
        ///     What scan time the compressor map should use
        /// </summary>
        public CompressorMapScanTime ScanTime { get; set; } = CompressorMapScanTime.OneSecond;

        public bool PadAxisScales
        {
            get { return (bool)GetValue(PadAxisScalesProperty); }
            set { SetValue(PadAxisScalesProperty, value); }
        }

        /// <summary>
        /// Only the primary range receives the flag; ranges already in Ranges are not touched. The
        /// pattern match skips any new value that is not a bool.
        /// </summary>
        private static void OnPadAxisScalesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is bool pad)
            {
                pc.YPrimaryRange.PadAxisScales = pad;
            }
        }

        /// <summary>
        /// Read by the two preview mouse handlers, which swallow wheel input and left-button drags
        /// before the chart base class handles them.
        /// </summary>
        public static readonly DependencyProperty SuppressZoomingProperty = DependencyProperty.Register(
            "SuppressZooming", typeof(bool), typeof(PlotControl), new PropertyMetadata(false));

        public bool SuppressZooming
        {
            get { return (bool)GetValue(SuppressZoomingProperty); }
            set { SetValue(SuppressZoomingProperty, value); }
        }

        public Style SymbolStyle
        {
            get { return (Style)GetValue(SymbolStyleProperty); }
            set { SetValue(SymbolStyleProperty, value); }
        }

        /// <summary>
        /// The change callback applies the value to the primary range and to every range already in
        /// Ranges. Ranges created later in CreateAlternateYAxes and DeleteRanges copy the value in
        /// effect when they are built.
        /// </summary>
        public bool AlwaysAutoScale
        {
            get { return (bool)GetValue(AlwaysAutoScaleProperty); }
            set { SetValue(AlwaysAutoScaleProperty, value); }
        }

        /// <summary>
        ///     Prevents autoscaling from exceeding the minimum value of the axis scale type data range
        /// </summary>
        public bool CapXScaleAtDataRangeMinMax
        {
            get { return (bool)GetValue(CapXScaleAtDataRangeMinMaxProperty); }
            set { SetValue(CapXScaleAtDataRangeMinMaxProperty, value); }
        }

        // Using a DependencyProperty as the backing store for CapXScaleAtDataRangeMinMax.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CapXScaleAtDataRangeMinMaxProperty =
            DependencyProperty.Register("CapXScaleAtDataRangeMinMax", typeof(bool), typeof(PlotControl),
                new PropertyMetadata(OnCapXScaleAtDataRangeMinMax));

        /// <summary>
        /// As with PadAxisScales, only YPrimaryRange is updated. Alternate ranges and any primary
        /// assigned later do not receive this value from here.
        /// </summary>
        private static void OnCapXScaleAtDataRangeMinMax(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is bool capped)
            {
                pc.YPrimaryRange.CapXScaleAtDataRangeMinMax = capped;
            }
        }

        private static void OnAlwaysAutoScale(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is bool alwaysAuto)
            {
                pc.YPrimaryRange.AlwaysAutoScale = alwaysAuto;
                // Ranges added after this point take AlwaysAutoScale at construction, so the
                // primary and all alternates end up with the same setting.
                pc.Ranges.Each(r => r.AlwaysAutoScale = alwaysAuto);
            }
        }

        /// <summary>
        /// Holds the alternate (non-primary) ranges only. Each title appears once, and
        /// AlternativeYAxes holds an axis with the same Title, which is the only link DeleteRanges
        /// uses to remove the pair together.
        /// </summary>
        public ObservableCollection<AxisRange> Ranges
        {
            get { return (ObservableCollection<AxisRange>)GetValue(RangesProperty); }
            set { SetValue(RangesProperty, value); }
        }

        // Using a DependencyProperty as the backing store for YPrimaryRange.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty YPrimaryRangeProperty =
            DependencyProperty.Register("YPrimaryRange", typeof(AxisRange), typeof(PlotControl),
                new PropertyMetadata(OnYPrimaryRangeChanged));

        /// <summary>
        /// Runs for the constructor's initial range and for each promotion in DeleteRanges. Of the
        /// control's flags, only PadAxisScales is copied onto the new range.
        /// </summary>
        private static void OnYPrimaryRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is AxisRange)
            {
                pc.YPrimaryRange.PadAxisScales = pc.PadAxisScales;
            }
        }

        public AxisRange YPrimaryRange
        {
            get { return (AxisRange)GetValue(YPrimaryRangeProperty); }
            set { SetValue(YPrimaryRangeProperty, value); }
        }

        /// <summary>
        /// A plain CLR property, not a dependency property. It is read when series are built on a
        /// DataContext change, so it must be set before DataContext is assigned. Changing it
        /// afterwards does not re-lay out series that already exist.
        /// </summary>
        public bool HasMultipleYAxis { get; set; }

        // Using a DependencyProperty as the backing store for Ranges.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RangesProperty =
            DependencyProperty.Register("Ranges", typeof(ObservableCollection<AxisRange>), typeof(PlotControl));

        /// <summary>
        /// Ranges and YPrimaryRange are set per instance with SetValue, so each control gets its
        /// own collection and range rather than a shared metadata default.
        /// </summary>
        public PlotControl()
        {
            SetValue(RangesProperty, new ObservableCollection<AxisRange>());
            // Assigning the range here raises OnYPrimaryRangeChanged, which copies the default
            // PadAxisScales of false onto it.
            SetValue(YPrimaryRangeProperty, new AxisRange());
            Focusable = true;

            // We need the geometry to extend past the bounding box of the chart
            ClipToBounds = false;

            // Loaded and Unloaded form a pair: for compressor maps, the store handler is attached
            // on load and detached on unload.
            Unloaded += OnPlotControlUnloaded;
            Loaded += OnPlotControlLoaded;
            PreviewMouseMove += OnPlotControlPreviewMouseMove;
            PreviewMouseWheel += OnPlotControlPreviewMouseWheel;
        }

        /// <summary>
        /// Returning null turns off layout clipping. Together with ClipToBounds false, this lets
        /// drawn geometry extend past the chart's bounding box.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }

        /// <summary>
        /// Marking the tunneling preview event handled also stops the bubbling MouseWheel, so the
        /// chart never sees the wheel and cannot zoom with it.
        /// </summary>
        private void OnPlotControlPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (SuppressZooming)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only moves made with the left button held are swallowed, so hover behaviour still works
        /// while drag zooming is blocked.
        /// </summary>
        private void OnPlotControlPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (SuppressZooming && System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Setting DataContext to null raises OnPropertyChanged with the old container as OldValue.
        /// That runs Cleanup, which removes every series and multi-axis state and detaches the
        /// container, collection and trace handlers.
        /// </summary>
        private void OnPlotControlUnloaded(object sender, RoutedEventArgs e)
        {
            Log.AtDebug("Plot control nulling data context");
            var container = DataContext as Container;
            DataContext = null;
            BindingOperations.ClearAllBindings(XAxis);

            if (container != null)
            {
                // A container with no parent counts as not full screen, so its trace samples are
                // released. Samples are kept only when the parent is in full screen mode.
                if (container.Parent == null || !container.Parent.IsFullScreen)
                {
                    foreach (var trace in container.Traces)
                    {
                        trace.DataSamples = null;
                    }
                }
            }

            // This mirrors the subscription in OnPlotControlLoaded. IsCompressorMap must not
            // change between Loaded and Unloaded, or the handler stays attached, or this removal
            // does nothing.
            if (IsCompressorMap) Core.Client.Helpers.All.AllStores[Stores.Application].Updated -= OnUpdatedEditStore;
        }

        public bool IsCompressorMap { get; set; }

        /// <summary>
        /// The plots (and their scan times) are in the client's plots store, Application.
        /// </summary>
        private void OnPlotControlLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is attached only while the control is loaded, so a control that is no
            // longer loaded receives no store updates.
            if (IsCompressorMap) Core.Client.Helpers.All.AllStores[Stores.Application].Updated += OnUpdatedEditStore;
        }

        /// <summary>
        /// Listens for Plot (CompressorMap) `CompressorMapScanTime` to be stored and sets plot ScanTime accordingly
        /// </summary>
        private void OnUpdatedEditStore(IEnumerable<Record> updatedRecords)
        {
            // The work runs inside UI.Update because it reads DataContext and modifies Series.
            Normevex.Core.Client.UI.Update(() =>
            {
                var container = DataContext as Container;
                if (container == null)
                    return;

                // Only the first Plot record whose Id equals the container's PlotId is used.
                // Updates for other plots return here.
                var plot = updatedRecords.OfType<Plot>().FirstOrDefault(x => x.Id == container.PlotId);
                if (plot == null)
                    return;

                // An unchanged scan time returns early, so saving a plot without changing its scan
                // time does not rebuild any series.
                if (plot.CompressorMapScanTime == ScanTime)
                    return;
                ScanTime = plot.CompressorMapScanTime;
                Log.AtDebug($"Read CompressorMapScanTime {plot.CompressorMapScanTime} from edit store");

                // The trace is found by the exact name "Operating Point". It must be deleted and
                // created again because OperatingPointSeries copies ScanTime as an int only when
                // it is constructed.
                var operatingPointTrace = container.Traces.FirstOrDefault(t => t.Name == "Operating Point");
                if (operatingPointTrace == null)
                {
                    Log.AtError("Operating Point trace not found!");
                    return;
                }
                // DeleteMindscapeSeries removes every series bound to this trace's Id.
                // CreateMindscapeSeries then builds the full set again, including its companion
                // dot series.
                DeleteMindscapeSeries(operatingPointTrace);
                CreateMindscapeSeries(operatingPointTrace);
            });
        }

        /// <summary>
        /// Called from OnPropertyChanged for the outgoing container. It runs before the new
        /// container's series are built, so old and new series never mix.
        /// </summary>
        private void Cleanup(Container container)
        {
            Log.AtDebug("Cleaning up plot control");
            CleanupSeries();

            if (HasMultipleYAxis)
            {
                ClearMultipleAxis();
            }

            if (container != null)
            {
                container.PropertyChanged -= OnChartDataPropertyChanged;
            }
        }

        /// <summary>
        /// YPrimaryRange is emptied but kept as the same object, so the next container reuses it.
        /// Its NoTraces state decides which trace AddAlternateYAxes promotes next.
        /// </summary>
        protected void ClearMultipleAxis()
        {
            BindingOperations.ClearAllBindings(YAxis);
            // Only the axes' bindings are cleared; those on the control itself (its DataContext
            // and options) stay.
            AlternativeYAxes?.Each(BindingOperations.ClearAllBindings);
            // Each range is cleared before the collection is emptied, so ranges that outlive this
            // call no longer hold traces.
            Ranges.Each(r => { r.Clear(); });
            Ranges.Clear();
            YPrimaryRange?.Clear();
            AlternativeYAxes?.Clear();
        }

        /// <summary>
        /// ItemsSource bindings are cleared before Series.Clear, so removed series stop referring
        /// to the traces' sample collections. Order yields only series whose DataContext is a
        /// Trace, so any other series is removed without being unbound.
        /// </summary>
        private void CleanupSeries()
        {
            Normevex.Core.Client.UI.Update(() =>
            {
                foreach (var series in Order(Series))
                {
                    BindingOperations.ClearBinding(series, DataSeries.ItemsSourceProperty);
                }

                Series.Clear();
            });
        }

        /// <summary>
        /// The metadata gives no default, so the bool defaults to false. The callback is
        /// OnAlwaysAutoScale.
        /// </summary>
        public static readonly DependencyProperty AlwaysAutoScaleProperty =
            DependencyProperty.Register("AlwaysAutoScale", typeof(bool), typeof(PlotControl),
                new PropertyMetadata(OnAlwaysAutoScale));

        /// <summary>
        /// Dot, Samples and Actual scatter series bind their SymbolStyle to this property, so
        /// changing it restyles all of those series at once.
        /// </summary>
        public static readonly DependencyProperty SymbolStyleProperty =
            DependencyProperty.Register("SymbolStyle", typeof(Style), typeof(PlotControl));

        /// <summary>
        /// The alternate y path is a path that is instead used for the Y axis display drawing.
        /// Intended for using a different path for the y axis drawing than the samples object
        /// </summary>
        public string AlternateYPath
        {
            get { return (string)GetValue(AlternateYPathProperty); }
            set { SetValue(AlternateYPathProperty, value); }
        }

        // Using a DependencyProperty as the backing store for AlternateYPath.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AlternateYPathProperty =
            DependencyProperty.Register(
                "AlternateYPath", typeof(string), typeof(PlotControl),
                new PropertyMetadata(OnAlternatePathChanged));

        /// <summary>
        /// Rewrites the YBinding of every existing series when the path changes. If the path is set
        /// to null or empty, existing series keep whatever binding they have. Only series created
        /// later fall back to the trace's own YPath.
        /// </summary>
        private static void OnAlternatePathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var plotControl = sender as PlotControl;
            if (plotControl == null)
                return;

            // Failures while rebinding are logged and swallowed, so a bad path cannot escape a
            // property setter.
            try
            {
                var path = plotControl.AlternateYPath;
                if (!String.IsNullOrEmpty(path))
                {
                    foreach (var dataSeries in plotControl.Series)
                    {
                        dataSeries.YBinding = new Binding(path);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("alternate changed");
            }
        }

        /// <summary>
        /// Called for every dependency property change on the control. Base handling runs first,
        /// then any change whose old value was a Container is torn down, which in practice means
        /// DataContext.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                base.OnPropertyChanged(e);

                // Example: switching DataContext from container A to container B removes A's
                // series and axes and detaches A's handlers here, before B is hooked below.
                if (e.OldValue is Container oldContainer)
                {
                    Log.AtDebug("Cleaning up old data context");
                    Cleanup(oldContainer);
                    oldContainer.PropertyChanged -= OnChartDataPropertyChanged;

                    if (oldContainer.Traces != null)
                    {
                        oldContainer.Traces.CollectionChanged -= OnChartTracesCollectionChanged;
                        oldContainer.Traces.Each(t => t.PropertyChanged -= OnTracePropertyChanged);
                    }
                }

                // Subscription happens only for DataContext. A non-Container context is left
                // unplotted, after any old container has been cleaned up.
                if (e.Property.Name == "DataContext")
                {
                    if (DataContext is Container container)
                    {
                        container.PropertyChanged += OnChartDataPropertyChanged;

                        if (container.Traces != null)
                        {
                            container.Traces.CollectionChanged += OnChartTracesCollectionChanged;
                            // Recorded so OnChartDataPropertyChanged can detach from this exact
                            // collection if Container.Traces is replaced later.
                            hookedTraces = container.Traces;

                            // Primary traces come first (true sorts above false when descending),
                            // then SortKey ascending, so a primary trace claims the empty
                            // YPrimaryRange. Example: A (not primary, SortKey 1) and B (primary,
                            // SortKey 2) are built as B, then A.
                            foreach (var trace in container.Traces
                                                           .OrderByDescending(t => t.IsPrimary)
                                                           .ThenBy(t => t.SortKey))
                            {
                                CreateMindscapeSeries(trace);
                                trace.PropertyChanged += OnTracePropertyChanged;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged, not rethrown. A failing trace stops the loop, so traces
                // after it get no series, but the property change itself completes.
                exception.Log("Plot Control Property changed..");
            }
        }

        /// <summary>
        /// Only AssetPath changes are handled, by rebuilding the tooltip on the first series whose
        /// DataContext trace has this trace's Id.
        /// </summary>
        protected virtual void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var trace = sender as Trace;
            if (trace == null) return;

            if (e.PropertyName == "AssetPath")
            {
                Normevex.Core.Client.UI.Update(() =>
                {
                    var series = Series.Where(ser => ser.DataContext is Trace)
                                    .FirstOrDefault(ser => ((Trace)ser.DataContext).Id == trace.Id);
                    if (series != null)
                        SetupToolTipBinding(series, trace);
                });
            }
        }

        private void OnChartDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Replacing the whole Traces collection rebuilds every series. CollectionChanged
                // moves from the old collection to the new one.
                if (e.PropertyName == "Traces")
                {
                    if (!(sender is Container container))
                    {
                        return;
                    }

                    if (hookedTraces != null)
                    {
                        hookedTraces.CollectionChanged -= OnChartTracesCollectionChanged;
                    }

                    hookedTraces = container.Traces;
                    if (hookedTraces != null)
                    {
                        hookedTraces.CollectionChanged += OnChartTracesCollectionChanged;
                    }

                    CleanupSeries();

                    // Series are rebuilt in collection order here, not in the primary-first order
                    // used when DataContext is set.
                    foreach (var trace in container.Traces)
                    {
                        CreateMindscapeSeries(trace);
                    }
                }
                else if (e.PropertyName == "AutoScalingY")
                {
                    // Recomputes the primary range and every alternate range when the container's
                    // Y autoscaling setting changes.
                    YPrimaryRange?.UpdateRanges();
                    Ranges.Each(r => { r.UpdateRanges(); });
                }
            }
            catch (Exception exception)
            {
                exception.Log("property changed failed");
            }
        }

        protected virtual void OnChartTracesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                Normevex.Core.Log.It("Plot Control Collection Changed", () =>
                {
                    // A Reset event carries no OldItems, so the affected traces are recovered from
                    // the series' DataContexts. Distinct is needed because each trace owns several
                    // series, and ToList takes a snapshot because DeleteMindscapeSeries removes
                    // items from Series.
                    if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        foreach (var trace in Series.Select(s => s.DataContext).OfType<Trace>().Distinct().ToList())
                        {
                            DeleteMindscapeSeries(trace);
                            trace.PropertyChanged -= OnTracePropertyChanged;
                        }
                    }

                    // Replace and Move events carry both OldItems and NewItems, so the trace's
                    // series are deleted here and created again below.
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            DeleteMindscapeSeries(item as Trace);
                            if (item is Trace oldTrace) oldTrace.PropertyChanged -= OnTracePropertyChanged;
                        }
                    }

                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            // New series are appended through SetupBindings, so an insert at any
                            // index still puts its series at the end of Series.
                            CreateMindscapeSeries(item as Trace);
                            if (item is Trace newTrace) newTrace.PropertyChanged += OnTracePropertyChanged;
                        }
                    }
                }, 0);
            }
            catch (Exception exception)
            {
                exception.Log("Traces collection changed");
            }
        }

        protected Style GetLineStyle()
        {
            // TryFindResource returns null when the key is missing, so line series then get no
            // style instead of throwing.
            return (Style)TryFindResource("TraceLineStyle");
        }

        protected Style GetLineStyle(string traceName)
        {
            // A plain, case-sensitive substring test. For example, "Stage 1 Performance Curve"
            // gets PerformanceCurveStyle, while "stage 1 performance curve" gets the default trace
            // style.
            if (traceName.Contains("Performance Curve")) //make thicker line style for performance curves
            {
                return (Style)TryFindResource("PerformanceCurveStyle");
            }

            return GetLineStyle();
        }

        protected void DeleteMindscapeSeries(Trace trace)
        {
            // Series are matched by the Id of the Trace in their DataContext, which SetupBindings
            // sets. ToList copies the matches first because removing them while enumerating Series
            // would throw.
            var toBeDeleted = Order(Series.Where(s =>
                                               {
                                                   var t = s.DataContext as Trace;
                                                   return t != null && t.Id == trace.Id;
                                               })).ToList();
            toBeDeleted.Each(s => { Series.Remove(s); });

            Log.AtDebug("Deleting alt axis");
            // Ranges are handled after the series are gone, so no remaining series points at an
            // axis that is about to be removed.
            DeleteRanges(trace);
        }

        /// <summary>
        /// Does nothing unless HasMultipleYAxis is set. It removes the trace from every range,
        /// drops ranges that held it together with their axes, and promotes a replacement when the
        /// trace was on the primary range.
        /// </summary>
        protected virtual void DeleteRanges(Trace trace)
        {
            if (HasMultipleYAxis == false)
            {
                return;
            }

            var rangesWithTrace = new List<AxisRange>();

            foreach (var range in Ranges)
            {
                var removed = range.Remove(trace);
                if (removed)
                {
                    rangesWithTrace.Add(range);
                }
            }

            rangesWithTrace.Each(r =>
            {
                Ranges.Remove(r);
                // Alternate axes are found only by matching Title. If no axis has the range's
                // title, the range is still removed and the miss is logged.
                var axis = AlternativeYAxes.FirstOrDefault(x => x.Title == r.Title);

                if (axis != null)
                {
                    Log.AtDebug($"Removing Alt y axis {axis.Title}");
                    AlternativeYAxes.Remove(axis);
                }
                else
                {
                    Log.AtDebug($"Failed to remove alt y axis {r.Title}");
                }
            });

            // Only the primary range losing the trace triggers promotion. A trace that was never
            // on the primary range leaves YAxis untouched.
            if (YPrimaryRange != null && YPrimaryRange.Remove(trace) == true)
            {
                var newPrimary = new AxisRange { AlwaysAutoScale = AlwaysAutoScale };
                // Ranges is replaced with a sorted copy, so the Ranges property now refers to a
                // new collection instance. Example: with Temperature and Velocity ranges left,
                // Velocity sorts first and is promoted.
                Ranges = SortForPrimary(Ranges);

                // Ranges whose unit is hidden are skipped. If every range is hidden, or none
                // remain, the fresh empty range built above becomes the primary.
                var first = Ranges.FirstOrDefault(r => !HasHiddenUnit(r.Unit.Id));

                if (first != null)
                {
                    Log.AtDebug("Found axis for replacement of y primary");
                    newPrimary = first;
                    // The promoted range leaves Ranges, and its alternate axis is removed, because
                    // YAxis will draw it from now on.
                    Ranges.Remove(first);
                    var yAxis = AlternativeYAxes.FirstOrDefault(y => y.Title == newPrimary.Title);
                    if (yAxis != null)
                    {
                        Log.AtDebug("Removing alt y visual chart axis during primary replacement");
                        AlternativeYAxes.Remove(yAxis);
                    }
                }

                Log.AtDebug("Making new Y Axis Primary");
                YPrimaryRange = newPrimary;
                // The reversal is taken from the promoted range, not from the trace just removed.
                YPrimaryRange.IsReversed = first != null && first.IsReversed;
                // force is true so YAxis is rebound to the new primary's Minimum and Maximum even
                // when its reversal has not changed.
                HandleYAxisChangingStyles(newPrimary, true);
            }
        }

        /// <summary>
        /// The base version builds two series per trace: one in the trace's own LineStyle from
        /// DataSamples, then a Dot series from DotSamples. The line series is built first, so in
        /// multi-axis mode it creates the axis that the dot series refers to by title.
        /// </summary>
        protected virtual IList<DataSeries> CreateMindscapeSeries(Trace trace)
        {
            return new List<DataSeries>
                      {
                          CreateMindscapeSeries(trace, (LineStyle)trace.LineStyle),
                          CreateMindscapeSeries(trace, LineStyle.Dot)
                      };
        }

        /// <summary>
        /// Builds one series for a trace in the given style and registers it through SetupBindings.
        /// It returns null, and adds nothing, for styles it does not handle, for WindowedSamples
        /// without multiple axes, and when AddAlternateYAxes returns no range.
        /// </summary>
        protected DataSeries CreateMindscapeSeries(Trace trace, LineStyle lineStyle)
        {
            // A trace with zero colour and zero opacity is only logged. Building continues with
            // whatever brush the trace provides.
            if (trace == null || (trace.LineColor == 0 && trace.Opacity == 0))
            {
                Log.AtError("Plot control setting line series to a null color");
            }

            // The samples property the series binds to. Dot and Samples series switch it to
            // DotSamples; every other style uses DataSamples.
            string dataSource = nameof(Trace.DataSamples);
            var lineStyleResource = GetLineStyle(trace.NameId);
            DataSeries result = null;
            if (lineStyle == LineStyle.Line)
            {
                if (HasMultipleYAxis)
                {
                    // AddAlternateYAxes files the trace into the primary or an alternate range.
                    // The series reaches that axis only through YAxisTitle being equal to the
                    // range's Title.
                    var range = AddAlternateYAxes(trace);
                    if (range != null)
                    {
                        result = new LineSeries
                                    {
                                        SeriesBrush = trace.Brush,
                                        LineStyle = lineStyleResource,
                                        YAxisTitle = range.Title
                                    };
                    }
                }
                else
                {
                    result = new LineSeries
                                {
                                    SeriesBrush = trace.Brush,
                                    Title = trace.TraceTitle,
                                    LineStyle = lineStyleResource
                                };
                }
            }
            else if (lineStyle == LineStyle.Bar)
            {
                if (HasMultipleYAxis)
                {
                    var range = AddAlternateYAxes(trace);
                    if (range != null)
                    {
                        // FindResource throws when "BarStyle" is missing, unlike the
                        // TryFindResource calls used elsewhere, so that exception leaves this
                        // method. Bars use size 100 in multi-axis mode and 10 otherwise.
                        result = new ScatterSeries
                                    {
                                        SeriesBrush = trace.Brush,
                                        SymbolSize = 100,
                                        SymbolStyle = (Style)FindResource("BarStyle"),
                                        YAxisTitle = range.Title,
                                        Opacity = 1.0
                                    };
                    }
                }
                else
                {
                    result = new ScatterSeries { SeriesBrush = trace.Brush, SymbolSize = 10, SymbolStyle = (Style)FindResource("BarStyle") };
                }
            }
            else if (lineStyle == LineStyle.Dot)
            {
                // The dot series never calls AddAlternateYAxes. It only copies the trace's title,
                // so in multi-axis mode it depends on an axis with that title already existing.
                var series = new ScatterSeries { SeriesBrush = trace.Brush };
                if (HasMultipleYAxis)
                {
                    series.YAxisTitle = AxisRange.GetTraceTitle(trace);
                }
                dataSource = "DotSamples";
                series.SymbolSize = 2;
                result = series;
                result.SetBinding(PointSeriesBase.SymbolStyleProperty,
                                  new Binding("SymbolStyle") { Source = this });
            }
            else if (lineStyle == LineStyle.OperatingPoint)
            {
                // ScanTime is captured as an int when the series is built. This is why
                // OnUpdatedEditStore rebuilds the series when the scan time changes.
                result = new OperatingPointSeries
                {
                    ScanTime = (int)ScanTime,
                    SeriesBrush = trace.Brush,
                    SymbolStyle = (Style)FindResource("OperatingPointSymbol")
                };
                // Samples go to ItemsSourceUnfiltered instead of ItemsSource. SetupBindings skips
                // ItemsSource for operating point traces, so the binding made here is the only
                // one.
                result.SetBinding(OperatingPointSeries.ItemsSourceUnfilteredProperty, new Binding(dataSource) { Source = trace });
            }
            else if (lineStyle == LineStyle.Referance)
            {
                // TryFindResource returns null when "ReferenceSymbol" is missing, so the series
                // then has no symbol style rather than throwing.
                result = new ScatterSeries
                {
                     SeriesBrush = trace.Brush,
                     SymbolStyle = TryFindResource("ReferenceSymbol") as Style,
                     SymbolSize = 1
                };
            }
            else if (lineStyle == LineStyle.Samples)
            {
                result = new ScatterSeries { SeriesBrush = trace.Brush };
                dataSource = nameof(Trace.DotSamples);
                (result as ScatterSeries).SymbolSize = 1;
                result.SetBinding(PointSeriesBase.SymbolStyleProperty, new Binding("SymbolStyle") { Source = this });
            }
            else if (lineStyle == LineStyle.Actual)
            {
                result = new ScatterSeries { SeriesBrush = trace.Brush };
                result.SetBinding(PointSeriesBase.SymbolStyleProperty, new Binding("SymbolStyle") { Source = this });
            }
            else if (lineStyle == LineStyle.WindowedSamples)
            {
                if (HasMultipleYAxis)
                {
                    var range = AddAlternateYAxes(trace);
                    if (range != null)
                    {
                        // This series gets no SeriesBrush, so its look comes from the
                        // UserEventSymbol style alone.
                        result = new ScatterSeries
                                    {
                                        SymbolStyle = TryFindResource("UserEventSymbol") as Style,
                                        YAxisTitle = range.Title,
                                        Opacity = 1.0
                                    };
                    }
                }
            }

            if (result != null)
            {
                SetupBindings(result, trace, dataSource);
            }

            return result;
        }

        /// <summary>
        /// Finishes a new series: it sets the axis title, tooltip, visibility and sampling, binds
        /// the samples, and points the series back at its trace before adding it to the chart.
        /// </summary>
        protected void SetupBindings(DataSeries series, Trace trace, string dataSource)
        {
            // Runs after the constructor's YAxisTitle, so the two special cases replace the range
            // title set in CreateMindscapeSeries.
            ForceYAxisTitle(trace, series);
            SetupToolTipBinding(series, trace);

            // Visibility follows Trace.Active, mapped to Visible or Collapsed, so an inactive
            // trace hides its series without deleting it.
            var binding = new Normevex.Core.Client.Helpers.BoolBinding(nameof(Trace.Active), Visibility.Visible, Visibility.Collapsed) { Source = trace };
            BindingOperations.SetBinding(series, VisibilityProperty, binding);
            EnableDataSampling(series);
            // The test reads the trace's LineStyle, not the style of the series being built. It
            // therefore applies to every series made for an operating point trace, including the
            // companion dot series.
            if (trace.LineStyle != (int)LineStyle.OperatingPoint)
            {
                series.SetBinding(DataSeries.ItemsSourceProperty, new Binding(dataSource) { Source = trace });
            }
            // XPath and YPath are resolved against each sample item. A non-empty AlternateYPath
            // replaces YPath for every series created while it is set.
            series.XBinding = new Binding(trace.XPath);
            series.YBinding = string.IsNullOrEmpty(AlternateYPath) ? new Binding(trace.YPath) : new Binding(AlternateYPath);
            // The DataContext is what Order, DeleteMindscapeSeries, the Reset handling and
            // OnTracePropertyChanged use to map a series back to its trace. A series without it is
            // never found again for deletion.
            series.DataContext = trace;

            // The series is added last, so the chart only sees it once it is fully configured.
            Series.Add(series);
        }

        protected static void SetupToolTipBinding(DataSeries series, Trace trace)
        {
            var sp = new TextBlock();
            // In this C# string, "\\" is one backslash. For AssetPath "Site/Unit1" and TraceTitle
            // "Flow", the tooltip reads "Site/Unit1\Flow" and follows both properties through the
            // bindings.
            var multi = new MultiBinding { StringFormat = "{0}\\{1}" };
            multi.Bindings.Add(new Binding(nameof(Trace.AssetPath)) { Source = trace });
            multi.Bindings.Add(new Binding(nameof(Trace.TraceTitle)) { Source = trace });
            sp.SetBinding(TextBlock.TextProperty, multi);

            series.ToolTip = sp;
        }

        /// <summary>
        /// Two exact-match overrides: a NameId of "SpeedTrendTrace" and a TraceTitle of "iness".
        /// Every other trace keeps the title chosen when its series was built.
        /// </summary>
        protected static void ForceYAxisTitle(Trace trace, DataSeries series)
        {
            if (trace.NameId == "SpeedTrendTrace")
            {
                series.YAxisTitle = "Speed";
            }
            else if (trace.TraceTitle == "iness")
            {
                series.YAxisTitle = "iness";
            }
        }

        /// <summary>
        /// Decides which range a trace joins. An empty primary takes the trace if its unit is not
        /// hidden. A trace whose title equals the primary's title joins the primary. Anything else
        /// goes to an alternate range. Example: the first pressure trace becomes primary, a second
        /// pressure trace joins it, and a temperature trace gets a new alternate range.
        /// </summary>
        protected virtual AxisRange AddAlternateYAxes(Trace trace)
        {
            if (YPrimaryRange != null && YPrimaryRange.NoTraces && !HasHiddenUnit(trace.UnitId))
            {
                SetPrimary(trace);
                // Degree units draw the primary axis reversed. Without force,
                // HandleYAxisChangingStyles rebinds YAxis only when this reversal differs from the
                // axis's current one.
                YPrimaryRange.IsReversed = trace.ScaleType.UnitId == Unit.DegreeId;
                HandleYAxisChangingStyles(YPrimaryRange);
                return YPrimaryRange;
            }

            var traceScale = AxisRange.GetTraceTitle(trace);
            if (YPrimaryRange != null && YPrimaryRange.Title == traceScale)
            {
                Log.AtDebug($"Adding to existing Y primary axis {trace.ScaleType.Unit.DisplayName}");
                YPrimaryRange.Add(trace);
                return YPrimaryRange;
            }

            return CreateAlternateYAxes(trace);
        }

        /// <summary>
        /// Finds or creates the alternate range for the trace's title, so Ranges never holds two
        /// ranges with the same title. It then adds the trace and makes sure a matching axis
        /// exists.
        /// </summary>
        protected AxisRange CreateAlternateYAxes(Trace trace)
        {
            var traceScale = AxisRange.GetTraceTitle(trace);
            AxisRange result;
            if (Ranges.All(x => x.Title != traceScale))
            {
                Log.AtDebug("Creating new range axis " + traceScale);
                // The new range takes its container from the current DataContext and the current
                // AlwaysAutoScale. It is marked hidden when the trace's unit is in the shared
                // hidden list.
                result = new AxisRange
                                  {
                                      Title = traceScale,
                                      Container = DataContext as Container,
                                      AlwaysAutoScale = AlwaysAutoScale,
                                      IsHidden = HasHiddenUnit(trace.UnitId)
                                  };
                Ranges.Add(result);
            }
            else
            {
                result = Ranges.First(x => x.Title == traceScale);
            }

            result.Add(trace);

            UpdateAlternativeYAxis(result, trace);
            return result;
        }

        /// <summary>
        /// Adds at most one axis per range title, so later traces on the same range reuse the
        /// existing axis. The axis is created with zero width and height.
        /// </summary>
        protected virtual void UpdateAlternativeYAxis(AxisRange range, Trace trace)
        {
            if (AlternativeYAxes.All(x => x.Title != range.Title))
            {
                var axis = new SafeChartAxis
                                {
                                    AllowMajorTickSpacingZoomAdjustment = false,
                                    Width = 0,
                                    Height = 0,
                                    Title = range.Title
                                };

                HandlePhaseTrace(trace, range, axis);

                // The minimum goes through TrendAxisMinimumConverter with the range's Minimum,
                // Maximum and IsManualScaled. The maximum below is bound directly to Maximum.
                var multi = new MultiBinding { Converter = new TrendAxisMinimumConverter() };
                multi.Bindings.Add(new Binding(nameof(AxisRange.Minimum)) { Source = range });
                multi.Bindings.Add(new Binding(nameof(AxisRange.Maximum)) { Source = range });
                multi.Bindings.Add(new Binding(nameof(AxisRange.IsManualScaled)) { Source = range });

                BindingOperations.SetBinding(
                    axis,
                    SafeChartAxis.SafeMinimumProperty,
                    multi);

                BindingOperations.SetBinding(
                    axis,
                    SafeChartAxis.SafeMaximumProperty,
                    new Binding(nameof(AxisRange.Maximum)) { Source = range });

                AlternativeYAxes.Add(axis);

                Log.AtDebug("Done Adding new alternate y axes " + range.Title);
            }
        }

        /// <summary>
        /// Descending order on a bool puts matching ranges first. Priority runs displacement,
        /// velocity, acceleration, position, gauge pressure, temperature, then voltage, percent and
        /// RPM units. Unmatched ranges keep their relative order because LINQ ordering is stable,
        /// and the input collection is not modified.
        /// </summary>
        protected ObservableCollection<AxisRange> SortForPrimary(ObservableCollection<AxisRange> ranges)
        {
            var sorted =
                new ObservableCollection<AxisRange>(ranges.OrderByDescending(x => x.ScaleType.Id.Equals(ScaleType.DisplacementId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.VelocityId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.AccelerationId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.PositionId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.GaugePressureId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.TemperatureId))
                                                          .ThenByDescending(x => x.ScaleType.UnitId.Equals(Unit.VoltageId))
                                                          .ThenByDescending(x => x.ScaleType.UnitId.Equals(Unit.PercentId))
                                                          .ThenByDescending(x => x.ScaleType.UnitId.Equals(Unit.RPMId)));

            return sorted;
        }

        /// <summary>
        /// Uses roughly the reverse priority to SortForPrimary, starting with RPM and ending with
        /// displacement and then percent. It also returns a new collection and leaves the input as
        /// it is.
        /// </summary>
        protected ObservableCollection<AxisRange> SortForSecondary(ObservableCollection<AxisRange> ranges)
        {
            var sorted =
                new ObservableCollection<AxisRange>(ranges.OrderByDescending(x => x.ScaleType.UnitId.Equals(Unit.RPMId))
                                                          .ThenByDescending(
                                                              x => x.ScaleType.Id.Equals(ScaleType.TemperatureId))
                                                          .ThenByDescending(x => x.ScaleType.UnitId.Equals(Unit.VoltageId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.GaugePressureId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.PositionId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.AccelerationId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.VelocityId))
                                                          .ThenByDescending(x => x.ScaleType.Id.Equals(ScaleType.DisplacementId))
                                                          .ThenByDescending(x => x.ScaleType.UnitId.Equals(Unit.PercentId)));

            return sorted;
        }

        /// <summary>
        /// True only for unit ids present in the static list shared by all instances.
        /// </summary>
        protected static bool HasHiddenUnit(Guid unitId)
        {
            return HiddenUnitsIds.Contains(unitId);
        }

        protected void HandleYAxisChangingStyles(AxisRange range, bool force = false)
        {
            // The | operator binds tighter than &&, so this reads as range != null && (reversal
            // differs | force). A null range therefore never rebinds, even when force is true.
            if (range != null && (range.IsReversed != YAxis.IsReversed) | force)
            {
                YAxis.IsReversed = range.IsReversed;
                // Binds YAxis directly to the range's Maximum and Minimum, without the minimum
                // converter used on alternate axes.
                BindingOperations.SetBinding(YAxis, SafeChartAxis.SafeMaximumProperty, new Binding(nameof(AxisRange.Maximum))
                {
                    Source = range
                });
                BindingOperations.SetBinding(YAxis, SafeChartAxis.SafeMinimumProperty, new Binding(nameof(AxisRange.Minimum))
                {
                    Source = range
                });
            }
        }

        protected void HandlePhaseTrace(Trace trace, AxisRange range, ChartAxis axis)
        {
            // Degree traces get a reversed range and axis, and a Divisor of 360. Other units are
            // set to not reversed, and their Divisor is left unchanged.
            if (trace.ScaleType.UnitId == Unit.DegreeId)
            {
                Log.AtDebug("Setting up alt reversed axis");
                range.IsReversed = true;
                axis.IsReversed = true;
                range.Divisor = 360.0;
            }
            else
            {
                range.IsReversed = false;
                axis.IsReversed = false;
            }

            // FindResource throws when the style is missing. The exception is logged, and the axis
            // keeps its default style.
            try
            {
                axis.Style = (Style)FindResource("MultiScaleYAxisStyle");
            }
            catch (Exception ex)
            {
                Log.AtError($"No MultiScaleYAxisStyle is found for axis.{ex.Message}");
            }
        }

        /// <summary>
        /// Resets the reused primary range, then gives it the trace's title, the current container
        /// and the trace as its only member.
        /// </summary>
        private void SetPrimary(Trace trace)
        {
            YPrimaryRange.Clear();
            YPrimaryRange.Title = AxisRange.GetTraceTitle(trace);
            YPrimaryRange.Container = DataContext as Container;
            YPrimaryRange.Add(trace);
        }

        protected static void EnableDataSampling(DataSeries series)
        {
            // Sampling changes only when the series uses a FixedSampleCountSampler. It is then
            // capped at 900 points with min/max sampling turned on, and any other sampler is left
            // as it is.
            if (series.DataSampler is FixedSampleCountSampler sampler)
            {
                series.IsMinMaxSamplingEnabled = true;
                sampler.MaxDataPointCount = 900;
            }
        }

        /// <summary>
        /// Keeps only series bound to a Trace, ordered by the numeric LineStyle in descending
        /// order. CleanupSeries and DeleteMindscapeSeries use it, so other series are skipped
        /// there.
        /// </summary>
        private IEnumerable<DataSeries> Order(IEnumerable<DataSeries> series)
        {
            return series.Where(s => s.DataContext is Trace)
                         .OrderByDescending(s => ((Trace)s.DataContext).LineStyle);
        }

        /// <summary>
        /// Gives the control a RawAutomationPeer in place of the peer the chart base class would
        /// create.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}
