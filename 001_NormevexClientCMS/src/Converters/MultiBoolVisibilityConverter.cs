/*
 * Shows an element only when a multi-binding supplies exactly two booleans that are both true; a
 * missing, extra, non-boolean or false value collapses it. ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Normevex.Client.CMS.Converters;
public class MultiBoolVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values != null && values.Length == 2 && values[0] is bool && values[1] is bool)
        {
            bool showing = (bool)values[0];
            bool isFound = (bool)values[1];
            if (showing && isFound)
            {
                return Visibility.Visible;
            }
        }

        return Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {

        return null;
    }
}
