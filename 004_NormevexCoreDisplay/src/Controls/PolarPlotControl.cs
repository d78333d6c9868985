/*
 * Polar chart that mirrors the Traces of its bound Container as chart series. For each trace it
 * creates line series through a DiscriminatorTrace callback and one scatter series over the
 * trace's DotSamples. It subscribes to the Traces CollectionChanged event when the Container
 * changes or the control loads, and unsubscribes on unload or when the Container is replaced. A
 * Reset event rebuilds every series, removed traces lose the series matching their Id, and added
 * traces get new series. Unloading clears the series and their ItemsSource bindings; the next
 * Loaded rebuilds them.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Mindscape.WpfElements.Charting;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Client;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Data;
using System;
using Normevex.CoreDisplay.Controls.Automation;
using Normevex.Core;
using Trace = Normevex.Core.Domain.CMS.Trace;


namespace Normevex.CoreDisplay.Controls
{
    public class PolarPlotControl : PolarChart
    {
        public PolarPlotControl()
        {
            this.Focusable = true;
            this.ClipToBounds = false;
            // Unloading clears every series and its ItemsSource binding, and loading again
            // rebuilds them from the current Container.
            this.Unloaded += PlotControl_Unloaded;
            this.Loaded += PlotControl_Loaded;
        }

        void PlotControl_Loaded(object sender, RoutedEventArgs e)
        {
            var container = this.Container;
            if (container == null) return;
            // Removing before adding keeps a single subscription when OnContainerChanged has
            // already subscribed or Loaded fires again.
            container.Traces.CollectionChanged -= this.OnChartTracesCollectionChanged;
            container.Traces.CollectionChanged += this.OnChartTracesCollectionChanged;
            this.RebuildSeries();
        }

        void PlotControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var container = this.Container;
            if (container != null) container.Traces.CollectionChanged -= this.OnChartTracesCollectionChanged;
            this.Cleanup();
        }

        void Cleanup()
        {
            // Every series is cast to PolarSeries, the only series type this control adds.
            foreach (PolarSeries series in Series)
            {
                BindingOperations.ClearBinding(series, PolarSeries.ItemsSourceProperty);
            }
            Series.Clear();
        }

        /// <summary>
        /// Clears every series and creates them again from the traces of the current Container.
        /// </summary>
        void RebuildSeries()
        {
            // Clearing first keeps a rebuild from duplicating series.
            this.Cleanup();
            var container = this.Container;
            if (container != null)
            {
                foreach (var trace in container.Traces)
                {
                    this.CreateMindscapeSeries(trace);
                }
            }
        }

        #region Container DependencyProperty
        public static readonly DependencyProperty ContainerProperty =
            DependencyProperty.Register("Container", typeof(Container), typeof(PolarPlotControl),
            new UIPropertyMetadata(OnContainerChanged));

        public Container Container
        {
            get => (Container)GetValue(ContainerProperty);
            set => SetValue(ContainerProperty, value);
        }
        public static readonly DependencyProperty SymbolStyleProperty = 
            DependencyProperty.Register("SymbolStyle", typeof(Style), typeof(PolarPlotControl),
                new UIPropertyMetadata(null));

        public Style SymbolStyle
        {
            get => (Style)GetValue(SymbolStyleProperty);
            set => SetValue(SymbolStyleProperty, value);
        }

        static void OnContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as PolarPlotControl;
            if (control == null) return;
            var oldContainer = e.OldValue as Container;
            if (oldContainer != null)
            {
                oldContainer.Traces.CollectionChanged -= control.OnChartTracesCollectionChanged;

            }
            // The new value is read from the property, which already holds it while this callback
            // runs.
            var newContainer = control.Container;
            if (newContainer != null)
            {
                newContainer.Traces.CollectionChanged += control.OnChartTracesCollectionChanged;
            }
            // Rebuilds only when the reference actually changed.
            if (oldContainer != newContainer)
            {
                control.RebuildSeries();
            }
        }
        
        void OnChartTracesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {                
                string message = "Polar Plot Control Collection Changed";
                // The work runs in a callback handed to Log.It together with a message.
                Action callback = () =>
                    {
                        // A Reset event carries no OldItems or NewItems, so the rebuild is its
                        // only effect.
                        if (e.Action == NotifyCollectionChangedAction.Reset)
                        {
                            this.RebuildSeries();
                        }

                        // A Replace event deletes the old trace's series and then appends the new
                        // ones, so the replaced trace moves to the end of Series.
                        if (e.OldItems != null)
                        {
                            foreach (object series in e.OldItems)
                            {
                                DeleteMindscapeSeries(series as Trace);
                            }
                        }

                        if (e.NewItems != null)
                        {
                            foreach (object series in e.NewItems)
                            {
                                CreateMindscapeSeries(series as Trace);
                            }
                        }
                    };
                Log.It(message, callback);

            }
            catch (Exception ex)
            {
                ex.Log("Traces collection changed");
            }
        }

        void DeleteMindscapeSeries(Trace trace)
        {
              // Matching on the trace Id removes every series built for that trace, both line and
              // dot, because each one has the trace as its DataContext. ToList takes a copy so
              // that Series can be changed during the loop.
              var oldSeries = Order(Series
                .Where(s=>(s.DataContext as Trace).Id == trace.Id))
                .ToList();
            oldSeries.Each(s =>
            {
                Series.Remove(s);
            });
        }
        static IEnumerable<PolarSeries> Order(IEnumerable<PolarSeries> series)
        {
            return series.OrderByDescending(s=>(s.DataContext as Trace).LineStyle);
        }
        void CreateMindscapeSeries(Trace trace)
        {

            CreateMindscapeLineSeries(trace);
            CreateMindscapeDotSeries(trace);
        }
        /// <summary>
        /// Returns a new Style on each call, with round line joins and a stroke thickness of 1.
        /// </summary>
        private Style GetLineStyle()
        {
            return new Style(typeof(Path))
            {
                Setters =
                        {
                            new Setter(Shape.StrokeLineJoinProperty, PenLineJoin.Round),
                            new Setter(Shape.StrokeThicknessProperty, 1d),
                        }
            };
        }

        void CreateMindscapeDotSeries(Trace trace)
        {
            PolarSeries series = null;
            string path = "DotSamples";
            series = new PolarScatterSeries() { ClipToBounds = true };
            // Binding to this control's SymbolStyle restyles every dot series whenever that
            // property changes.
            series.SetBinding(PolarPointSeriesBase.SymbolStyleProperty, new Binding("SymbolStyle") { Source = this });
            series.DataContext = trace;
            // Points come from the trace's DotSamples. Rho and theta are read from each sample
            // through the trace's YPath and XPath.
            series.SetBinding(PolarSeries.ItemsSourceProperty, new Binding(path) { Source = trace });
            series.RhoBinding = new Binding(trace.YPath);
            series.ThetaBinding = new Binding(trace.XPath);
            Series.Add(series);
        }
        void CreateMindscapeLineSeries(Trace trace)
        {
            // The trace and the four-argument CreateMindscapeSeries overload are passed to
            // DiscriminatorTrace. That overload receives a sample collection and a brush; the
            // DiscriminatorTrace instance itself is not kept.
            var colorMap = new DiscriminatorTrace(trace, CreateMindscapeSeries);
        }
        /// <summary>
        /// Adds one open line series in the given colour, titled with the trace title and bound
        /// directly to the given sample collection.
        /// </summary>
        void CreateMindscapeSeries(Trace trace, ManualObservableCollection<DataSample> samples, LineStyle lineStyle, Brush color)
        {
            PolarSeries series;
            var line_series = new PolarLineSeries()
            {
                SeriesBrush = color,
                Title = trace.TraceTitle,
                IsClosed = false,
                ClipToBounds = true,
                LineStyle = GetLineStyle()
            };
            series = line_series;
            series.DataContext = trace;
            series.SetBinding(PolarSeries.ItemsSourceProperty, new Binding { Source = samples });
            series.RhoBinding = new Binding(trace.YPath);
            series.ThetaBinding = new Binding(trace.XPath);
            Series.Add(series);
        }

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }



        #endregion

    }
}
