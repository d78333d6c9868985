/*
 * Turns a Visibility into a star-sized grid length, giving layouts whose parameter contains
 * "Orbit" their own split. When visible, an Orbit parameter gets 40* and any other gets 60*; when
 * hidden or collapsed these become 100* and 1*. The "Orbit" match is case-sensitive, and a value
 * that is not a Visibility leaves the binding untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
    
namespace Normevex.Client.CMS.Converters;
public class TimebaseVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Visibility showing;
        if (value is Visibility visibility)
        {
            showing = visibility;
        }
        else
        {
            return Binding.DoNothing;
        }

        if (showing == Visibility.Visible)
        {
            return parameter is string { Length: > 0 } && ((string)parameter).Contains("Orbit") ? new GridLength(40, GridUnitType.Star) : new GridLength(60, GridUnitType.Star);
        }
        else
        {
            return parameter is string { Length: > 0 } && ((string)parameter).Contains("Orbit") ? new GridLength(100, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
