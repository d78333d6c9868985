// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate
{
    using System.Windows.Media;

    /// <summary>
    /// Which view of the chart is shown.
    /// </summary>
    public enum ActiveView
    {
        View3D,
        ViewPie3D,
        ViewPolar,
    }

    public enum LinePattern
    {
        Solid = 0,
    }

    public enum LineAntialias
    {
        None,
        Normal,
    }

    public enum GradientFill
    {
        Solid,
    }

    public enum RectFillStyle
    {
        ColorOnly,
    }

    public enum Shape
    {
        Circle,
        Diamond,
    }

    public enum MouseOverHighlight
    {
        None,
        Fill,
    }

    public enum FontsRenderingQuality
    {
        Regular4x,
    }

    public enum CoordinateSystem
    {
        AxisValues,
    }

    /// <summary>
    /// Colours the chart uses when none is set.
    /// </summary>
    public static class DefaultColors
    {
        public static Color AnnotationArrowWPF
        {
            get { return Colors.Black; }
        }
    }

    /// <summary>
    /// Font settings of a text item.
    /// </summary>
    public class WpfFont
    {
        public FontFamily Family { get; set; } = new FontFamily("Segoe UI");

        public double Size { get; set; } = 10;

        public bool Bold { get; set; }
    }

    /// <summary>
    /// How a line is drawn.
    /// </summary>
    public class LineStyle
    {
        public LinePattern Pattern { get; set; }

        public double Width { get; set; } = 1;

        public Color Color { get; set; } = Colors.White;

        public LineAntialias AntiAliasing { get; set; } = LineAntialias.Normal;
    }

    /// <summary>
    /// How an area is filled.
    /// </summary>
    public class Fill
    {
        public Color Color { get; set; }

        public Color GradientColor { get; set; }

        public GradientFill GradientFill { get; set; }

        public RectFillStyle Style { get; set; }
    }

    /// <summary>
    /// How a point or marker symbol is drawn.
    /// </summary>
    public class PointShapeStyle
    {
        public Shape Shape { get; set; }

        public double Width { get; set; } = 5;

        public double Height { get; set; } = 5;

        public Color Color1 { get; set; }

        public Color Color2 { get; set; }

        public float Angle { get; set; }
    }

    /// <summary>
    /// A title: its text and whether it shows.
    /// </summary>
    public class ChartTitle
    {
        public string Text { get; set; }

        public bool Visible { get; set; } = true;
    }

    /// <summary>
    /// A legend box; it can be hidden.
    /// </summary>
    public class LegendBox
    {
        public bool Visible { get; set; } = true;
    }

    /// <summary>
    /// Grid lines of an axis.
    /// </summary>
    public class GridOptions
    {
        public bool Visible { get; set; } = true;

        public Color Color { get; set; }
    }

    /// <summary>
    /// Rendering settings of the chart.
    /// </summary>
    public class ChartRenderOptions
    {
        public FontsRenderingQuality FontsQuality { get; set; }
    }
}
