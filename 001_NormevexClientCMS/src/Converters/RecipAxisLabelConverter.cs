/*
 * ConvertBack returns UnsetValue, so a two-way binding passes no value back to its source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Normevex.Client.CMS.Converters;

public partial class RecipAxisLabelConverter : IValueConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return DependencyProperty.UnsetValue;
    }
}
