// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.Views.ViewPie3D
{
    using Arction.WPF.LightningChartUltimate.Views.View3D;

    public delegate void PieCameraViewChangedEventHandler(Camera3D newCameraViewPoint, ViewPie3D view, LightningChartUltimate chart);

    /// <summary>
    /// The 3D pie view.
    /// </summary>
    public class ViewPie3D : View3DBase
    {
        public ViewPie3D(LightningChartUltimate owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Raised when the camera moves.
        /// </summary>
        public event PieCameraViewChangedEventHandler CameraViewChanged;
    }
}
