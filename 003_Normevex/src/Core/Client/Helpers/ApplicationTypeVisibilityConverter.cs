/*
 * Shows an element only when the bound application type equals the application type passed as
 * converter parameter, and collapses it otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class ApplicationTypeVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object visibility = Visibility.Collapsed;
            try
            {
                // When either side is not an ApplicationTypes value, the binding is left unchanged
                // rather than collapsed.
                if (!(parameter is ApplicationTypes) || !(value is ApplicationTypes))
                    return Binding.DoNothing;

                if (((ApplicationTypes)value) == ((ApplicationTypes)parameter))
                    visibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                // After an exception the result stays Collapsed.
                e.Log("StringVisibilityParameterConverter failed to convert", "");
            }
            return visibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
