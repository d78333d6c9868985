// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System;
    using Mindscape.WpfElements.Charting.Axes;

    public enum DateTimeUnit
    {
        Day,
    }

    /// <summary>
    /// Axis values are DateTime ticks.
    /// </summary>
    public class DateTimeAxisValueConverter : AxisValueConverter
    {
        public DateTimeUnit IntervalUnit { get; set; }

        public override object GetDataObjectAt(double value)
        {
            if (double.IsNaN(value) || value <= DateTime.MinValue.Ticks)
            {
                return DateTime.MinValue;
            }

            if (value >= DateTime.MaxValue.Ticks)
            {
                return DateTime.MaxValue;
            }

            return new DateTime((long)value);
        }
    }
}
