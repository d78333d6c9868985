/*
 * Builds the line series for a Bode plot. Each trace is handed to a TraceSegmentColorizer along
 * with a callback that turns a sample collection and a brush into a bound LineSeries. A solid-line
 * series from the base overload is returned as the result.
 */
using Arction.WPF.LightningChartUltimate.Axes;
using Mindscape.WpfElements.Charting;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Controls
{
    public class BodePlotControl : PlotControl
    {


        protected override IList<DataSeries> CreateMindscapeSeries(Trace trace)
        {
            // The colorizer gets the private three-argument overload as its callback. Each series
            // built through that callback is added straight to Series, not to the returned list.
            CreateMindscapeLineSeries(trace);
            return new List<DataSeries>(new[] { CreateMindscapeSeries(trace, LineStyle.SolidLine) });
        }

        protected void CreateMindscapeLineSeries(Trace trace)
        {
            new TraceSegmentColorizer(trace ,CreateMindscapeSeries);           
        }

        private void CreateMindscapeSeries(Trace trace, ObservableCollection<DataSample> samples, Brush color)
        {
            var series = new LineSeries
            {
                SeriesBrush = color,
                Title = trace.TraceTitle,
                LineStyle = GetLineStyle()
            };
            var xp = trace.XPath;
            // A non-empty AlternateYPath overrides the trace's own Y path for every series built
            // here.
            var yp = string.IsNullOrEmpty(AlternateYPath)? trace.YPath : AlternateYPath;
            ForceYAxisTitle(trace, series);
            SetupToolTipBinding(series, trace);

            var visibleBinding = new BoolBinding("Active", Visibility.Visible, Visibility.Collapsed) { Source = trace };
            BindingOperations.SetBinding(series, UIElement.VisibilityProperty, visibleBinding);

            EnableDataSampling(series);

            // Items come from the samples collection passed in, not from the trace as a whole, so
            // each series shows only that collection.
            series.SetBinding(DataSeries.ItemsSourceProperty, new Binding { Source = samples });
            series.XBinding = new Binding(xp);
            series.YBinding = new Binding(yp);
            series.DataContext = trace;
            Series.Add(series);
        }
    }
}
