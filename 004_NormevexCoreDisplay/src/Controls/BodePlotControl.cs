/*
 * Bode plot control that draws each trace as one line series per run of samples sharing a state,
 * plus the series from the two-argument CreateMindscapeSeries overload. DiscriminatorTrace does
 * the splitting and calls back into the private CreateMindscapeSeries once for each run. That
 * callback builds a LineSeries, binds it to the trace and its run, and adds it straight to Series.
 * Only the overload's series is returned to the caller; the per-run series reach the chart through
 * Series.Add.
 */
using System.Collections.Generic;

namespace Normevex.CoreDisplay.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    using Mindscape.WpfElements.Charting;

    using Core.Client;
    using Core.Client.Helpers;
    using Core.Domain.CMS;
    using Normevex.Client.CMS.Controls;

    public class BodePlotControl : PlotControl
    {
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
            // The DiscriminatorTrace is not stored. Its handlers on the trace's events keep it
            // reachable for as long as the trace is, so runs are rebuilt on later sample changes.
            new DiscriminatorTrace(trace, CreateMindscapeSeries);
        }
        void CreateMindscapeSeries(Trace trace, ManualObservableCollection<DataSample> samples, LineStyle lineStyle,
                                    System.Windows.Media.Brush color)
        {
            var series = new LineSeries
                             {
                                 SeriesBrush = color, Title = trace.TraceTitle, LineStyle = GetLineStyle(trace.NameId)
                             };
    
            ForceYAxisTitle(trace, series);
    
    #pragma warning disable 0618 // Type or member is obsolete, but using it at all is fine!
            SetupToolTipBinding(series, trace);
    #pragma warning restore 0618 // Type or member is obsolete, but using it at all is fine!
            series.SetBinding(DataSeries.AllowsDataSamplingProperty, new Binding("AllowDataSampling") { Source = this });
    
            var isEnabledBinding = new BoolBinding("Active", Visibility.Visible, Visibility.Collapsed)
                                       {
                                           Source = trace
                                       };
            // Visibility follows the trace's Active flag: Visible when true, Collapsed otherwise.
            BindingOperations.SetBinding(series, UIElement.VisibilityProperty, isEnabledBinding);
    
            EnableDataSampling(series);
    
            series.SetBinding(DataSeries.ItemsSourceProperty, new Binding { Source = samples });
            series.XBinding = new Binding(trace.XPath);
            // AlternateYPath, when set, replaces the trace's own Y path for every segment.
            series.YBinding = string.IsNullOrEmpty(AlternateYPath) ? new Binding(trace.YPath) : new Binding(AlternateYPath);
            series.DataContext = trace;
            Series.Add(series);
        }
    }
}
