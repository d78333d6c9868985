// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.SeriesPolar
{
    using Arction.WPF.LightningChartUltimate.Axes;
    using Arction.WPF.LightningChartUltimate.Views.ViewPolar;

    /// <summary>
    /// A point of a polar series: an angle in degrees and an amplitude.
    /// </summary>
    public struct PolarSeriesPoint
    {
        public PolarSeriesPoint(double angle, double amplitude)
        {
            Angle = angle;
            Amplitude = amplitude;
        }

        public double Angle { get; set; }

        public double Amplitude { get; set; }
    }

    /// <summary>
    /// A series of points in the polar view, drawn as points and/or a line through them.
    /// </summary>
    public class PointLineSeriesPolar
    {
        public PointLineSeriesPolar(ViewPolar view, AxisPolar axis)
        {
            View = view;
            Axis = axis;
        }

        public ViewPolar View { get; private set; }

        public AxisPolar Axis { get; private set; }

        public PolarSeriesPoint[] Points { get; set; } = new PolarSeriesPoint[0];

        public LineStyle LineStyle { get; } = new LineStyle();

        public PointShapeStyle PointStyle { get; } = new PointShapeStyle();

        public bool Visible { get; set; } = true;

        public bool LineVisible { get; set; } = true;

        public bool PointsVisible { get; set; }

        public bool MouseInteraction { get; set; } = true;

        public object Tag { get; set; }
    }
}
