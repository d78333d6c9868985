// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System.Collections.ObjectModel;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// The grid behind a chart's plot area. Stripe brushes are used in turn for the horizontal bands.
    /// </summary>
    public class ChartGrid : Control
    {
        private readonly Collection<Brush> horizontalStripeBrushes = new Collection<Brush>();

        public Collection<Brush> HorizontalStripeBrushes
        {
            get { return horizontalStripeBrushes; }
        }
    }
}
