/*
 * Plot control that draws only traces styled as states, each as a scatter series using the
 * StateSymbol style, with multiple Y axes inherited from its base.
 */
namespace Normevex.CoreDisplay.Controls
{
	using System.Collections.Generic;

	using Normevex.Core;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.Extensions;

	using Mindscape.WpfElements.Charting;

	public class StatesPlotControl : MultipleAxisPlotControl
	{
		protected override IList<DataSeries> CreateMindscapeSeries(Trace trace)
		{
			// && binds tighter than ||, so a trace is rejected when it is null or when both
			// LineColor and Opacity are zero.
			if (trace.IsNull() || trace.LineColor == 0 && trace.Opacity == 0)
			{
				Log.AtError("Plot control setting line series to a null color");
				return new List<DataSeries>();
			}

			// Only traces drawn as states get a series
			if (trace.LineStyle != (int)LineStyle.State)
			{
				return new List<DataSeries>();
			}

			var data = new ScatterSeries();
	        data.SymbolStyle = this.TryFindResource("StateSymbol") as System.Windows.Style;
	        data.Opacity = 1d;

			SetupBindings(data, trace, "DataSamples");

			return new List<DataSeries> { data };
		}
	}
}
