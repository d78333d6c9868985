// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.Views.ViewPolar
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Input;
    using Arction.WPF.LightningChartUltimate.Annotations;
    using Arction.WPF.LightningChartUltimate.Axes;
    using Arction.WPF.LightningChartUltimate.EventMarkers;
    using Arction.WPF.LightningChartUltimate.SeriesPolar;

    /// <summary>
    /// A slice of the polar view between two angles and two amplitudes.
    /// </summary>
    public class Sector
    {
        private bool highlighted;

        public Sector(ViewPolar view, AxisPolar axis)
        {
            View = view;
            Axis = axis;
        }

        public event MouseEventHandler MouseOverOn;

        public event MouseEventHandler MouseOverOff;

        public ViewPolar View { get; private set; }

        public AxisPolar Axis { get; private set; }

        public double BeginAngle { get; set; }

        public double EndAngle { get; set; }

        public double MinAmplitude { get; set; }

        public double MaxAmplitude { get; set; }

        public bool Behind { get; set; }

        public LineStyle BorderlineStyle { get; } = new LineStyle();

        public Fill Fill { get; } = new Fill();

        public MouseOverHighlight MouseHighlight { get; set; }

        public bool ShowInLegendBox { get; set; } = true;

        public bool MoveByMouse { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// True while the mouse-over highlight shows.
        /// </summary>
        public bool IsHighlighted()
        {
            return highlighted;
        }

        /// <summary>
        /// Clears the mouse-over highlight.
        /// </summary>
        public void RemoveHighlight()
        {
            highlighted = false;
        }
    }

    public class SectorObservableCollection : ObservableCollection<Sector>
    {
    }

    /// <summary>
    /// The polar view: its axes (one to start with), series, sectors, markers and annotations.
    /// </summary>
    public class ViewPolar
    {
        public ViewPolar(LightningChartUltimate owner)
        {
            Owner = owner;
            Axes.Add(new AxisPolar { Owner = this });
        }

        public LightningChartUltimate Owner { get; private set; }

        public List<AxisPolar> Axes { get; } = new List<AxisPolar>();

        public List<PointLineSeriesPolar> PointLineSeries { get; } = new List<PointLineSeriesPolar>();

        public SectorObservableCollection Sectors { get; } = new SectorObservableCollection();

        public PolarEventMarkerObservableCollection Markers { get; } = new PolarEventMarkerObservableCollection();

        public List<AnnotationPolar> Annotations { get; } = new List<AnnotationPolar>();

        public Fill GraphBackground { get; } = new Fill();

        public LegendBox LegendBox { get; } = new LegendBox();

        public Thickness Margins { get; set; }
    }
}
