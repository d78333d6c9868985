/*
 * Converts a DateTime to its tick count as a double and back, so time can be shown on a numeric
 * axis; any other value passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;


namespace Normevex.CoreDisplay.Controls
{
    public class TimeDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime)
            {
                return (double)((DateTime)value).Ticks;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Double)
            {
                // A double holds 53 bits of precision, so present-day tick counts (about 6e17)
                // round to multiples of 128 ticks. A value outside the DateTime range makes the
                // constructor throw ArgumentOutOfRangeException.
                return new DateTime((long)(Double)value);
            }
            return value;
        }
    }
}
