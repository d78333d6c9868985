// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System.Windows;
    using System.Windows.Controls;
    using Mindscape.WpfElements.Charting.Axes;

    /// <summary>
    /// An axis of a Cartesian chart. It draws nothing; it holds its range and labelling settings.
    /// Minimum and Maximum are objects (a double, or a data object such as a DateTime) and start as NaN.
    /// </summary>
    public class ChartAxis : Control
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(ChartAxis), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleVisibilityProperty = DependencyProperty.Register(
            "TitleVisibility", typeof(Visibility), typeof(ChartAxis), new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(object), typeof(ChartAxis), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(object), typeof(ChartAxis), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty IsReversedProperty = DependencyProperty.Register(
            "IsReversed", typeof(bool), typeof(ChartAxis), new PropertyMetadata(false));

        public static readonly DependencyProperty AllowMajorTickSpacingZoomAdjustmentProperty = DependencyProperty.Register(
            "AllowMajorTickSpacingZoomAdjustment", typeof(bool), typeof(ChartAxis), new PropertyMetadata(true));

        public static readonly DependencyProperty LabelFormatProperty = DependencyProperty.Register(
            "LabelFormat", typeof(string), typeof(ChartAxis), new PropertyMetadata(null));

        public static readonly DependencyProperty LabelStepProperty = DependencyProperty.Register(
            "LabelStep", typeof(int), typeof(ChartAxis), new PropertyMetadata(0));

        public static readonly DependencyProperty MinimumRangeProperty = DependencyProperty.Register(
            "MinimumRange", typeof(double), typeof(ChartAxis), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MinorTickMarkCountProperty = DependencyProperty.Register(
            "MinorTickMarkCount", typeof(int), typeof(ChartAxis), new PropertyMetadata(0));

        public static readonly DependencyProperty MajorTickSpacingProperty = DependencyProperty.Register(
            "MajorTickSpacing", typeof(double), typeof(ChartAxis), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty ValueConverterProperty = DependencyProperty.Register(
            "ValueConverter", typeof(AxisValueConverter), typeof(ChartAxis), new PropertyMetadata(null));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public Visibility TitleVisibility
        {
            get { return (Visibility)GetValue(TitleVisibilityProperty); }
            set { SetValue(TitleVisibilityProperty, value); }
        }

        public object Minimum
        {
            get { return GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public object Maximum
        {
            get { return GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// The minimum in use: the set Minimum, or null while none is set.
        /// </summary>
        public object ActualMinimum
        {
            get { return IsUnset(Minimum) ? null : Minimum; }
        }

        /// <summary>
        /// The maximum in use: the set Maximum, or null while none is set.
        /// </summary>
        public object ActualMaximum
        {
            get { return IsUnset(Maximum) ? null : Maximum; }
        }

        public bool IsReversed
        {
            get { return (bool)GetValue(IsReversedProperty); }
            set { SetValue(IsReversedProperty, value); }
        }

        public bool AllowMajorTickSpacingZoomAdjustment
        {
            get { return (bool)GetValue(AllowMajorTickSpacingZoomAdjustmentProperty); }
            set { SetValue(AllowMajorTickSpacingZoomAdjustmentProperty, value); }
        }

        public string LabelFormat
        {
            get { return (string)GetValue(LabelFormatProperty); }
            set { SetValue(LabelFormatProperty, value); }
        }

        public int LabelStep
        {
            get { return (int)GetValue(LabelStepProperty); }
            set { SetValue(LabelStepProperty, value); }
        }

        /// <summary>
        /// The smallest span the axis is zoomed to.
        /// </summary>
        public double MinimumRange
        {
            get { return (double)GetValue(MinimumRangeProperty); }
            set { SetValue(MinimumRangeProperty, value); }
        }

        /// <summary>
        /// How many minor ticks lie between two major ticks.
        /// </summary>
        public int MinorTickMarkCount
        {
            get { return (int)GetValue(MinorTickMarkCountProperty); }
            set { SetValue(MinorTickMarkCountProperty, value); }
        }

        public double MajorTickSpacing
        {
            get { return (double)GetValue(MajorTickSpacingProperty); }
            set { SetValue(MajorTickSpacingProperty, value); }
        }

        public AxisValueConverter ValueConverter
        {
            get { return (AxisValueConverter)GetValue(ValueConverterProperty); }
            set { SetValue(ValueConverterProperty, value); }
        }

        /// <summary>
        /// Converts an axis bound (a number, or a DateTime as ticks) to a double, NaN if it has none.
        /// </summary>
        internal static double ToDouble(object value)
        {
            if (value is System.DateTime time)
            {
                return time.Ticks;
            }

            if (value is System.IConvertible convertible && !(value is string))
            {
                return convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
            }

            return double.NaN;
        }

        private static bool IsUnset(object value)
        {
            return value == null || (value is double d && double.IsNaN(d));
        }
    }
}
