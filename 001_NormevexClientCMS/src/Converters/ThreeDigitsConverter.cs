/*
 * Shows magnitudes above 100 as whole numbers and smaller ones with three significant digits, e.g.
 * 1234.56 gives "1235", 3.14159 gives "3.14" and 0.0012345 gives "0.00123". Input that cannot
 * become a double is logged and returned unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class ThreeDigitsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var convertedValue = System.Convert.ToDouble(value);

            return Math.Abs(convertedValue) > 100 ? $"{convertedValue:F0}" : $"{convertedValue:G3}";
        }
        catch (Exception e)
        {
            e.Log($"Failed to convert {value} to three digit format");
        }
        return value;
    }
    
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return DependencyProperty.UnsetValue;
    }
}
