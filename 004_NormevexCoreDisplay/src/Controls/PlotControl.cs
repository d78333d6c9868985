/*
 * Turns a Container's Traces into chart series on a Mindscape chart and keeps them in step as the
 * data context, its Traces collection, single traces and the control's own dependency properties
 * change. Setting DataContext to a Container hooks its events and builds two series per trace
 * through CreateMindscapeSeries; SetupBindings configures each non-null one and adds it to the
 * chart. Swapping or unloading the context unhooks everything through Cleanup. With
 * HasMultipleYAxis set, traces are grouped by scale title into AxisRange objects: the first
 * eligible trace claims YPrimaryRange, which drives the main YAxis, and every other title gets an
 * entry in Ranges plus a bound axis in AlternativeYAxes. For compressor maps the control also
 * listens to the edit store and rebuilds the operating point series when its scan time changes.
 */
namespace Normevex.CoreDisplay.Controls
{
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
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    using Mindscape.WpfElements.Charting;

    using Container = Normevex.Core.Domain.CMS.Container;
    using LineSeries = Mindscape.WpfElements.Charting.LineSeries;

    public class PlotControl : Mindscape.WpfElements.Charting.Chart
    {
        #region Public Properties

        /// <summary>
        ///     Pad axis scales.
        /// </summary>
        public static readonly DependencyProperty PadAxisScalesProperty = DependencyProperty.Register(
            "PadAxisScales", typeof(bool), typeof(PlotControl), new UIPropertyMetadata(true, OnPadAxisScalesPropertyChanged));

        /// <summary>
        ///     Supress zooming.
        /// </summary>
        public static readonly DependencyProperty SupressZoomingProperty = DependencyProperty.Register(
            "SupressZooming", typeof(bool), typeof(PlotControl), new UIPropertyMetadata(false));

        /// <summary>
        ///     Dependency property for symbol style controling data point shapes.
        /// </summary>
        public static readonly DependencyProperty SymbolStyleProperty = DependencyProperty.Register(
            "SymbolStyle", typeof(Style), typeof(PlotControl), new UIPropertyMetadata(null));

        /// <summary>
        ///     Wether to allow data sampling.
        /// </summary>
        public static readonly DependencyProperty AllowDataSamplingProperty = DependencyProperty.Register(
            "AllowDataSampling", typeof(bool), typeof(PlotControl), new UIPropertyMetadata(true));

        /// <summary>
        ///     Hide the ranges.
        /// </summary>
        public static readonly DependencyProperty HideRangesProperty = DependencyProperty.Register(
            "HideRanges", typeof(bool), typeof(PlotControl), new UIPropertyMetadata(false));

        /// <summary>
        ///     Always auto scale
        /// </summary>
        public static readonly DependencyProperty AlwaysAutoScaleProperty = DependencyProperty.Register(
            "AlwaysAutoScale", typeof(bool), typeof(PlotControl), new UIPropertyMetadata(false, OnAlwaysAutoScale));

        /// <summary>
        ///     Cap x scale at data range min max
        /// </summary>
        public static readonly DependencyProperty CapXScaleAtDataRangeMinMaxProperty = DependencyProperty.Register(
            "CapXScaleAtDataRangeMinMax", typeof(bool), typeof(PlotControl), new UIPropertyMetadata(false, OnCapXScaleAtDataRangeMinMax));

        /// <summary>
        ///     Dependency property for the ranges.
        /// </summary>
        public static readonly DependencyProperty RangesProperty = DependencyProperty.Register(
            "Ranges", typeof(ObservableCollection<AxisRange>), typeof(PlotControl), new UIPropertyMetadata(new ObservableCollection<AxisRange>()));

        /// <summary>
        ///     Dependency property for the PrimaryRange
        /// </summary>
        public static readonly DependencyProperty YPrimaryRangeProperty = DependencyProperty.Register("YPrimaryRange", typeof(AxisRange), typeof(PlotControl), new UIPropertyMetadata(
            new AxisRange(),
            OnYPrimaryRangeChanged));

        /// <summary>
        ///     Dependency property for the alternative YPath binding.
        /// </summary>
        public static readonly DependencyProperty AlternateYPathProperty = DependencyProperty.Register(
            "AlternateYPath", typeof(string), typeof(PlotControl), new UIPropertyMetadata(string.Empty, OnAlternatePathChanged));
        #endregion

        #region Fields

        /// <summary>
        /// Unit ids whose traces never claim an empty primary Y axis, whose new alternative ranges
        /// are created hidden, and whose ranges are skipped when DeleteRanges looks for a
        /// replacement primary.
        /// </summary>
        private static readonly List<Guid> HiddenUnitsIds = new List<Guid> { Guid.Empty, Unit.StateId, Unit.EventsId };

        /// <summary>
        /// The Traces collection that currently holds this control's CollectionChanged
        /// subscription, kept so the handler can be taken off the old collection when the container
        /// swaps in a new one.
        /// </summary>
        private INotifyCollectionChanged hookedTraces;

        #endregion

        #region Constructors

        /// <summary>
        /// Wires lifetime and input handlers only; series are built later, when a Container arrives
        /// as DataContext.
        /// </summary>
        public PlotControl()
        {
            // The metadata defaults for Ranges and YPrimaryRange are single instances shared by
            // every PlotControl, so each control sets its own local values before anything adds
            // ranges or traces to them.
            SetValue(RangesProperty, new ObservableCollection<AxisRange>());
            SetValue(YPrimaryRangeProperty, new AxisRange());

            // With ClipToBounds off and GetLayoutClip returning null, axes and symbols can draw
            // past the control's layout slot.
            Focusable = true;
            this.ClipToBounds = false;

            // Loaded subscribes to the edit store for compressor maps; Unloaded unsubscribes and
            // clears the data context, which sets off the cleanup in OnPropertyChanged.
            this.Unloaded += this.OnPlotControlUnloaded;
            this.Loaded += this.OnPlotControlLoaded;

            // Preview handlers see wheel and drag input before the chart's own zoom handling, so
            // marking it handled there stops zooming while SupressZooming is set.
            this.PreviewMouseMove += this.OnPlotControlPreviewMouseMove;
            this.PreviewMouseWheel += this.OnPlotControlPreviewMouseWheel;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returning null turns off WPF layout clipping entirely, matching the ClipToBounds setting
        /// made in the constructor.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }
        #endregion

        /// <summary>
        /// Read on Loaded and again on Unloaded to decide whether to subscribe to or unsubscribe
        /// from the edit store, so it needs its value before Loaded and should keep it until
        /// Unloaded.
        /// </summary>
        public bool IsCompressorMap { get; set; }



        private void OnPlotControlLoaded(object sender, RoutedEventArgs e)
        {
            if (this.IsCompressorMap)
                Core.Client.Helpers.All.AllStores[Stores.Edit].Updated += this.OnUpdatedEditStore;
        }

        /// <summary>
        /// Last scan time read from the edit store; OperatingPointSeries created for the
        /// ScatterCrosshair style copy it as an int when built, so a new value only reaches the
        /// chart by recreating that series.
        /// </summary>
        public CompressorMapScanTime ScanTime { get; set; }

        /// <summary>
        /// Looks for the Plot record matching this container's PlotId in each edit store update;
        /// only when that plot reports a scan time different from ScanTime are the operating point
        /// trace's series deleted and recreated.
        /// </summary>
        private void OnUpdatedEditStore(IEnumerable<Record> updatedRecords)
        {
            UI.Update(() =>
            {
                // got a hack going here
                var myContainer = this.DataContext as Container;
                // Nothing to do unless the data context is a Container, since its PlotId and
                // Traces drive the rest.
                if (myContainer == null) return;

                // check I have a non-null plot
                var plot = updatedRecords.OfType<Plot>().FirstOrDefault(x => x.Id == myContainer.PlotId);
                // Updates for other plots, or batches holding no Plot, are ignored.
                if (plot == null) return;

                // if we didn't get a record or if it's already the same as our current scan time, return
                if (plot.CompressorMapScanTime == this.ScanTime) return;

                // Got one!
                this.ScanTime = plot.CompressorMapScanTime;
                Log.AtDebug($"Read CompressorMapScanTime {plot.CompressorMapScanTime} from edit store");

                // find Trace - Hack, hack, hack
                var opTrace = myContainer.Traces.FirstOrDefault(t => t.Name == "Operating Point");
                // The trace is found by its display Name; without a match the new scan time is
                // still stored but the chart stays as it was.
                if (opTrace == null) {
                    Log.AtError("Operating Point trace not found!");
                    return;
                }

                // update!
                this.DeleteMindscapeSeries(opTrace);
                // Deleting first leaves the trace with just the freshly built line and dot series,
                // and CreateMindscapeSeries reads the ScanTime stored above, so that assignment
                // must come before this call.
                this.CreateMindscapeSeries(opTrace);
            });
        }

        /// <summary>
        /// Tears down what a Container set up: all series, the multi-axis state when
        /// HasMultipleYAxis is set, and the container's PropertyChanged subscription.
        /// </summary>
        private void Cleanup(Container container)
        {
            Log.AtDebug("Cleaning up plot control");
            this.CleanupSeries();
            if (this.HasMultipleYAxis) this.ClearMultipleAxis();
            if (container != null) container.PropertyChanged -= this.OnChartDataPropertyChanged;
        }

        /// <summary>
        /// Undoes AddAlternateYAxes and HandleYAxisChangingStyles: bindings on the main and
        /// alternative axes are cleared before the ranges they point at are emptied and dropped.
        /// </summary>
        private void ClearMultipleAxis()
        {
            BindingOperations.ClearAllBindings(this.YAxis);
            if (this.AlternativeYAxes != null) this.AlternativeYAxes.Each(BindingOperations.ClearAllBindings);
            this.Ranges.Each(r => r.Clear());
            this.Ranges.Clear();
            if (this.YPrimaryRange != null) this.YPrimaryRange.Clear();
            if (this.AlternativeYAxes != null) this.AlternativeYAxes.Clear();
        }

        private void CleanupSeries()
        {
            UI.Update(() =>
            {
                // ItemsSource bindings are cleared only on series whose DataContext is a Trace, in
                // descending LineStyle order; every series, including any others, is then removed.
                foreach (var series in this.Order(this.Series)) BindingOperations.ClearBinding(series, DataSeries.ItemsSourceProperty);
                this.Series.Clear();
            });
        }

        private void OnPlotControlPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // if zooming is supress, then the doesn't not roll over to the context menu zooming change
            if (this.SupressZooming) e.Handled = true;
        }

        /// <summary>
        /// Only drags with the left button held are swallowed, so plain mouse movement still
        /// reaches the chart.
        /// </summary>
        private void OnPlotControlPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // if zooming is supress, then the doesn't not roll over to the context menu zooming change
            if (this.SupressZooming && Mouse.LeftButton == MouseButtonState.Pressed) e.Handled = true;
        }

        /// <summary>
        /// Clearing DataContext raises OnPropertyChanged with the old Container, which runs Cleanup
        /// and removes the container, collection and trace handlers; the X axis bindings are
        /// cleared separately here.
        /// </summary>
        private void OnPlotControlUnloaded(object sender, RoutedEventArgs e)
        {
            Log.AtDebug("Plot control nulling data context");

            var container = this.DataContext as Container;
            this.DataContext = null;
            BindingOperations.ClearAllBindings(this.XAxis);

            // Each trace's DataSamples is set to null unless the container's parent is in
            // full-screen mode, in which case the samples are left in place.
            if (container != null)
                if (container.Parent == null || !container.Parent.IsFullScreen)
                    container.Traces.Each(trace => trace.DataSamples = null);

            if (this.IsCompressorMap)
                Core.Client.Helpers.All.AllStores[Stores.Edit].Updated -= this.OnUpdatedEditStore;
        }

        #region Property Change Handlers

        /// <summary>
        /// Copies the value to YPrimaryRange only; ranges in Ranges are not touched, and
        /// OnYPrimaryRangeChanged copies it again whenever a new primary is assigned.
        /// </summary>
        private static void OnPadAxisScalesPropertyChanged(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is bool)
            {
                var pad = (bool)e.NewValue;
                pc.YPrimaryRange.PadAxisScales = pad;
            }
        }

        /// <summary>
        /// Same pattern as PadAxisScales, but the value goes only to the current YPrimaryRange and
        /// is not copied again when the primary range object is replaced.
        /// </summary>
        private static void OnCapXScaleAtDataRangeMinMax(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is bool)
            {
                var pad = (bool)e.NewValue;
                pc.YPrimaryRange.CapXScaleAtDataRangeMinMax = pad;
            }
        }

        /// <summary>
        /// Unlike the two handlers above, this reaches every existing range; ranges created later
        /// in AddAlternateYAxes or DeleteRanges copy AlwaysAutoScale when they are made.
        /// </summary>
        private static void OnAlwaysAutoScale(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc != null && e.NewValue is bool)
            {
                var alwaysAuto = (bool)e.NewValue;
                pc.YPrimaryRange.AlwaysAutoScale = alwaysAuto;
                pc.Ranges.Each(r => r.AlwaysAutoScale = alwaysAuto);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the ranges.
        /// </summary>
        public ObservableCollection<AxisRange> Ranges
        {
            get
            {
                return (ObservableCollection<AxisRange>)this.GetValue(RangesProperty);
            }

            set
            {
                this.SetValue(RangesProperty, value);
            }
        }

        /// <summary>
        /// Runs when a new AxisRange replaces the primary, as DeleteRanges does, so the replacement
        /// takes the control's current PadAxisScales.
        /// </summary>
        private static void OnYPrimaryRangeChanged(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pc = d as PlotControl;
            if (pc == null || !(e.NewValue is AxisRange)) return;

            // when yprimary is set by container, we want to update all the yrange items (1 for primary)
            pc.YPrimaryRange.PadAxisScales = pc.PadAxisScales;
        }

        /// <summary>
        ///     Gets or sets the YRange.
        /// </summary>
        public AxisRange YPrimaryRange
        {
            get
            {
                return (AxisRange)this.GetValue(YPrimaryRangeProperty);
            }

            set
            {
                this.SetValue(YPrimaryRangeProperty, value);
            }
        }

        /// <summary>
        ///     Gets a value indicating whether has multiple y axis.
        /// </summary>
        public bool HasMultipleYAxis { get; set; }

        /// <summary>
        ///     Gets or sets the alternate ui path for binding.
        /// </summary>
        public string AlternateYPath { get { return (string)this.GetValue(AlternateYPathProperty); } set { this.SetValue(AlternateYPathProperty, value); } }

        public bool PadAxisScales { get { return (bool)this.GetValue(PadAxisScalesProperty); } set { this.SetValue(PadAxisScalesProperty, value); } }

        public bool SupressZooming { get { return (bool)this.GetValue(SupressZoomingProperty); } set { this.SetValue(SupressZoomingProperty, value); } }

        /// <summary>
        ///     Gets or sets the symbol style for data point symbols.
        /// </summary>
        public Style SymbolStyle { get { return (Style)this.GetValue(SymbolStyleProperty); } set { this.SetValue(SymbolStyleProperty, value); } }

        /// <summary>
        ///     Gets or sets a value indicating whether allow data sampling.
        /// </summary>
        public bool AllowDataSampling { get { return (bool)this.GetValue(AllowDataSamplingProperty); } set { this.SetValue(AllowDataSamplingProperty, value); } }

        /// <summary>
        ///     Gets or sets a value indicating whether hide ranges.
        /// </summary>
        public bool HideRanges { get { return (bool)this.GetValue(HideRangesProperty); } set { this.SetValue(HideRangesProperty, value); } }

        /// <summary>
        ///     Gets or sets a value indicating whether always auto scale.
        /// </summary>
        public bool AlwaysAutoScale { get { return (bool)this.GetValue(AlwaysAutoScaleProperty); } set { this.SetValue(AlwaysAutoScaleProperty, value); } }

        /// <summary>
        ///     Gets or sets a value indicating whether it should cap axis scale for x - fixes a weird isue with datasample filtering
        /// </summary>
        public bool CapXScaleAtDataRangeMinMax { get { return (bool)this.GetValue(CapXScaleAtDataRangeMinMaxProperty); } set { this.SetValue(CapXScaleAtDataRangeMinMaxProperty, value); } }
        #endregion

        #region Event Handling

        /// <summary>
        /// Rebinds Y on every existing series to the new path; a null or empty path leaves the
        /// current Y bindings alone, and series built later take the path in SetupBindings.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        private static void OnAlternatePathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var plot = sender as PlotControl;
            if (plot == null) return;

            try
            {
                var path = plot.AlternateYPath;
                if (!string.IsNullOrEmpty(path))
                {
                    foreach (var series in plot.Series)
                    {
                        series.YBinding = new Binding(path);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("alternate changed");
            }
        }

        /// <summary>
        ///     Respond to property changes.
        /// </summary>
        /// <param name="e">
        ///     The e.
        /// </param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                base.OnPropertyChanged(e);

                // Cleanup is keyed on the old value being a Container whatever property changed;
                // it removes series, axis state and the container, collection and per-trace
                // handlers attached in the block below.
                if (e.OldValue is Container container)
                {
                    Log.AtDebug("Cleaning up old data context");
                    this.Cleanup(container);
                    container.PropertyChanged -= this.OnChartDataPropertyChanged;
                    if (container.Traces != null) container.Traces.CollectionChanged -= this.OnChartTracesCollectionChanged;
                    if (container.Traces != null) container.Traces.Each(t => t.PropertyChanged -= this.OnTracePropertyChanged);
                }

                // A new Container context gets its property and Traces collection changes hooked,
                // and series are built for each trace in SortKey order, so they enter the chart in
                // that order.
                if (e.Property.Name == "DataContext" && this.DataContext is Container dataContext)
                {
                    dataContext.PropertyChanged += this.OnChartDataPropertyChanged;

                    if (dataContext.Traces != null)
                    {
                        dataContext.Traces.CollectionChanged += this.OnChartTracesCollectionChanged;
                        // Remembered so OnChartDataPropertyChanged can unhook this exact
                        // collection if the container's Traces property is later replaced.
                        this.hookedTraces = dataContext.Traces;

                        foreach (var trace in dataContext.Traces.OrderBy(t => t.SortKey))
                        {
                            this.CreateMindscapeSeries(trace);
                            // The trace PropertyChanged handler is attached here and is
                            // removed when the data context changes or the trace is removed.
                            trace.PropertyChanged += this.OnTracePropertyChanged;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Plot Control Property changed..");
            }
        }

        /// <summary>
        /// Only AssetPath is handled: through UI.Update, the tooltip of the first series whose
        /// trace Id matches is rebuilt.
        /// </summary>
        protected virtual void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is Trace trace)) return;

            if (e.PropertyName == "AssetPath")
            {
                Action update = () =>
                                    {
                                        var series =
                                            this.Series.Where(ser => ser.DataContext is Trace)
                                                .FirstOrDefault(ser => ((Trace)ser.DataContext).Id == trace.Id);
                                        if (series.IsNotNull()) SetupToolTipBinding(series, trace);
                                    };
                UI.Update(update);
            }
        }

        /// <summary>
        /// A replaced Traces collection moves the CollectionChanged subscription and rebuilds every
        /// series from scratch, in collection order rather than SortKey order; an AutoScalingY
        /// change asks the primary and each alternative range to recompute through UpdateRanges.
        /// </summary>
        private void OnChartDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "Traces")
                {
                    if (!(sender is Container container))
                    {
                        return;
                    }

                    // Unhooking the old collection first stops changes on a discarded collection
                    // from reaching this chart.
                    if (this.hookedTraces != null) this.hookedTraces.CollectionChanged -= this.OnChartTracesCollectionChanged;
                    this.hookedTraces = container.Traces;
                    if (this.hookedTraces != null) this.hookedTraces.CollectionChanged += this.OnChartTracesCollectionChanged;

                    this.CleanupSeries();
                    foreach (var trace in container.Traces)
                    {
                        this.CreateMindscapeSeries(trace);
                    }
                }
                else if (e.PropertyName == "AutoScalingY")
                {
                    if (this.YPrimaryRange != null) this.YPrimaryRange.UpdateRanges();
                    this.Ranges.Each(r => r.UpdateRanges());
                }
            }
            catch (Exception ex)
            {
                ex.Log("property changed failed");
            }
        }

        /// <summary>
        /// A Reset carries no OldItems, so the traces are taken from the DataContexts of the
        /// existing series; removed items lose their series and trace handler, added items gain
        /// both. A Replace or Move supplies both lists, so the trace is deleted and then recreated.
        /// </summary>
        private void OnChartTracesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // The Reset branch snapshots traces with ToList because DeleteMindscapeSeries
                // removes entries from Series while those traces are being walked.
                Log.It(
                    "Plot Control Collection Changed", 
                    () =>
                        {
                            // update the series
                            if (e.Action == NotifyCollectionChangedAction.Reset)
                            foreach (var trace in this.Series.Select(s => s.DataContext).OfType<Trace>().Distinct().ToList())
                            {
                                this.DeleteMindscapeSeries(trace);
                                trace.PropertyChanged -= this.OnTracePropertyChanged;
                            }

                            if (e.OldItems != null)
                            foreach (var trace in e.OldItems)
                            {
                                this.DeleteMindscapeSeries(trace as Trace);
                                if (trace is Trace oldTrace) oldTrace.PropertyChanged -= this.OnTracePropertyChanged;
                            }

                            if (e.NewItems != null)
                            foreach (var trace in e.NewItems)
                            {
                                this.CreateMindscapeSeries(trace as Trace);
                                if (trace is Trace newTrace) newTrace.PropertyChanged += this.OnTracePropertyChanged;
                            }
                        });
            }
            catch (Exception ex)
            {
                ex.Log("Traces collection changed");
            }
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// The trace argument is not used; every line series gets the TraceLineStyle resource, or
        /// null when TryFindResource finds none.
        /// </summary>
        protected Style GetLineStyle(Trace trace)
        {
            return (Style)this.TryFindResource("TraceLineStyle");
        }

        /// <summary>
        ///     Delete the specified series.
        /// </summary>
        /// <param name="trace">
        ///     The trace.
        /// </param>
        private void DeleteMindscapeSeries(Trace trace)
        {
            // Matching is by trace Id rather than by reference, so every series built for the
            // trace, such as its line and dot pair, is found; the ToList snapshot lets Series be
            // changed during removal.
            var seriesList = this.Order(this.Series.Where(t => t.DataContext is Trace && ((Trace)t.DataContext).Id == trace.Id)).ToList();
            seriesList.Each(s => this.Series.Remove(s));
            Log.AtDebug("Deleting alt axis");
            // Axis bookkeeping comes after the series are gone; DeleteRanges returns at once
            // unless HasMultipleYAxis is set.
            this.DeleteRanges(trace);
        }

        private void DeleteRanges(Trace trace)
        {
            if (!this.HasMultipleYAxis) return;

            // get possible ranges
            var deletedAxes = new List<AxisRange>();
            // Each alternative range drops the trace; every range whose Remove returns true is
            // collected, then removed along with the alternative axis of the same Title.
            foreach (AxisRange range in this.Ranges)
            {
                var deleted = range.Remove(trace);
                if (deleted) deletedAxes.Add(range);
            }

            deletedAxes.Each(
                r =>
                {
                    this.Ranges.Remove(r);
                    // Ranges and axes are linked only by title, so when no axis matches the
                    // failure is just logged.
                    var axis = this.AlternativeYAxes.FirstOrDefault(x => x.Title == r.Title);
                    if (axis != null)
                    {
                        Log.AtDebug($"Removing Alt y axis {axis.Title}");
                        this.AlternativeYAxes.Remove(axis);
                    }
                    else
                    {
                        Log.AtDebug($"Failed to remove alt y axis {r.Title}");
                    }
                });

            // if trace is on primary
            if (this.YPrimaryRange == null || !this.YPrimaryRange.Remove(trace)) return;

            // new primary is an axis that didn't get deleted
            var newPrimary = new AxisRange { AlwaysAutoScale = this.AlwaysAutoScale };
            // When the trace was on the primary, the first remaining range with a visible unit is
            // promoted and taken out of Ranges and AlternativeYAxes, since it will now drive the
            // main YAxis; without one, a fresh AxisRange carrying AlwaysAutoScale becomes primary.
            var primary = this.Ranges.FirstOrDefault(r => !HasHiddenUnit(r.Unit.Id));
            if (primary != null)
            {
                Log.AtDebug("Found axis for replacement of y primary");
                // set primary
                newPrimary = primary;

                // remove from primary and alternate axes
                this.Ranges.Remove(primary);
                var alternateAxis = this.AlternativeYAxes.FirstOrDefault(y => y.Title == newPrimary.Title);
                if (alternateAxis != null)
                {
                    Log.AtDebug("Removing alt y visual chart axis during primary replacement");
                    this.AlternativeYAxes.Remove(alternateAxis);
                }
            }

            // if no existing axis was found, the new primary will be an empty axis
            Log.AtDebug("Making new Y Axis Primary");
            // Assigning YPrimaryRange runs OnYPrimaryRangeChanged, which copies PadAxisScales onto
            // the new primary.
            this.YPrimaryRange = newPrimary;

            // force rebinds the main YAxis minimum and maximum to the new primary even when its
            // reversal already matches.
            this.HandleYAxisChangingStyles(newPrimary, true);
        }

        /// <summary>
        /// Builds the trace's own LineStyle series, then an AnyDot scatter over its DotSamples.
        /// With multiple Y axes the order matters: the AnyDot branch only reads the scale title and
        /// relies on the first call having registered the range and axis. Either element can be
        /// null when a style yields no series.
        /// </summary>
        protected virtual IList<DataSeries> CreateMindscapeSeries(Trace trace)
        {
            return new List<DataSeries> { this.CreateMindscapeSeries(trace, (LineStyle)trace.LineStyle), this.CreateMindscapeSeries(trace, LineStyle.AnyDot) };
        }
        
        /// <summary>
        ///     Create a mindscape series.
        /// </summary>
        /// <param name="trace">
        ///     The trace.
        /// </param>
        /// <param name="lineStyle">
        ///     The line style.
        /// </param>
        /// <returns>
        ///     The mindscape series.
        /// </returns>
        protected DataSeries CreateMindscapeSeries(Trace trace, LineStyle lineStyle)
        {
            // This check only logs; creation carries on either way.
            if (trace.IsNull() || (trace.LineColor == 0 && trace.Opacity == 0))
            {
                Log.AtError("Plot control setting line series to a null color");
            }

            // default data source for traces are trace.dataSamples
            var dataSource = "DataSamples";
            var lineStyleResource = this.GetLineStyle(trace);

            // dataSeries stays null for a style with no branch below, and in the multi-axis
            // branches when no range comes back; a null result is returned without being added to
            // the chart.
            DataSeries dataSeries = null;
            if (lineStyle == LineStyle.Line)
            {
                // always return the primary, so don't need the else to generate the alternative axes
                if (this.HasMultipleYAxis)
                {
                    // With multiple Y axes the trace is first filed under a range, and the series
                    // takes that range's Title as YAxisTitle, the same string given to the
                    // matching alternative axis or held by the primary.
                    AxisRange alternateRange = this.AddAlternateYAxes(trace);
                    if (alternateRange.IsNotNull())
                    {
                        var lineSeries = new LineSeries { SeriesBrush = (Brush)trace.Brush, YAxisTitle = alternateRange.Title, LineStyle = lineStyleResource };
                        dataSeries = lineSeries;
                    }
                }
                else
                {
                    // Only the single-axis line series gets a Title, taken from TraceTitle.
                    var lineSeries = new LineSeries { SeriesBrush = (Brush)trace.Brush, Title = trace.TraceTitle, LineStyle = lineStyleResource };
                    dataSeries = lineSeries;
                }
            }
            else if (lineStyle == LineStyle.Dot)
            {
                if (this.HasMultipleYAxis)
                {
                    AxisRange alternateRange = this.AddAlternateYAxes(trace);
                    if (alternateRange.IsNotNull())
                    {
                        // The multi-axis dot series uses symbol size 100, against 10 in the
                        // single-axis case below.
                        var scatterSeries = new ScatterSeries { SeriesBrush = (Brush)trace.Brush, SymbolSize = 100, SymbolStyle = (Style)this.FindResource("BarStyle"), YAxisTitle = alternateRange.Title, Opacity = 1 };

                        dataSeries = scatterSeries;
                    }
                }
                else
                {
                    var scatterSeries = new ScatterSeries { SeriesBrush = (Brush)trace.Brush, SymbolSize = 10, SymbolStyle = (Style)this.FindResource("BarStyle") };
                    dataSeries = scatterSeries;
                }
            }
            else if (lineStyle == LineStyle.AnyDot)
            {
                // AnyDot, like Points, reads DotSamples instead of DataSamples, and its symbol
                // style is bound to the control's SymbolStyle, so setting SymbolStyle restyles all
                // such series at once.
                var scatterSeries = new ScatterSeries { SeriesBrush = (Brush)trace.Brush };

                if (this.HasMultipleYAxis)
                {
                    scatterSeries.YAxisTitle = AxisRange.GetTraceTitle(trace);
                }
                
                dataSource = "DotSamples";
                scatterSeries.SymbolSize = 2;
                dataSeries = scatterSeries;

                dataSeries.SetBinding(PointSeriesBase.SymbolStyleProperty, new Binding("SymbolStyle") { Source = this });
            }
            else if (lineStyle == LineStyle.ScatterCrosshair)
            {
                // this style doesn't support an alternate y axis, it's not visible, so there's no need... if it needs to be done, copy the Line Style above.
                var scatterSeries = new OperatingPointSeries()
                {
                    ScanTime = (int)this.ScanTime,
                    SeriesBrush = (Brush)trace.Brush,
                    SymbolStyle = (Style)this.FindResource("OperatingPointSymbol")
                };

                // The unfiltered source is bound here; SetupBindings also binds ItemsSource to
                // DataSamples unless the trace's LineStyle value is 7.
                scatterSeries.SetBinding(OperatingPointSeries.ItemsSourceUnfilteredProperty, new Binding(dataSource) { Source = trace });
                dataSeries = scatterSeries;
            }
            else if (lineStyle == LineStyle.ScatterTriangle) // REF Line
            {
                // this style doesn't support an alternate y axis, it's not visible, so there's no need... if it needs to be done, copy the Line Style above.
                var scatterSeries = new ScatterSeries { SeriesBrush = (Brush)trace.Brush, SymbolStyle = this.TryFindResource("ReferenceSymbol") as Style, SymbolSize = 1 };
                dataSeries = scatterSeries;
            }
            else if (lineStyle == LineStyle.Points)
            {
                var scatterSeries = new ScatterSeries { SeriesBrush = (Brush)trace.Brush };
                dataSource = "DotSamples";
                scatterSeries.SymbolSize = 1;
                dataSeries = scatterSeries;
                dataSeries.SetBinding(PointSeriesBase.SymbolStyleProperty, new Binding("SymbolStyle") { Source = this });
            }
            else if (lineStyle == LineStyle.PointSyle)
            {
                var scatterSeries = new ScatterSeries { SeriesBrush = (Brush)trace.Brush };
                dataSeries = scatterSeries;
                dataSeries.SetBinding(PointSeriesBase.SymbolStyleProperty, new Binding("SymbolStyle") { Source = this });
            }
            else if (lineStyle == LineStyle.ScatterAlarmIndicator)
            {
                // always return the primary, so don't need the else to generate the alternative axes
                if (this.HasMultipleYAxis)
                {
                    // The alarm indicator style yields a series only when HasMultipleYAxis is set;
                    // otherwise null is returned for it. No SeriesBrush is set on it.
                    AxisRange alternateRange = this.AddAlternateYAxes(trace);
                    if (alternateRange.IsNotNull())
                    {
                        var scatterSeries = new ScatterSeries { SymbolStyle = this.TryFindResource("UserEventSymbol") as Style, YAxisTitle = alternateRange.Title, Opacity = 1 };
                        dataSeries = scatterSeries;
                    }
                }
            }

            if (dataSeries != null)
            {
                // this will set data, datacontext, etc
                this.SetupBindings(dataSeries, trace, dataSource);
            }

            return dataSeries;
        }

        /// <summary>
        /// Order matters: title override, tooltip, sampling, visibility, items source, X and Y
        /// paths and DataContext are all set before the series is added to the chart as the last
        /// step.
        /// </summary>
        protected void SetupBindings(DataSeries series, Trace trace, string dataSource)
        {
            // Runs after the style branch set YAxisTitle, so these fixed titles win.
            ForceYAxisTitle(trace, series);

            // Tooltip
            SetupToolTipBinding(series, trace);

            // Apply line thickness and opacity
            series.SetBinding(DataSeries.AllowsDataSamplingProperty, new Binding("AllowDataSampling") { Source = this });

            // BoolBinding ties the series' visibility to the trace's Active property, with Visible
            // and Collapsed as the two outcomes; an inactive trace keeps its series in Series.
            var boolBinding = new BoolBinding("Active", Visibility.Visible, Visibility.Collapsed) { Source = trace };
            BindingOperations.SetBinding(series, VisibilityProperty, boolBinding);

            EnableDataSampling(series);

            if (trace.LineStyle != 7) series.SetBinding(DataSeries.ItemsSourceProperty, new Binding(dataSource) { Source = trace });

            // X and Y paths are evaluated on each sample item; a non-empty AlternateYPath takes
            // the place of the trace's YPath for Y.
            series.XBinding = new Binding(trace.XPath);
            series.YBinding = string.IsNullOrEmpty(this.AlternateYPath) 
                ? new Binding(trace.YPath) 
                : new Binding(this.AlternateYPath);

            // Order, DeleteMindscapeSeries, OnTracePropertyChanged and the Reset branch all map a
            // series back to its trace through this DataContext.
            series.DataContext = trace;

            this.Series.Add(series);
        }

        /// <summary>
        /// Builds a TextBlock whose text follows the trace's AssetPath and TraceTitle joined by a
        /// backslash; AssetPath "Unit1" with TraceTitle "Flow" shows as "Unit1\Flow".
        /// </summary>
        protected static void SetupToolTipBinding(DataSeries series, Trace trace)
        {
            var block = new TextBlock();
            var binding = new MultiBinding { StringFormat = @"{0}\{1}" };
            binding.Bindings.Add(new Binding("AssetPath") { Source = trace });
            binding.Bindings.Add(new Binding("TraceTitle") { Source = trace });
            block.SetBinding(TextBlock.TextProperty, binding);
            series.ToolTip = block;
        }

        /// <summary>
        /// Overrides the axis title for two specific traces, matched by NameId or by TraceTitle.
        /// </summary>
        protected static void ForceYAxisTitle(Trace trace, DataSeries series)
        {
            // HACK to setup timeline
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
        ///     Add alternate y axes.
        /// </summary>
        /// <param name="trace">
        ///     The trace.
        /// </param>
        protected AxisRange AddAlternateYAxes(Trace trace)
        {
            // check the primary y axis
            if (this.YPrimaryRange != null && this.YPrimaryRange.ScaleType == ScaleType.Empty && !HasHiddenUnit(trace.UnitId))
            {
                // An empty primary is claimed by the first trace whose unit is not hidden: it
                // becomes the primary's only trace, the range is reversed for degree units, and
                // the main YAxis is rebound if its reversal differs.
                this.SetPrimary(trace);
                this.YPrimaryRange.IsReversed = trace.ScaleType.UnitId == Unit.DegreeId;
                this.HandleYAxisChangingStyles(this.YPrimaryRange);
                return this.YPrimaryRange;
            }

            // get the range
            AxisRange range;

            // Ranges are keyed by this title; for example, a first T1 trace claims the empty
            // primary, a later T1 trace joins it, the first T2 trace creates range T2 and axis T2,
            // and another T2 trace joins that range and reuses the axis.
            var traceScale = AxisRange.GetTraceTitle(trace);

            // if it's the primary, just add it and return, there isn't a need to add/modify below
            if (this.YPrimaryRange != null && this.YPrimaryRange.Title == traceScale)
            {
                Log.AtDebug($"Adding to existing Y primary axis {trace.ScaleType.Unit.DisplayName}");
                this.YPrimaryRange.Add(trace);
                return this.YPrimaryRange;
            }

            if (!this.Ranges.Any(x => x.Title == traceScale))
            {
                Log.AtDebug($"Creating new range axis {traceScale}");

                // create new range, same logic as above
                range = new AxisRange
                             {
                                 Title = traceScale, 
                                 Container = this.DataContext as Container, 
                                 AlwaysAutoScale = this.AlwaysAutoScale, 
                                 IsHidden = HasHiddenUnit(trace.UnitId)
                             };
                // New ranges take the container and AlwaysAutoScale, and are hidden when the
                // trace's unit is in HiddenUnitsIds.
                this.Ranges.Add(range);
            }
            else
            {
                range = this.Ranges.First(x => x.Title == traceScale);
            }

            // add trace to it
            range.Add(trace);

            // add range to multiple y axis if it doesn't already have that scale
            if (!this.AlternativeYAxes.Any(x => x.Title == traceScale))
            {
                // The new axis has zero width and height and no tick spacing adjustment on zoom;
                // HandlePhaseTrace sets its style and reversal.
                var axis = new SafeChartAxis
                {
                    AllowMajorTickSpacingZoomAdjustment = false,
                    Width = 0,
                    Height = 0,
                    Title = traceScale
                };

                // special handling of phase
                this.HandlePhaseTrace(trace, range, axis);

                // Minimum and maximum follow the range, so range updates move the axis without
                // further code.
                BindingOperations.SetBinding(
                        axis,
                        SafeChartAxis.SafeMinimumProperty,
                        new Binding("Minimum") { Source = range });

                BindingOperations.SetBinding(
                        axis,
                        SafeChartAxis.SafeMaximumProperty,
                        new Binding("Maximum") { Source = range });

                this.AlternativeYAxes.Add(axis);
                Log.AtDebug($"Done Adding new alternate y axes {traceScale}");
            }

            // The returned range supplies the YAxisTitle of the series being built.
            return range;
        }

        private static bool HasHiddenUnit(Guid unitId) => HiddenUnitsIds.Contains(unitId);

        /// <summary>
        /// Null ranges are ignored; without force, a range whose reversal already matches the main
        /// YAxis leaves the axis's existing bindings in place.
        /// </summary>
        private void HandleYAxisChangingStyles(AxisRange range, bool force = false)
        {
            if (range != null)
            {
                if (range.IsReversed != this.YAxis.IsReversed || force)
                {
                    this.YAxis.IsReversed = range.IsReversed;
                    BindingOperations.SetBinding(this.YAxis, SafeChartAxis.SafeMaximumProperty, new Binding { Source = range, Path = new PropertyPath("Maximum") });
                    BindingOperations.SetBinding(this.YAxis, SafeChartAxis.SafeMinimumProperty, new Binding { Source = range, Path = new PropertyPath("Minimum") });
                }
            }
        }

        /// <summary>
        /// Degree-unit traces get a reversed range and axis and Divisor 360; other units are set
        /// unreversed with Divisor untouched. Every new axis gets MultiScaleYAxisStyle, and
        /// FindResource throws if that resource is absent.
        /// </summary>
        private void HandlePhaseTrace(Trace trace, AxisRange range, ChartAxis axis)
        {
            if (trace.ScaleType.UnitId == Unit.DegreeId)
            {
                Log.AtDebug("Setting up alt reversed axis");
                range.IsReversed = true;
                axis.IsReversed = true;
                range.Divisor = 360;
            }
            else
            {
                range.IsReversed = false;
                axis.IsReversed = false;
            }

            axis.Style = (Style)this.FindResource("MultiScaleYAxisStyle");
        }

        /// <summary>
        /// Clearing first leaves the primary holding only this trace and its title, whatever it
        /// held before.
        /// </summary>
        private void SetPrimary(Trace trace)
        {
            this.YPrimaryRange.Clear();
            this.YPrimaryRange.Title = AxisRange.GetTraceTitle(trace);
            this.YPrimaryRange.Container = this.DataContext as Container;
            this.YPrimaryRange.Add(trace);
        }

        /// <summary>
        /// Only a FixedSampleCountSampler is changed: min-max sampling is switched on and the
        /// series is capped at 900 points.
        /// </summary>
        protected static void EnableDataSampling(DataSeries series)
        {
            if (series.DataSampler is FixedSampleCountSampler fixedSampleCount)
            {
                series.IsMinMaxSamplingEnabled = true;
                fixedSampleCount.MaxDataPointCount = 900;
            }
        }

        /// <summary>
        ///     Put series in the proper order
        /// </summary>
        /// <param name="series">
        ///     The series.
        /// </param>
        /// <returns>
        ///     The <see cref="IEnumerable" />.
        /// </returns>
        private IEnumerable<DataSeries> Order(IEnumerable<DataSeries> series)
        {
            // Only Trace-bound series pass, sorted by LineStyle value descending; used when
            // removing series and when clearing their bindings.
            return
                series.Where(s => s.DataContext is Trace)
                    .OrderByDescending(s => ((Trace)s.DataContext).LineStyle); // HACK need to make explicit lines or dot sortable somehow
        }

        /// <summary>
        /// Supplies RawAutomationPeer in place of the chart's default automation peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new Normevex.CoreDisplay.Controls.Automation.RawAutomationPeer(this);
        }
        #endregion
    }
}
