namespace Setpoint.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Shows a number with the count of decimals given as the parameter (-1 or none: as it is) and
    /// reads typed text back into the source's number type. Text that is not a number is not
    /// written back.
    /// </summary>
    public class NumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Format(value, parameter is int decimals ? decimals : -1, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!double.TryParse(value as string, NumberStyles.Float, culture, out var number))
            {
                return DependencyProperty.UnsetValue;
            }

            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            return type == typeof(object) || type == typeof(string) ? number : System.Convert.ChangeType(number, type, culture);
        }

        /// <summary>
        /// Rounds to <paramref name="decimals"/> places when it is 0 or more; a value that is not
        /// a number is shown as it is.
        /// </summary>
        public static string Format(object value, int decimals, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (decimals >= 0 && (value is float || value is double || value is decimal))
            {
                return System.Convert.ToDouble(value, culture).ToString("F" + decimals, culture);
            }

            return System.Convert.ToString(value, culture);
        }
    }
}
