/*
 * Turns x and y components plus a unit from a multi-binding into text with a localized prefix,
 * showing magnitude and angle. A wrong count, unset components or failed conversion give an empty
 * string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core;
using Normevex.Core.Extensions;
using Setpoint.Core;

namespace Normevex.Client.CMS.Converters
{
    public class VectorAngleStringConverter : IMultiValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var moduleText = string.Empty;

            try
            {
                // Exactly three values are required, and only the two components are checked for
                // UnsetValue. The unit is printed through its string form whatever it is.
                if ((values.Length == 3) &&
                    (values[0] != DependencyProperty.UnsetValue) &&
                    (values[1] != DependencyProperty.UnsetValue))
                {
                    var x = System.Convert.ToDouble(values[0]);
                    var y = System.Convert.ToDouble(values[1]);
                    var unit = values[2];

                    var module = Math.Sqrt((y * y) + (x * x));
                    // "#.00" prints no leading zero, so a magnitude of 0.5 shows as ".50".
                    var moduleString = string.Format("{0:#.00}", module);

                    // With x as the first argument, the angle is measured from the y axis. For
                    // x=3, y=4 it is about 36.87, shown as 37 with magnitude "5.00".
                    var angle = Math.Atan2(x, y).ToDegrees();

                    // The argument order puts the unit last in the text: magnitude∠angle° unit.
                    moduleText = string.Format(Strings.currentS + ": {0}∠{2:F0}° {1}", moduleString, unit, angle);
                }
            }
            catch (Exception ex)
            {
                Log.AtError("VectorAngleStringConverter: " + Environment.NewLine + ex);
            }

            return moduleText;
        }

        /// <summary>
        ///     Don't need conversion back
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
