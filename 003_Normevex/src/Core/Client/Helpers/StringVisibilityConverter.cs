/*
 * Shows or collapses an element depending on whether the bound value's text is empty, with an
 * optional inverse mode.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class StringVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = (object)Visibility.Visible;
            var stringParam = parameter as string;
            try
            {
                var s = value != null ? value.ToString() : null;
                // Any parameter string containing "Inverse" flips the mapping, so the element is
                // shown only when the value is null or empty.
                var invert = stringParam?.Contains("Inverse") ?? false;
                if (s.IsNullOrEmpty())
                    result = invert ? Visibility.Visible : Visibility.Collapsed;
                else
                    result = invert ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception e)
            {
                e.Log("StringVisibilityConverter failed to convert");
            }
            return result;
        }

        /// <summary>
        /// One-way; UnsetValue tells the binding that no value was produced.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
