/*
 * Provides a chart axis whose range is driven by SafeMinimum and SafeMaximum. Changing either
 * value, or any of the three scaling flags, recomputes the range. In manual scaling without
 * min/max scaling allowed, the minimum is replaced by 0, or the range is made symmetric around 0.
 * The new bounds are written in an order chosen from the current range. If the range was ordered
 * correctly before the update, it stays ordered after each single assignment. Layout clipping is
 * also turned off, so the axis can draw outside its layout slot.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using Normevex.CoreDisplay.Controls.Automation;
using Mindscape.WpfElements.Charting;

namespace Normevex.Client.CMS.Controls
{
    public class SafeChartAxis : ChartAxis
    {
        public static readonly DependencyProperty SafeMaximumProperty =
            DependencyProperty.Register(nameof(SafeMaximum), typeof(double), typeof(SafeChartAxis),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty SafeMinimumProperty =
            DependencyProperty.Register(nameof(SafeMinimum), typeof(double), typeof(SafeChartAxis),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty UseSymmetricalScalesProperty =
            DependencyProperty.Register(nameof(UseSymmetricalScales), typeof(bool), typeof(SafeChartAxis),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsManualScaledProperty =
            DependencyProperty.Register(nameof(IsManualScaled), typeof(bool), typeof(SafeChartAxis),
                new PropertyMetadata(false));

        public static readonly DependencyProperty AllowMinAndMaxManualScalingProperty =
            DependencyProperty.Register(nameof(AllowMinAndMaxManualScaling), typeof(bool), typeof(SafeChartAxis), new PropertyMetadata(false));

        /// <summary>
        /// Returning null means WPF applies no layout clip to this axis.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }

        public double SafeMaximum
        {
            get => (double) GetValue(SafeMaximumProperty);
            set => SetValue(SafeMaximumProperty, value);
        }

        public double SafeMinimum
        {
            get => (double) GetValue(SafeMinimumProperty);
            set => SetValue(SafeMinimumProperty, value);
        }

        public bool UseSymmetricalScales
        {
            get => (bool) GetValue(UseSymmetricalScalesProperty);
            set => SetValue(UseSymmetricalScalesProperty, value);
        }

        public bool IsManualScaled
        {
            get => (bool) GetValue(IsManualScaledProperty);
            set => SetValue(IsManualScaledProperty, value);
        }

        public bool AllowMinAndMaxManualScaling
        {
            get => (bool) GetValue(AllowMinAndMaxManualScalingProperty);
            set => SetValue(AllowMinAndMaxManualScalingProperty, value);
        }

        /// <summary>
        /// Only the five listed properties trigger a recomputation. Because UpdateRange writes
        /// Minimum and Maximum, which are not in the list, it does not re-enter itself.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == AllowMinAndMaxManualScalingProperty || e.Property == SafeMaximumProperty ||
                e.Property == SafeMinimumProperty || e.Property == IsManualScaledProperty ||
                e.Property == UseSymmetricalScalesProperty)
                UpdateRange(SafeMaximum, SafeMinimum);
        }

        /// <summary>
        /// When manual scaling is on and min/max scaling is not allowed, the symmetric option uses
        /// plus and minus the absolute SafeMaximum (e.g. SafeMaximum -40 gives -40..40); otherwise
        /// the minimum is forced to 0. If the bounds do not suit the axis direction, for example
        /// both at the default 0, nothing is written.
        /// </summary>
        private void UpdateRange(double localSafeMaximum, double localSafeMinimum)
        {
            if (!AllowMinAndMaxManualScaling && IsManualScaled)
            {
                var usingSymmetrical = UseSymmetricalScales;
                if (usingSymmetrical)
                {
                    var resultMax = System.Math.Abs(SafeMaximum);
                    localSafeMaximum = resultMax;
                    localSafeMinimum = resultMax * -1;
                }
                else
                    localSafeMinimum = 0;
            }

            if (!IsReversed && localSafeMaximum > localSafeMinimum)
            {
                // If the new maximum is above the current Minimum (or Minimum is NaN), Maximum is
                // raised first; otherwise Minimum is lowered first. Either way Minimum stays below
                // Maximum after each assignment.
                if (double.IsNaN((double) Minimum) || localSafeMaximum > (double) Minimum)
                {
                    Maximum = localSafeMaximum;
                    Minimum = localSafeMinimum;
                }
                else
                {
                    Minimum = localSafeMinimum;
                    Maximum = localSafeMaximum;
                }
            }
            else if (IsReversed && localSafeMinimum > localSafeMaximum)
            {
                // In the reversed case the roles swap: the minimum must exceed the maximum, and
                // Minimum is written first only when it lands above the current Maximum.
                if (double.IsNaN((double) Maximum) || localSafeMinimum > (double) Maximum)
                {
                    Minimum = localSafeMinimum;
                    Maximum = localSafeMaximum;
                }
                else
                {
                    Maximum = localSafeMaximum;
                    Minimum = localSafeMinimum;
                }
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}
