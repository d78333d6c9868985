/*
 * Draws the chart grid with alternating horizontal stripes: a transparent band, then one painted
 * with the application's ChartGridBrush resource.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Mindscape.WpfElements.Charting;

namespace Normevex.CoreDisplay.Controls
{
	public class StripedChartGrid : ChartGrid
	{
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);

			TryFindResource("ChartGridBrush");

			HorizontalStripeBrushes.Add(Brushes.Transparent);
			HorizontalStripeBrushes.Add((Brush)Application.Current.TryFindResource("ChartGridBrush"));
		}
	}
}
