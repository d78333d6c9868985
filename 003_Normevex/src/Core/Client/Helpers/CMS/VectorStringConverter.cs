/*
 * Shows the length of a vector whose two components are bound separately, as text with two
 * decimals; for example, 3 and 4 give "5.00". Converting back is not supported.
 */
using System;
using System.Linq;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers.CMS
{
    public class VectorStringConverter : IMultiValueConverter
    {

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            String result = String.Empty;
            try
            {
                // An unset value or a wrong value count leaves the empty string, as do values that
                // can't be converted to double, which are also logged. F2 uses the current
                // culture's decimal separator.
                if (values.Count() == 2 && 
                    values[0] != System.Windows.DependencyProperty.UnsetValue &&
                    values[1] != System.Windows.DependencyProperty.UnsetValue)
                {
                    Double x = Math.Pow(System.Convert.ToDouble(values[0]), 2);
                    Double y = Math.Pow(System.Convert.ToDouble(values[1]), 2);
                    Double vectorAxbX = Math.Sqrt(x + y);
                    result = string.Format("{0:F2}", vectorAxbX);
                }
            }
            catch (Exception ex)
            {
                ex.Log("VectorStringConverter Failed");
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
