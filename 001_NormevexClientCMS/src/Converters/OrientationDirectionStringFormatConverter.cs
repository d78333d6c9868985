/*
 * Builds a parenthesised amplitude label from a multi-binding, prefixed by the parameter as a
 * header. When values[3] and values[4] are present it shows amplitude, units from values[1] and a
 * phase reduced by ConvertPhase. Otherwise it falls back to values[0], values[1] and values[2] as
 * given. A sixth value naming a rotor or stator profile trace suppresses the label.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class OrientationDirectionStringFormatConverter : IMultiValueConverter
{
    private const long FullCircle = 360;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var result = string.Empty;

        try
        {
            if (values.Length == 6)
            {
                var traceName = values[5] != null && values[5] is string ? values[5] : string.Empty;
                // These are case-sensitive prefix checks, made only for a six-value binding.
                if (((string)traceName).StartsWith("RotorProfile Trace") || ((string)traceName).StartsWith("StatorProfile Trace"))
                {
                    return result;
                }
            }
            
            var headerString = string.Empty;

            if (parameter != null)
            {
                headerString = parameter + ":";
            }
                
            if (values.Length >= 5 && values[3] != DependencyProperty.UnsetValue &&
                values[3] != null && values[4] != null &&
                values[4] != DependencyProperty.UnsetValue)
            {
                var units = values[1] ?? string.Empty;
                // Example: parameter "1X", values[3] 12.3456, values[1] "mils" and values[4] 725
                // give "(1X: 12.35 mils ∠ 5° )".
                result = string.Format("({0} {1:F2} {2} \u2220 {3} )", headerString, values[3], units, ConvertPhase(values[4]));
            }
            else if (values.Length >= 3 && values[0] != DependencyProperty.UnsetValue &&
                     values[1] != DependencyProperty.UnsetValue && values[2] != DependencyProperty.UnsetValue)
            {
                result = string.Format("({0} {1:F2} {2} {3} )", headerString, values[0], values[1], values[2]);
            }
        }
        catch (Exception e)
        {
            e.Log($"Unable to converter '{values}' to orientation string using parameter '{parameter}'");
        }

        return result;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return null;
    }

    private static string ConvertPhase(object value)
    {
        var result = string.Empty;
        try
        {
            if (value != null)
            {
                // Rounding first makes 359.6 count as 360, which then reduces to 0°.
                var d = Math.Round(System.Convert.ToDouble(value));
                if (d != 0)
                {
                    // The remainder keeps the dividend's sign, so -30 stays "-30°".
                    Math.DivRem((long)d, FullCircle, out var remainder);
                    result = remainder.ToString("F0") + "°";
                }
                else
                {
                    result = d.ToString("F0") + "°";
                }
            }
        }
        catch (Exception e)
        {
            e.Log("Remainder Converter Failed");
        }
        return result;
    }
}
