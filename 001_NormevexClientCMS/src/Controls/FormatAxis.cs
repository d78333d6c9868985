using System;
using System.Windows;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    /// This class extends the chart axis so we can control formatting
    /// within the XAML.  Based on this: http://stackoverflow.com/a/5252337
    /// </summary>
    public class FormatAxis : SafeChartAxis
    {
        #region Constants

        /// <summary>
        /// Below this many pixels along the axis, every second label is shown.
        /// </summary>
        private const double ThumbnailSizeThreshold = 300.0;

        public const string DefaultLabelFormat = "{0:0.##}";

        #endregion

        /// <summary>
        /// Defines the NumberOfMajorTicksProperty.
        /// </summary>
        public static readonly DependencyProperty NumberOfMajorTicksProperty =
            DependencyProperty.Register("NumberOfMajorTicks", typeof(int), typeof(FormatAxis), new UIPropertyMetadata(3));

        /// <summary>
        /// Gets or sets the number of major ticks.
        /// </summary>
        public int NumberOfMajorTicks
        {
            get { return (int)GetValue(NumberOfMajorTicksProperty); }
            set { SetValue(NumberOfMajorTicksProperty, value); }
        }

        /// <summary>
        /// Defines the IsVertical property.
        /// </summary>
        public static readonly DependencyProperty IsVerticalProperty =
            DependencyProperty.Register("IsVertical", typeof(bool), typeof(FormatAxis), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets the IsVertical.
        /// </summary>
        public bool IsVertical
        {
            get { return (bool)GetValue(IsVerticalProperty); }
            set { SetValue(IsVerticalProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the FormatAxis class.
        /// </summary>
        public FormatAxis()
        {
            LabelFormat = DefaultLabelFormat;

            // Label density is recomputed on every resize, because it depends on the rendered size
            // of the parent.
            SizeChanged += (s, e) =>
            {
                UpdateScale();
            };
        }

        /// <summary>
        /// Update the step change based on the amount of space the axis is taking.
        /// </summary>
        private void UpdateScale()
        {
            //Change the scale of the axis based on size

            //Find the plot size
            var plotSize = (Parent as UIElement)?.RenderSize ?? new Size(0.0, 0.0);

            //Collect the size of the control holding the axis
            var parentSize = IsVertical
                ? plotSize.Height
                : plotSize.Width;

            //Holds the step between axis label tick marks
            LabelStep = (parentSize >= ThumbnailSizeThreshold)
                ? 1
                : 2;
        }

        /// <summary>
        /// Handle the change of a dependency Property.
        /// </summary>
        /// <param name="e">The argument by the dependency property changed event.</param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // The base runs first so Maximum and Minimum already hold their new values.
                base.OnPropertyChanged(e);

                var update = e.Property.Name == "Maximum" || e.Property.Name == "Minimum";
                var max = (double)Maximum;
                var min = (double)Minimum;
                // If either bound is NaN the spacing is left as it is, so it never becomes NaN.
                update &= !double.IsNaN(max);
                update &= !double.IsNaN(min);

                if (!update)
                {
                    return;
                }

                var size = max - min;
                if (UseSymmetricalScales && IsManualScaled)
                {
                    //Make it fit the largest trace
                    var larger = Math.Max(Math.Abs(max), Math.Abs(min));
                    // Symmetrical manual scales run from -larger to +larger. For example, max 3
                    // and min -5 give a span of 10, not 8.
                    size = larger * 2.0;
                }

                // For example, a span of 10 with 3 major ticks gives a spacing of about 3.33. A
                // tick count of zero gives infinite spacing.
                MajorTickSpacing = size / (double)NumberOfMajorTicks;
            }
            catch (Exception ex)
            {
                ex.Log("format axis update failed");
            }
        }
    }
}
