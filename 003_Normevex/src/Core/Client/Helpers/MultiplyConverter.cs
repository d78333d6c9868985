/*
 * Multiplies a bound number by the factor in the converter parameter; for example, value 200 with
 * parameter "0.5" gives 100. It converts one way only.
 */
using System;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class MultiplyConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Double result = 0;
            try
            {
                // The bound value is read with the current culture. A value or parameter that
                // can't be converted is logged and 0 is returned.
                Double val1 = System.Convert.ToDouble(value);
                // A parameter written in markup is culture-invariant text, so "0.5" is parsed
                // the same whatever the system or binding culture.
                Double val2 = System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);
                result = val1 * val2;
            }
            catch (Exception e)
            {
                e.Log("Multiply failed");
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
