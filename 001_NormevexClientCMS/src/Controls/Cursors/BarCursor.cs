using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Mindscape.WpfElements.Charting;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// BarCursor shows the value of each trace at the currently selected time
    /// </summary>
    public class BarCursor : SimpleCursor
    {
        /// <inheritdoc />
        public BarCursor()
        {
	       AddVertical = false;
            Name = "Bar";
            CursorTypeId = SimpleType;
        }

        /// <inheritdoc />
        protected override List<ChartValueDisplay> GetLabels(List<Tuple<System.Windows.Point, DataSample, Trace>> intercepts, int order = 0)
        {
            var labels = new List<ChartValueDisplay>();
            var series = Host.GetSeries();

            intercepts = intercepts.OrderBy(i => i.Item3.SortKey).ToList();
            var selectedTraceIntercept = intercepts.FirstOrDefault();

            if (selectedTraceIntercept == null)
                return labels;

            // Only bar series supply the selected time; other series types are ignored here.
            var limibar = series.Where(s => s is BarSeries).ToList(); 

            // find the first bar series
            var barSeries = limibar.FirstOrDefault(x => x.SelectedDataPoint != null);

            // get the domain value from the first bar series
            var dataPoint = barSeries?.SelectedDataPoint?.DataContext;
            // With no bar series holding a selected point, selSample is null and every label is
            // given a null sample.
            var selSample = dataPoint != null
                ? (DataSample) dataPoint
                : null;

            // for each series (trace) find the point on that series closest to the domain value from the bar series
            foreach (var intercept in intercepts)
            {
                var label = Host.GetLabel(intercept.Item3, Name, CursorTypeId, order);
                // Matches on exact TimeOffset equality, so a trace without a sample at that offset
                // gets a null sample.
                label.Sample = selSample == null ? null : label.Trace.DataSamples.FirstOrDefault(s => s.TimeOffset == selSample.TimeOffset);
                label.Order = order;
                UI.Update(()=>label.Point = intercept.Item1);

                label.NameId = Template;
                label.IsLabel = true;
                label.Point = intercept.Item1;
                labels.Add(label);
            }

            return labels;
        }
    }
}
