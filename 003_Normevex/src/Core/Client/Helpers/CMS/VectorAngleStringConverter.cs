/*
 * Formats two bound numeric components as a translated label, a magnitude, an angle and a unit
 * taken from the third bound value; converting back is not supported.
 */
using System;
using System.Linq;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers.CMS
{
    public class VectorAngleStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            String result = String.Empty;
            try
            {
                // The third value is only passed through ToString as the unit text. Values that
                // can't be converted to double are logged and leave an empty string.
                if (values.Count() == 3 &&
                    values[0] != System.Windows.DependencyProperty.UnsetValue &&
                    values[1] != System.Windows.DependencyProperty.UnsetValue)
                {
                    Double x = Math.Pow(System.Convert.ToDouble(values[0]), 2);
                    Double y = Math.Pow(System.Convert.ToDouble(values[1]), 2);

                    Double vectorAxbX = Math.Sqrt(x + y);
                    String vectorValue = string.Format("{0:#.00}", vectorAxbX);
                    // Atan2 takes values[0] as its first argument, so for 3 and 4 the magnitude is
                    // 5.00 and atan2(3, 4) ≈ 0.6435 rad, shown as 37° after ToDegrees. The "#.00"
                    // format drops a leading zero, so 0.5 shows as ".50".
                    Double vectorAngle = Math.Atan2(System.Convert.ToDouble(values[0]), System.Convert.ToDouble(values[1])).ToDegrees();                    
                    result = string.Format(Extensions.StringExtensions.Translate("currentS") + ": {0}\u2220{2:F0}° {1}", vectorValue.ToString(), values[2].ToString(), vectorAngle);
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
