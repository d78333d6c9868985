/*
 * Alternates horizontal chart stripes between transparent and the application's
 * StripedChartGridBrush resource, starting with transparent.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Mindscape.WpfElements.Charting;

namespace Normevex.Client.CMS.Controls
{
    public class StripedChartGrid : ChartGrid
    {
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            HorizontalStripeBrushes.Add(Brushes.Transparent);
            HorizontalStripeBrushes.Add((Brush)Application.Current.TryFindResource("StripedChartGridBrush"));
        }
    }
}
