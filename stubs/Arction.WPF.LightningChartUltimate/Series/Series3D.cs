// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.Series3D
{
    using Arction.WPF.LightningChartUltimate.Views.View3D;

    /// <summary>
    /// Which of the view's axes a 3D series is plotted against.
    /// </summary>
    public enum Axis3DBinding
    {
        Primary,
    }

    /// <summary>
    /// A series of points in the 3D view, drawn as points and/or a line through them.
    /// </summary>
    public class PointLineSeries3D
    {
        public PointLineSeries3D(View3D view, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding)
        {
            View = view;
        }

        public View3D View { get; private set; }

        public SeriesPoint3D[] Points { get; set; } = new SeriesPoint3D[0];

        public LineStyle LineStyle { get; } = new LineStyle();

        public bool LineVisible { get; set; } = true;

        public bool PointsVisible { get; set; } = true;

        public bool MouseInteraction { get; set; } = true;

        /// <summary>
        /// Removes all points.
        /// </summary>
        public void Clear()
        {
            Points = new SeriesPoint3D[0];
        }
    }

    /// <summary>
    /// A waterfall (rows of spectra) in the 3D view; SizeZ is the number of rows.
    /// </summary>
    public class WaterfallSeries3D
    {
        public int SizeZ { get; set; }
    }
}
