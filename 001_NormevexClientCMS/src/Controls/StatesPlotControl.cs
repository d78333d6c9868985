/*
 * Makes the scatter series for a state trace in the multi-axis plot. Traces that are null, have no
 * colour or aren't in the States line style get no series.
 */
using System.Collections.Generic;
using System.Windows;
using Mindscape.WpfElements.Charting;
using Normevex.Core;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls
{
    public class StatesPlotControl : MultipleAxisPlotControl
    {
        protected override IList<DataSeries> CreateMindscapeSeries(Trace trace)
        {
            // && binds tighter than ||. The check is trace == null OR (LineColor == 0 AND Opacity
            // == 0), so a zero colour with nonzero opacity still passes.
            if (trace == null || trace.LineColor == 0 && trace.Opacity == 0)
            {
                Log.AtError("Plot control setting line series to a null color");
                return new List<DataSeries>();
            }

            if (trace.LineStyle != (int)LineStyles.States)
                return new List<DataSeries>();

            var series = new ScatterSeries
            {
                SymbolStyle = TryFindResource("StateSymbol") as Style,
                Opacity = 1
            };

            // The series gets the StateSymbol style, or null if that resource isn't found, and its
            // points come from binding to the trace's DataSamples.
            SetupBindings(series, trace, "DataSamples");

            return new List<DataSeries> {series};
        }
    }
}
