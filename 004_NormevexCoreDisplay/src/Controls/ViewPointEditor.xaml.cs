/*
 * Links the editor's checkbox, sliders and text boxes in both directions with the camera and
 * dimensions of a LightningChart 3D or pie-3D view. Assigning Chart selects the active view,
 * subscribes to its CameraViewChanged event, copies the chart's state into the controls and then
 * writes the controls back to the camera. After that, each control's change handler writes its one
 * value straight to the view, and camera changes raised by the chart flow back through
 * SetControlValuesFromChart. Bulk writes to the controls are bracketed by DisableChangedEvents and
 * EnabledChangedEvents so that those writes do not echo back into the camera.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using Arction.WPF.LightningChartUltimate;
    using Arction.WPF.LightningChartUltimate.Views.View3D;
    using Arction.WPF.LightningChartUltimate.Views.ViewPie3D;

    /// <summary>
    /// Interaction logic for ViewPointEditor.xaml
    /// </summary>
    public partial class ViewPointEditor : UserControl
    {
        /// <summary>
        /// The slider handlers are kept as delegate fields so that DisableChangedEvents removes the
        /// same instances that EnabledChangedEvents added.
        /// </summary>
        private RoutedPropertyChangedEventHandler<double> m_distanceSliderValueChanged;
        private RoutedPropertyChangedEventHandler<double> m_horizontalSliderValueChanged;
        private LightningChartUltimate m_chart;
        /// <summary>
        /// The view the controls edit. The Chart setter sets it to null when the chart's active
        /// view is neither View3D nor ViewPie3D, and then every change handler does nothing.
        /// </summary>
        private View3DBase m_view;
        private RoutedPropertyChangedEventHandler<double> m_sideSliderValueChanged;
        private RoutedPropertyChangedEventHandler<double> m_verticalSliderValueChanged;

        public ViewPointEditor()
        {
            InitializeComponent();
            m_chart = null;
            m_view = null;

            m_distanceSliderValueChanged = sliderDistance_ValueChanged;
            m_horizontalSliderValueChanged = sliderHorizontalRotation_ValueChanged;
            m_sideSliderValueChanged = sliderSideRotation_ValueChanged;
            m_verticalSliderValueChanged = sliderVerticalRotation_ValueChanged;
            // Named controls exist only after InitializeComponent, so the handlers are attached
            // after it.
            EnabledChangedEvents();
        }

        public LightningChartUltimate Chart
        {
            get => m_chart;

            set
            {
                m_chart = value;

                if(m_chart != null)
                {
                    // Only View3D and ViewPie3D are edited; each raises CameraViewChanged with its
                    // own view type, hence the two handler overloads below.
                    switch(m_chart.ActiveView)
                    {
                        case ActiveView.View3D:
                            m_view = m_chart.View3D;
                            if(m_view != null)
                            {
                                ((View3D) m_view).CameraViewChanged += ViewPointEditor_CameraViewChanged;
                            }

                            break;
                        case ActiveView.ViewPie3D:
                            m_view = m_chart.ViewPie3D;
                            if(m_view != null)
                            {
                                ((ViewPie3D) m_view).CameraViewChanged += ViewPointEditor_CameraViewChanged;
                            }

                            break;
                        default:
                            m_view = null;
                            break;
                    }
                }

                // Reads the chart into the controls first, then writes those clamped or rounded
                // slider values back, so the camera ends up matching what the controls show.
                SetControlValuesFromChart();
                SetViewPoint();
            }
        }

        /// <summary>
        /// Detaches every control handler. It must be paired with EnabledChangedEvents, because
        /// each call to that method subscribes the handlers once more.
        /// </summary>
        private void DisableChangedEvents()
        {
            checkBoxOrthogonal.Checked -= new RoutedEventHandler(checkBoxOrthogonal_CheckedChanged);
            checkBoxOrthogonal.Unchecked -= new RoutedEventHandler(checkBoxOrthogonal_CheckedChanged);

            sliderDistance.ValueChanged -= m_distanceSliderValueChanged;
            sliderHorizontalRotation.ValueChanged -= m_horizontalSliderValueChanged;
            sliderSideRotation.ValueChanged -= m_sideSliderValueChanged;
            sliderVerticalRotation.ValueChanged -= m_verticalSliderValueChanged;

            textBoxExDepth.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(textBoxExDepth_TextChanged);
            textBoxExHeight.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(textBoxExHeight_TextChanged);
            textBoxExWidth.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(textBoxExWidth_TextChanged);

            textBoxExCameraX.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(textBoxExCameraX_TextChanged);
            textBoxExCameraY.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(textBoxExCameraY_TextChanged);
            textBoxExCameraZ.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(textBoxExCameraZ_TextChanged);
        }

        private void EnabledChangedEvents()
        {
            checkBoxOrthogonal.Checked += new RoutedEventHandler(checkBoxOrthogonal_CheckedChanged);
            checkBoxOrthogonal.Unchecked += new RoutedEventHandler(checkBoxOrthogonal_CheckedChanged);

            sliderDistance.ValueChanged += m_distanceSliderValueChanged;
            sliderHorizontalRotation.ValueChanged += m_horizontalSliderValueChanged;
            sliderSideRotation.ValueChanged += m_sideSliderValueChanged;
            sliderVerticalRotation.ValueChanged += m_verticalSliderValueChanged;

            textBoxExDepth.TextChanged += new System.Windows.Controls.TextChangedEventHandler(textBoxExDepth_TextChanged);
            textBoxExHeight.TextChanged += new System.Windows.Controls.TextChangedEventHandler(textBoxExHeight_TextChanged);
            textBoxExWidth.TextChanged += new System.Windows.Controls.TextChangedEventHandler(textBoxExWidth_TextChanged);

            textBoxExCameraX.TextChanged += new System.Windows.Controls.TextChangedEventHandler(textBoxExCameraX_TextChanged);
            textBoxExCameraY.TextChanged += new System.Windows.Controls.TextChangedEventHandler(textBoxExCameraY_TextChanged);
            textBoxExCameraZ.TextChanged += new System.Windows.Controls.TextChangedEventHandler(textBoxExCameraZ_TextChanged);
        }

        /// <summary>
        /// Copies camera and dimension values into the controls with handlers detached; otherwise
        /// each slider or text assignment would fire its handler and write the rounded value back
        /// to the camera mid-copy.
        /// </summary>
        private void SetControlValuesFromChart()
        {
            if(m_view != null)
            {
                DisableChangedEvents();

                checkBoxOrthogonal.IsChecked = m_view.Camera.OrthographicCamera;

                double newXvalue = m_view.Camera.RotationX;
                // Vertical rotation is clamped to [-90, 90] and rounded, so 97.6 becomes 90 and
                // 45.6 becomes 46.
                if(newXvalue > 90)
                {
                    newXvalue = 90;
                }

                if(newXvalue < -90)
                {
                    newXvalue = -90;
                }

                sliderVerticalRotation.Value = (int) System.Math.Round(newXvalue);

                // Horizontal rotation is clamped to [-180, 180] but truncated by the int cast, so
                // -12.7 becomes -12; side rotation and distance below are truncated without
                // clamping.
                double newValue = m_view.Camera.RotationY;
                if(newValue > 180)
                {
                    newValue = 180;
                }

                if(newValue < -180)
                {
                    newValue = -180;
                }

                sliderHorizontalRotation.Value = (int) newValue;
                sliderSideRotation.Value = (int) m_view.Camera.RotationZ;
                sliderDistance.Value = (int) m_view.Camera.ViewDistance;

                // Dimensions and camera target are shown as truncated whole numbers, so 12.9 reads
                // 12.
                textBoxExWidth.Text = ((int) m_view.Dimensions.X).ToString();
                textBoxExHeight.Text = ((int) m_view.Dimensions.Y).ToString();
                textBoxExDepth.Text = ((int) m_view.Dimensions.Z).ToString();

                textBoxExCameraX.Text = ((int) m_view.Camera.Target.X).ToString();
                textBoxExCameraY.Text = ((int) m_view.Camera.Target.Y).ToString();
                textBoxExCameraZ.Text = ((int) m_view.Camera.Target.Z).ToString();

                // Handlers are reattached only inside the null check, so when no view is set they
                // are left as they were.
                EnabledChangedEvents();
            }
        }

        /// <summary>
        /// Needs both a chart and a view. It writes the checkbox and slider values to the camera
        /// between BeginUpdate and EndUpdate, but not the text-box values.
        /// </summary>
        private void SetViewPoint()
        {
            if(m_chart == null || m_view == null)
            {
                return;
            }

            m_chart.BeginUpdate();

            m_view.Camera.OrthographicCamera = checkBoxOrthogonal.IsChecked.Value;
            m_view.Camera.RotationX = sliderVerticalRotation.Value;
            m_view.Camera.RotationY = sliderHorizontalRotation.Value;
            m_view.Camera.RotationZ = sliderSideRotation.Value;
            m_view.Camera.ViewDistance = sliderDistance.Value;

            m_chart.EndUpdate();
        }

        /// <summary>
        /// Setting the slider fires its handler when the value changes and handlers are attached;
        /// SetViewPoint then rewrites every camera angle and the distance from the controls.
        /// </summary>
        public void SetViewDistance(int distance)
        {
            sliderDistance.Value = distance;
            SetViewPoint();
        }

        /// <summary>
        /// Keeps the controls in step when the camera is changed from the chart side.
        /// </summary>
        private void ViewPointEditor_CameraViewChanged(Camera3D newCameraViewPoint, View3D view, LightningChartUltimate chart)
        {
            SetControlValuesFromChart();
        }

        private void ViewPointEditor_CameraViewChanged(Camera3D newCameraViewPoint, ViewPie3D view, LightningChartUltimate chart)
        {
            SetControlValuesFromChart();
        }

        /// <summary>
        /// Sets orthographic mode, vertical rotation 90 and the other two rotations 0 with handlers
        /// detached, so the assignments do not each write to the camera; SetViewPoint then applies
        /// them together.
        /// </summary>
        private void buttonTopView2D_Click(object sender, RoutedEventArgs e)
        {
            DisableChangedEvents();

            checkBoxOrthogonal.IsChecked = true;
            sliderVerticalRotation.Value = 90;
            sliderHorizontalRotation.Value = 0;
            sliderSideRotation.Value = 0;
            SetViewPoint();

            EnabledChangedEvents();
        }

        /// <summary>
        /// Each slider handler pushes only its own value and runs only while handlers are attached.
        /// </summary>
        private void sliderVerticalRotation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(m_view != null)
            {
                m_view.Camera.RotationX = sliderVerticalRotation.Value;
            }
        }

        private void sliderHorizontalRotation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(m_view != null)
            {
                m_view.Camera.RotationY = sliderHorizontalRotation.Value;
            }
        }

        private void sliderSideRotation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(m_view != null)
            {
                m_view.Camera.RotationZ = sliderSideRotation.Value;
            }
        }

        private void sliderDistance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(m_view != null)
            {
                m_view.Camera.ViewDistance = sliderDistance.Value;
            }
        }

        /// <summary>
        /// Handles both Checked and Unchecked, so it reads IsChecked rather than relying on which
        /// event arrived.
        /// </summary>
        private void checkBoxOrthogonal_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if(m_view != null)
            {
                m_view.Camera.OrthographicCamera = checkBoxOrthogonal.IsChecked.Value;
                // The distance slider is enabled only while the camera is not orthographic.
                sliderDistance.IsEnabled = !checkBoxOrthogonal.IsChecked.Value;
            }
        }

        /// <summary>
        /// Parses with the current culture. Text that does not parse, such as an empty box or a
        /// lone minus sign, throws and is swallowed, which leaves the dimension at its last value
        /// until the text becomes a valid number.
        /// </summary>
        private void textBoxExWidth_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(m_view != null)
            {
                try
                {
                    float newWidth = float.Parse(textBoxExWidth.Text);
                    m_view.Dimensions.X = newWidth;
                }
                catch { }
            }
        }

        private void textBoxExHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(m_view != null)
            {
                try
                {
                    float newHeight = float.Parse(textBoxExHeight.Text);
                    m_view.Dimensions.Y = newHeight;
                }
                catch { }
            }
        }

        private void textBoxExDepth_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(m_view != null)
            {
                try
                {
                    float newDepth = float.Parse(textBoxExDepth.Text);
                    m_view.Dimensions.Z = newDepth;
                }
                catch { }
            }
        }

        /// <summary>
        /// The camera-target boxes follow the same parse-and-ignore rule as the dimension boxes.
        /// </summary>
        private void textBoxExCameraX_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(m_view != null)
            {
                try
                {
                    float newX = float.Parse(textBoxExCameraX.Text);
                    m_view.Camera.Target.X = newX;
                }
                catch { }
            }
        }

        private void textBoxExCameraY_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(m_view != null)
            {
                try
                {
                    float newY = float.Parse(textBoxExCameraY.Text);
                    m_view.Camera.Target.Y = newY;
                }
                catch { }
            }
        }

        private void textBoxExCameraZ_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(m_view != null)
            {
                try
                {
                    float newZ = float.Parse(textBoxExCameraZ.Text);
                    m_view.Camera.Target.Z = newZ;
                }
                catch { }
            }
        }
    }
}
