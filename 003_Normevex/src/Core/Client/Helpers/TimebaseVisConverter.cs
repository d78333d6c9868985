/*
 * Turns a Visibility into a star GridLength, with separate sizes when the parameter contains
 * "Orbit" (case-sensitive).
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class TimebaseVisConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a Visibility; the cast is unguarded.
            var visibility = (Visibility)value;

            // Visible gives 40* for Orbit and 60* otherwise; Hidden or Collapsed gives 100* and
            // 1*. Two columns, one with an Orbit parameter and one without, therefore split 40:60
            // when visible and 100:1 when not.
            if (visibility == Visibility.Visible)
            {
                if (parameter.IsNotNull() && (parameter as string).Contains("Orbit"))
                {
                    return new GridLength(40, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(60, GridUnitType.Star);
                }
            }
            else
            {
                if (parameter.IsNotNull() && (parameter as string).Contains("Orbit"))
                {
                    return new GridLength(100, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(1, GridUnitType.Star);
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
