/*
 * Builds a parenthesised text label from bound values, prefixed by the converter parameter plus a
 * colon. With five values and the last two set, it shows the fourth value as a magnitude with an
 * angle sign and the fifth as a phase in degrees. Otherwise, with at least three values set, it
 * shows the first value followed by the second and third. Any exception is logged, and the label
 * falls back to an empty string.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class OrientationDirectionStringFormatConverter : IMultiValueConverter
    {
        private const long FullCircle = 360L;

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var returnValue = string.Empty;

            try
            {
                var header = string.Empty;

                // With no parameter the header stays empty, so the text starts with "( ".
                if (parameter != null)
                {
                    header = parameter.ToString() + ":";
                }

                // The five-value polar form is checked first and wins whenever its two values are
                // set, even when the first three are set too.
                if (values.Count() == 5 &&
                    values[3] != DependencyProperty.UnsetValue && values[3] != null &&
                    values[4] != null && values[4] != DependencyProperty.UnsetValue)
                {
                    // F2 only takes effect when values[3] is formattable; for example, parameter
                    // "A", values[3] 1.234 and values[4] 370.4 give "(A: 1.23 ∠ 10° )".
                    returnValue = string.Format("({0} {1:F2} ∠ {2} )", header, values[3], ConvertPhase(values[4]));
                }
                else if (values.Count() >= 3 &&
                    values[0] != DependencyProperty.UnsetValue &&
                    values[1] != DependencyProperty.UnsetValue && values[2] != DependencyProperty.UnsetValue)
                {
                    // Only values[0] receives F2, and values[1] and values[2] are written as their
                    // plain string forms.
                    returnValue = string.Format("({0} {1:F2} {2} {3} )", header, values[0], values[1], values[2]);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Converter Failed");
            }

            return returnValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        /// <summary>
        /// Rounds the phase to a whole number and reduces it by 360; a null value gives an empty
        /// string, as does an unconvertible one, which is logged.
        /// </summary>
        private string ConvertPhase(object value)
        {
            var returnValue = string.Empty;

            try
            {
                if (value.IsNotNull())
                {
                    // Math.Round defaults to rounding halves to even, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    var dValue = Math.Round(System.Convert.ToDouble(value));

                    if (dValue != 0)
                    {
                        long result;
                        // The remainder takes the sign of the dividend, so 370 gives 10, -370
                        // gives -10 and 720 gives 0.
                        Math.DivRem((long)dValue, FullCircle, out result);

                        returnValue = result.ToString("F0") + "°";
                    }
                    else
                    {
                        returnValue = dValue.ToString("F0") + "°";
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Remainder Converter Failed");
            }

            return returnValue;
        }
    }
}
