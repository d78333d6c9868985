/*
 * Keeps the polar chart's Series collection in step with the Traces collection of the bound
 * Container. Each trace gets line series, built through a TraceSegmentColorizer that calls back
 * with a sample collection and a brush, and one scatter series bound to the trace's DotSamples.
 * Every series created this way has the Trace as its DataContext, and deletion matches series by
 * that Trace's Id. Subscription to Traces.CollectionChanged moves with the Container property and
 * with Loaded/Unloaded. Unloading detaches and clears all series, and loading rebuilds them from
 * scratch, so a reloaded control never keeps stale series.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Normevex.Client.CMS.Controls.Automation;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Mindscape.WpfElements.Charting;
using InvalidOperationException = System.InvalidOperationException;

namespace Normevex.Client.CMS.Controls
{
    public class PolarPlotControl : PolarChart
    {
        public static readonly DependencyProperty ContainerProperty =
            DependencyProperty.Register(nameof(Container), typeof(Container), typeof(PolarPlotControl),
                new UIPropertyMetadata(OnContainerChanged));

        public static readonly DependencyProperty SymbolStyleProperty =
            DependencyProperty.Register(nameof(SymbolStyle), typeof(Style), typeof(PolarPlotControl),
                new UIPropertyMetadata(null));
        
        /// <summary>
        /// Focusable lets the chart take keyboard focus. ClipToBounds is off so chart content can
        /// draw past the control's bounds, while each series below clips itself.
        /// </summary>
        public PolarPlotControl()
        {
            Focusable = true;
            ClipToBounds = false;
            Unloaded += PlotControl_Unloaded;
            Loaded += PlotControl_Loaded;
        }

        /// <summary>
        /// The handler is removed before it is added, because OnContainerChanged may already have
        /// subscribed while the control was unloaded; this keeps exactly one subscription.
        /// </summary>
        private void PlotControl_Loaded(object sender, RoutedEventArgs e)
        {
            var container = Container;
            if (container == null) return;
            container.Traces.CollectionChanged -= OnChartTracesCollectionChanged;
            container.Traces.CollectionChanged += OnChartTracesCollectionChanged;
            RebuildSeries();
        }

        /// <summary>
        /// Mirrors Loaded: detaches from the current Container's Traces and drops every series, so
        /// an unloaded control holds no bindings to trace data.
        /// </summary>
        private void PlotControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var container = Container;
            if (container != null) container.Traces.CollectionChanged -= OnChartTracesCollectionChanged;
            Cleanup();
        }

        /// <summary>
        /// Each ItemsSource binding is cleared before the series are removed, so removed series
        /// stop following the trace sample collections.
        /// </summary>
        private void Cleanup()
        {
            foreach (var polarSeries in Series)
                BindingOperations.ClearBinding(polarSeries, PolarSeries.ItemsSourceProperty);
            Series.Clear();
        }

        /// <summary>
        /// Clears every series and creates them again from the traces of the current Container.
        /// </summary>
        private void RebuildSeries()
        {
            Cleanup();
            var container = Container;
            if (container != null)
                foreach (var trace in container.Traces)
                    CreateMindscapeSeries(trace);
        }

        public Container Container
        {
            get => (Container) GetValue(ContainerProperty);
            set => SetValue(ContainerProperty, value);
        }

        public Style SymbolStyle
        {
            get => (Style) GetValue(SymbolStyleProperty);
            set => SetValue(SymbolStyleProperty, value);
        }

        /// <summary>
        /// Runs when Container changes, loaded or not. It moves the CollectionChanged handler from
        /// the old Traces to the new one, then rebuilds the series when the reference actually
        /// differs.
        /// </summary>
        private static void OnContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PolarPlotControl p) return;

            var oldContainer = e.OldValue as Container;
            if (oldContainer != null) oldContainer.Traces.CollectionChanged -= p.OnChartTracesCollectionChanged;
            var newContainer = p.Container ;
            if (newContainer != null) newContainer.Traces.CollectionChanged += p.OnChartTracesCollectionChanged;

            if (oldContainer != newContainer)
            {
                p.RebuildSeries();
            }
        }

        /// <summary>
        /// A Reset rebuilds every series from the Container. Removed and added items are handled
        /// one by one through the Trace Id match. The whole step runs inside Core.Log.It, and any
        /// exception is logged here instead of escaping to the code that changed the collection.
        /// </summary>
        private void OnChartTracesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                Core.Log.It("Polar Plot Control Collection Changed", () =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        RebuildSeries();
                    }

                    if (e.OldItems != null)
                        foreach (var o in e.OldItems)
                            DeleteMindscapeSeries(o as Trace);

                    if (e.NewItems != null)
                        foreach (var o in e.NewItems)
                            CreateMindscapeSeries(o as Trace);
                });
            }
            catch (Exception exception)
            {
                exception.Log("Traces collection changed");
            }
        }

        /// <summary>
        /// Removes every series whose DataContext Trace has the same Id, which covers both the line
        /// and the scatter series of that trace. The matches are copied to a list first, so Series
        /// is not modified while the query over it is still being enumerated.
        /// </summary>
        private void DeleteMindscapeSeries(Trace trace)
        {
            var series = Order(Series
                .Where(s => ((Trace) s.DataContext).Id == trace.Id))
                .ToList();
            series.Each(s => Series.Remove(s));
        }

        /// <summary>
        /// Sorts by the Trace's LineStyle in descending order. The cast assumes each series'
        /// DataContext is a Trace, which holds for all series created in this class.
        /// </summary>
        private static IEnumerable<PolarSeries> Order(IEnumerable<PolarSeries> series)
        {
            return series.OrderByDescending(s => ((Trace) s.DataContext).LineStyle);
        }

        private void CreateMindscapeSeries(Trace trace)
        {
            CreateMindscapeLineSeries(trace);
            CreateMindscapeDotSeries(trace);
        }

        /// <summary>
        /// A new Style instance is built for each call, so line series share no Style object. It
        /// sets round line joins and a stroke thickness of 1.0.
        /// </summary>
        private static Style GetLineStyle()
        {
            var lineStyle = new Style(typeof(Path));
            lineStyle.Setters.Add(new Setter(Shape.StrokeLineJoinProperty, PenLineJoin.Round));
            lineStyle.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.0));
            return lineStyle;
        }

        /// <summary>
        /// The scatter series' SymbolStyle is bound to this control's SymbolStyle, so a later
        /// change restyles existing dot series. Its items come from the trace's DotSamples
        /// property. Rho is read from the trace's YPath and Theta from its XPath.
        /// </summary>
        private void CreateMindscapeDotSeries(Trace trace)
        {
            var path = nameof(Trace.DotSamples);
            PolarSeries mindscapeSeries = new PolarScatterSeries {ClipToBounds = true};
            mindscapeSeries.SetBinding(PolarScatterSeries.SymbolStyleProperty,
                new Binding(nameof(SymbolStyle)) {Source = this});
            mindscapeSeries.DataContext = trace;
            mindscapeSeries.SetBinding(PolarSeries.ItemsSourceProperty, new Binding(path) {Source = trace});
            mindscapeSeries.RhoBinding = new Binding(trace.YPath);
            mindscapeSeries.ThetaBinding = new Binding(trace.XPath);
            Series.Add(mindscapeSeries);
        }

        /// <summary>
        /// The colorizer receives the overload below as its callback, and that callback is the only
        /// place line series are created; the colorizer instance itself is not kept here.
        /// </summary>
        private void CreateMindscapeLineSeries(Trace trace)
        {
            new TraceSegmentColorizer(trace, CreateMindscapeSeries);
        }

        /// <summary>
        /// The binding has a Source and no Path, so ItemsSource is the samples collection object
        /// itself. The series uses the given brush, the trace title, and an open (not closed) line.
        /// </summary>
        private void CreateMindscapeSeries(Trace trace, ManualObservableCollection<DataSample> samples, Brush color)
        {
            PolarSeries mindscapeSeries = new PolarLineSeries
            {
                SeriesBrush = color, Title = trace.TraceTitle, IsClosed = false, ClipToBounds = true,
                LineStyle = GetLineStyle()
            };
            mindscapeSeries.DataContext = trace;
            mindscapeSeries.SetBinding(PolarSeries.ItemsSourceProperty, new Binding {Source = samples});
            mindscapeSeries.RhoBinding = new Binding(trace.YPath);
            mindscapeSeries.ThetaBinding = new Binding(trace.XPath);
            Series.Add(mindscapeSeries);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}
