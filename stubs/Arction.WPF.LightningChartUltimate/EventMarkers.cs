// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.EventMarkers
{
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// The label of an event marker.
    /// </summary>
    public class EventMarkerLabel
    {
        public string Text { get; set; }

        public Color Color { get; set; }

        public WpfFont Font { get; } = new WpfFont();

        public double Angle { get; set; }

        public double Distance { get; set; }
    }

    /// <summary>
    /// A symbol with a label at an angle and amplitude of a polar axis.
    /// </summary>
    public class PolarEventMarker
    {
        public event MouseEventHandler MouseOverOn;

        public event MouseEventHandler MouseOverOff;

        public int AssignPolarAxisIndex { get; set; }

        public double Amplitude { get; set; }

        public double AngleValue { get; set; }

        public PointShapeStyle Symbol { get; } = new PointShapeStyle();

        public EventMarkerLabel Label { get; } = new EventMarkerLabel();

        public bool MoveByMouse { get; set; } = true;

        public bool Visible { get; set; } = true;

        public object Tag { get; set; }
    }

    public class PolarEventMarkerObservableCollection : ObservableCollection<PolarEventMarker>
    {
    }
}
