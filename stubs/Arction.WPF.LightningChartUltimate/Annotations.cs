// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.Annotations
{
    using Arction.WPF.LightningChartUltimate.Axes;
    using Arction.WPF.LightningChartUltimate.Views.ViewPolar;

    public enum AnnotationStyle
    {
        Simple,
    }

    public enum AnnotationPolarSizing
    {
        Auto,
    }

    /// <summary>
    /// Text style of an annotation.
    /// </summary>
    public class AnnotationTextStyle
    {
        public WpfFont Font { get; } = new WpfFont();
    }

    /// <summary>
    /// An offset in pixels.
    /// </summary>
    public class PointDoubleXY
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// A position given as polar axis values.
    /// </summary>
    public class PolarAxisValues
    {
        public double Angle { get; set; }

        public double Amplitude { get; set; }
    }

    /// <summary>
    /// A text box in the polar view pointing at a target given in axis values.
    /// </summary>
    public class AnnotationPolar
    {
        public AnnotationPolar(ViewPolar view, AxisPolar axis)
        {
            View = view;
            Axis = axis;
        }

        public ViewPolar View { get; private set; }

        public AxisPolar Axis { get; private set; }

        public AnnotationStyle Style { get; set; }

        public string Text { get; set; }

        public AnnotationTextStyle TextStyle { get; } = new AnnotationTextStyle();

        public LineStyle BorderLineStyle { get; } = new LineStyle();

        public CoordinateSystem LocationCoordinateSystem { get; set; }

        public PointDoubleXY LocationRelativeOffset { get; } = new PointDoubleXY();

        public PolarAxisValues TargetAxisValues { get; } = new PolarAxisValues();

        public AnnotationPolarSizing Sizing { get; set; }

        public Fill Fill { get; } = new Fill();

        public bool MoveByMouse { get; set; } = true;

        public bool ResizeByMouse { get; set; } = true;

        public bool RotateByMouse { get; set; } = true;

        public bool TargetMoveByMouse { get; set; } = true;
    }
}
