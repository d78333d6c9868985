/*
 * Inverts a bound bool in both directions for WPF bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class BoolNegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is bool)
                {
                    return (!(bool)value);
                }

                // Non-bool input, including null, converts to false rather than true.
                return false;
            }
            catch (Exception ex)
            {
                ex.Log(string.Format("Failed to negate '{0}'", value));
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                bool val = (bool)value;
                return !val;
            }

            // Non-bool values return UnsetValue, so no value is transferred back to the source.
            return DependencyProperty.UnsetValue;
        }
    }
}
