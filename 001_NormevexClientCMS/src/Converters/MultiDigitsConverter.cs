/*
 * Formats numbers as display strings, choosing precision by scale type or unit symbol, for both
 * single and multi bindings. The multi path reads the number from values[0] and picks the
 * formatter by the type of values[1]. It then appends an optional unit, extra text and a bracketed
 * note count. Both ConvertBack paths use Convert.ChangeType with the binding culture and leave
 * DoNothing wherever conversion fails or is not requested.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class MultiDigitsConverter : IMultiValueConverter, IValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var result = string.Empty;

        // An unset first value yields an empty string instead of a formatted number.
        if (values.IsNullOrEmpty() || values[0] == DependencyProperty.UnsetValue)
        {
            return result;
        }

        try
        {
            if (values.Length >= 2)
            {
                // A ScaleType reuses the single-value Convert and a string is treated as a unit
                // symbol; anything else leaves the number empty, but the suffixes below are still
                // added.
                result = values[1] switch
                {
                    Core.Domain.CMS.ScaleType scaleType     => (string)Convert(values[0], null, scaleType, null),
                    string stringValue                      => (string)Convert(values[0], stringValue),
                    _                                       => result
                };

                // A null values[2] still adds one space.
                var unitString = values.Length > 2 ? " " + values[2]?.ToString() : string.Empty;
                // A null or empty value in values[3] or values[4] leaves that suffix out.
                var additionalInfo = values.Length > 3 && !string.IsNullOrEmpty(values[3]?.ToString()) ? " " + values[3]?.ToString() : string.Empty;
                var noteCount = values.Length > 4 && !string.IsNullOrEmpty(values[4]?.ToString()) ? " ("  + values[4]?.ToString() + ")": string.Empty;

                // Example: {12.345, "rpm", "rpm", null, 3} formats 12.3 and gives "12.3 rpm (3)".
                result = string.Format("{0}{1}{2}{3}", result, unitString, additionalInfo, noteCount);
                return result;
            }
            // A single value is passed through unformatted.
            return values[0];
        }
        catch (Exception e)
        {
            e.Log("Failed to convert digits");
        }
        return values.FirstOrDefault();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        var result = new object[targetTypes.Length];
        for (var i = 0; i < targetTypes.Length; i++)
        {
            result[i] = Binding.DoNothing;
        }
        // The parameter gives, as a decimal string, which target slot receives the converted
        // value; every other slot stays DoNothing.
        var isParsable = int.TryParse((string)parameter, out var index);
        if (!isParsable)
        {
            Core.Log.AtError($"unable to determine target type of value {value}");
            return result;
        }
        try
        {
            result[index] = System.Convert.ChangeType(value, targetTypes[index], culture);
        }
        catch (Exception e)
        {
            e.Log($"failed to convert {value} to {targetTypes[index]}");
        }

        return result;
    }
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is not Core.Domain.CMS.ScaleType scaleType)
        {
            return value;
        }
        try
        {
            var convertedValue = System.Convert.ToDouble(value);
            
            var convertedValueString = scaleType.Name switch
            {
                "Speed" => $"{convertedValue:0.#}",
                "Temperature" => $"{convertedValue:0.#}",
                "Crank Angle" => $"{convertedValue:F0}",
                "Q2 Reduced" => TwoMeaningfulDigitsFormat(convertedValue),
                _ => $"{convertedValue:0.00}"
            };

            // A unitless scale overrides the name-based choice, so on an otherwise default scale
            // 0.0045 becomes "0.0045" rather than "0.00".
            if (scaleType.UnitId == Core.Domain.Unit.UnitlessId)
            {
                convertedValueString = TwoMeaningfulDigitsFormat(convertedValue);
            }
            
            return convertedValueString;
        }
        catch (Exception e)
        {
            e.Log("Failed to convert digits");
        }
        return value;
    }

    /// <summary>
    /// It is expected to have 2 significant digits for imbalance values.
    /// So check how many extra leading zeros needs to be printed returning max 2 leading zeros.
    /// Shows 2 significant digits (e.g i.G 0.000012 for values greater than 0.000001, e.g for the number near by the boundary)
    /// (0.0.0.0.1.2)  
    /// </summary>
    private static string TwoMeaningfulDigitsFormat(double x)
    {
        var magnitude = Math.Abs(x);
        // Each band adds one decimal place as the magnitude drops a decade: 0.2468 gives "0.25",
        // 0.0123 gives "0.012", and anything under 0.001 is cut to five places.
        return magnitude switch
        {
            < 0.001 => $"{x:0.#####}", // Used for ~1.0e-05
            < 0.01 => $"{x:0.####}", // Used for ~1.0e-04
            < 0.1 => $"{x:0.###}", // Used for ~1.0e-03
            _ => $"{x:0.##}"  // Used for ~1.0e-02
        };
    }
    
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        object result = Binding.DoNothing;
        try
        {
            // On failure DoNothing is returned, so the source keeps its old value.
            result = System.Convert.ChangeType(value, targetType, culture);
        }
        catch (Exception e)
        {
            e.Log($"failed to convert {value} to {targetType}");
        }
        return result;
    }
    
    private object Convert(object value, string uom)
    {
        try
        {
            var convertedValue = System.Convert.ToDouble(value);
            // Units match case-sensitively, which is why both RPM spellings are listed; e.g. 98.76
            // gives "98.8" with "°C", "99" with "°", and "98.76" with an unknown unit.
            var convertedValueString = uom switch
            {
                "RPM" => string.Format("{0:0.#}", convertedValue),
                "rpm" => string.Format("{0:0.#}", convertedValue),
                "°F" => string.Format("{0:0.#}", convertedValue),
                "°C" => string.Format("{0:0.#}", convertedValue),
                "°" => string.Format("{0:F0}", convertedValue),
                _ => string.Format("{0:0.##}", convertedValue)
            };
            return convertedValueString;
        }
        catch (Exception e)
        {
            e.Log("Failed to convert digits");
        }
        return value;
    }
}
