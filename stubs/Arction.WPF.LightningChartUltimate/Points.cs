// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate
{
    using System.Windows.Media;

    /// <summary>
    /// A point of a 3D point-line series.
    /// </summary>
    public struct SeriesPoint3D
    {
        public SeriesPoint3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }

    /// <summary>
    /// A node of a 3D surface grid, with its colour.
    /// </summary>
    public struct SurfacePoint
    {
        public SurfacePoint(double x, double y, double z, Color color)
        {
            X = x;
            Y = y;
            Z = z;
            Color = color;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public Color Color { get; set; }
    }

    /// <summary>
    /// A position in 3D space that can be changed in place.
    /// </summary>
    public class PointDoubleXYZ
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
