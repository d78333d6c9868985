using System.Windows.Controls;
using Arction.WPF.LightningChartUltimate;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls
{
	/// <summary>
	/// A plot hosted in a LightningChart (3D waterfall and spectrogram plots).
	/// </summary>
	public class ArctionPlotControl : Grid
	{
		internal LightningChartUltimate lightningChart;

		public ArctionPlotControl()
		{
			lightningChart = new LightningChartUltimate();
			Children.Add(lightningChart);
		}

		public LightningChartUltimate LightningChart => lightningChart;

		public PlotTypes PlotType { get; set; }
	}
}
