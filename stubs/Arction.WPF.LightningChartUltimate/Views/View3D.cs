// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.Views.View3D
{
    using System.Collections.Generic;
    using Arction.WPF.LightningChartUltimate.Axes;
    using Arction.WPF.LightningChartUltimate.Series3D;

    /// <summary>
    /// Where the 3D camera stands and looks.
    /// </summary>
    public class Camera3D
    {
        public bool OrthographicCamera { get; set; }

        public double RotationX { get; set; }

        public double RotationY { get; set; }

        public double RotationZ { get; set; }

        public double ViewDistance { get; set; } = 100;

        public PointDoubleXYZ Target { get; } = new PointDoubleXYZ();
    }

    /// <summary>
    /// What the 3D views share: the chart they belong to and the camera.
    /// </summary>
    public abstract class View3DBase
    {
        protected View3DBase(LightningChartUltimate owner)
        {
            Owner = owner;
        }

        public LightningChartUltimate Owner { get; private set; }

        public Camera3D Camera { get; } = new Camera3D();

        /// <summary>
        /// Width (X), height (Y) and depth (Z) of the 3D model space.
        /// </summary>
        public PointDoubleXYZ Dimensions { get; } = new PointDoubleXYZ { X = 100, Y = 100, Z = 100 };
    }

    public delegate void CameraViewChangedEventHandler(Camera3D newCameraViewPoint, View3D view, LightningChartUltimate chart);

    /// <summary>
    /// The 3D view: its axes and point-line series.
    /// </summary>
    public class View3D : View3DBase
    {
        public View3D(LightningChartUltimate owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Raised when the camera moves.
        /// </summary>
        public event CameraViewChangedEventHandler CameraViewChanged;

        public AxisY3D YAxisPrimary3D { get; } = new AxisY3D();

        public AxisZ3D ZAxisPrimary3D { get; } = new AxisZ3D();

        public List<PointLineSeries3D> PointLineSeries3D { get; } = new List<PointLineSeries3D>();
    }
}
