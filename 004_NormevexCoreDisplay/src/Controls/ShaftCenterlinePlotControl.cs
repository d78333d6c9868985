/*
 * Shaft centerline plot that ties the Y amplitude range of its Container data context to the
 * bearing clearances. When the axis is auto-scaled, the range is fixed at half the larger
 * clearance on either side of zero; when the user has scaled it manually, those limits are
 * cleared. The range is recomputed on load, on a data context change, on an indexer, unit or
 * auto-scaling change in the container, and when a trace's Unit changes. The container's
 * PropertyChanged is subscribed only while the control is loaded. Series are built as in the Bode
 * plot: one per same-state run via DiscriminatorTrace, plus the series from the two-argument
 * overload.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Mindscape.WpfElements.Charting;

using Normevex.CoreDisplay.ViewModels;

using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Container = Normevex.Core.Domain.CMS.Container;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using System;

namespace Normevex.CoreDisplay.Controls
{
    public class ShaftCenterlinePlotControl : SingleAxisPlotControl
    {
        public ShaftCenterlinePlotControl() :base()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is Container)
            {
                (DataContext as Container).PropertyChanged += OnContainerPropertyChanged;
            }
            // Runs even when the data context is not a Container; the action then returns without
            // effect.
            UpdateTraceAmplitudes();

        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is Container)
            {
                (DataContext as Container).PropertyChanged -= OnContainerPropertyChanged;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is Container)
            {
                (e.OldValue as Container).PropertyChanged -= OnContainerPropertyChanged;
            }
            // Subscribing only when loaded leaves subscription to OnLoaded otherwise, so the
            // handler is not attached twice.
            if (IsLoaded && e.NewValue is Container)
            {
                (e.NewValue as Container).PropertyChanged += OnContainerPropertyChanged;
            }
            UpdateTraceAmplitudes();
        }

        private void OnContainerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var container = sender as Container;
            if (container == null)
            {
                return;
            }
            // Item[] is the name raised for changes to the container's indexer, which holds the
            // clearance values read in UpdateTraceAmplitudes.
            if (e.PropertyName == "Item[]" ||
                e.PropertyName == "UnitOfMeasurement" ||
                e.PropertyName == "AutoScalingY")
            {
                UpdateTraceAmplitudes();
            }
        }

        /// <summary>
        /// This updates the shaft centerline plot to be independent of zoom
        /// </summary>
        private void UpdateTraceAmplitudes()
        {
            // The work is passed to UI.Update at Normal dispatcher priority. The data context is
            // read inside the action, so whichever container is current at that time is used.
            UI.Update(new Action(() =>
            {
                var container = DataContext as Container;
                if (container == null)
                {
                    return;
                }
                if(YPrimaryRange.IsManualScaled)
                {
                    container.TraceAmplitudeMaximumOverride = null;
                    container.TraceAmplitudeMinimumOverride = null;
                }
                else
                {
                    // The unboxing casts require both clearance entries to hold float values. With
                    // horizontal 0.3 and vertical 0.4, the larger value is 0.4 and the range
                    // becomes -0.2 to 0.2, centred on zero whatever the zoom.
                    var container_ = (float)container["Horizontal Bearing Clearance"];
                    var containerRad = (float)container["Vertical Bearing Clearance"];
                    var containerClearance = Math.Max(containerRad, container_);
                    container.TraceAmplitudeMaximumOverride = 0.5 * containerClearance;
                    container.TraceAmplitudeMinimumOverride = -0.5 * containerClearance;
                }
                
                // Raised whether the overrides were set or cleared, so bindings to the amplitude
                // properties re-read them.
                container.Notify("AmplitudeMaximum");
                container.Notify("AmplitudeMinimum");
            }), string.Empty, DispatcherPriority.Normal);
        }
        protected override IList<DataSeries> CreateMindscapeSeries(Trace trace)
        {
            CreateMindscapeLineSeries(trace);
            return new List<DataSeries>
                       {
                           CreateMindscapeSeries(trace, LineStyle.Line)
                       };
        }
        protected void CreateMindscapeLineSeries(Trace trace)
        {
            new DiscriminatorTrace(trace, CreateMindscapeSeries);
        }
        void CreateMindscapeSeries(Trace trace, ManualObservableCollection<DataSample> samples, LineStyle lineStyle,
                                            System.Windows.Media.Brush color)
        {
            DataSeries series = null;
            if (HasMultipleYAxis)
            {
                // When AddAlternateYAxes yields null, no series is created and nothing is added
                // for this run.
                var axis = AddAlternateYAxes(trace);
                if (axis.IsNotNull())
                {
                    // On multiple axes the series carries the axis title rather than a series
                    // title.
                    series = new LineSeries {SeriesBrush = color, YAxisTitle = axis.Title, LineStyle=GetLineStyle(trace.NameId)};
                }
            }
            else
            {
                series = new LineSeries { SeriesBrush = color, Title = trace.TraceTitle, LineStyle = GetLineStyle(trace.NameId) };
            }

            if (series.IsNotNull())
            {
#pragma warning disable 0618 // Type or member is obsolete, but using it at all is fine!
                SetupToolTipBinding(series, trace);
#pragma warning restore 0618 // Type or member is obsolete, but using it at all is fine!
                series.SetBinding(DataSeries.AllowsDataSamplingProperty, new Binding("AllowDataSampling") { Source = this });

                var isEnabledBinding = new BoolBinding("Active", Visibility.Visible, Visibility.Collapsed)
                                           {
                                               Source = trace
                                           };
                BindingOperations.SetBinding(series, VisibilityProperty, isEnabledBinding);

                EnableDataSampling(series);

                series.SetBinding(DataSeries.ItemsSourceProperty, new Binding { Source = samples });
                series.XBinding = new Binding(trace.XPath);
                series.YBinding = string.IsNullOrEmpty(AlternateYPath) ? new Binding(trace.YPath) : new Binding(AlternateYPath);
                series.DataContext = trace;
                Series.Add(series);
            }
        }

        protected override void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnTracePropertyChanged(sender, e);

            // After the range is recomputed, Item[] is announced on the container, the same name
            // OnContainerPropertyChanged reacts to.
            if (e.PropertyName == "Unit")
            {
                UpdateTraceAmplitudes();
                UI.Update(new Action(() =>
                {
                    var container = DataContext as Container;
                    if (container.IsNotNull())
                    {
                        container.Change("Item[]");
                    }
                }), string.Empty, DispatcherPriority.Normal);
            }
        }
    }
}
