/*
 * Formats a numeric first value together with further bound values, using the converter parameter
 * as a composite format string or "{0:G3} {1}" by default, e.g. {12.345, "V"} gives "12.3 V". Any
 * unset input gives an empty string.
 */
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    using System;

    using System.Linq;

    using System.Windows.Data;
    using System.Globalization;

    public class TwoDigitsMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var format = parameter as string;
            try
            {
                if (values.Any(item => item == System.Windows.DependencyProperty.UnsetValue))
                {
                    return string.Empty;
                }
                // Writing the double back into the array makes the format's numeric specifiers
                // apply to a number rather than to the raw bound object.
                values[0] = System.Convert.ToDouble(values[0]);
                var convertedValue = System.Convert.ToDouble(values[0]);
                if (Math.Abs(convertedValue) > 100)
                {
                    return string.IsNullOrEmpty(format) ? string.Format("{0:G3} {1}", values) : string.Format(format, values);
                }
                return string.IsNullOrEmpty(format) ? string.Format("{0:G3} {1}", values) : string.Format(format, values);
            }
            catch (Exception)
            {
            }
            // On any failure the text "X" replaces the number: it is returned alone with the
            // default format, or passed as the first argument with the remaining values kept for a
            // custom format.
            return string.IsNullOrEmpty(format) ? string.Format("X") : string.Format(format, new object[] { "X" }.Concat((values ?? new object[0]).Skip(1)).ToArray());

        }

        public object[] ConvertBack(Object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return new[] { System.Windows.Data.Binding.DoNothing };
        }
    }
}
