/*
 * Turns a bound boolean into a background brush: true gives a transparent brush and false a light
 * gray one. Null or unset input returns Binding.DoNothing, so the target keeps its current value.
 * ConvertBack hands the incoming value back unchanged.
 */
namespace Normevex.Core.Client
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using Normevex.Core.Extensions;

    /// <summary>
    /// Generic converter for when binding to a boolean.
    /// </summary>
    public class DisabledBindingConverterBackground : IValueConverter
    {
        /// <summary>
        /// Convert function.
        /// </summary>
        public object Convert(
             object value,
             Type targetType,
             object parameter,
             CultureInfo culture)
        {
            var solidColorBrush = new SolidColorBrush(Colors.Transparent);

            try
            {
                // Checked before the cast, which could not handle null or UnsetValue.
                if (value == DependencyProperty.UnsetValue || value == null)
                {
                    return Binding.DoNothing;
                }

                // A non-boolean value makes this cast throw; the catch passes the exception to the
                // Log extension, and the transparent default is still returned.
                if (!(bool)value)
                {
                    solidColorBrush = new SolidColorBrush(Colors.LightGray);
                }
            }
            catch (Exception ex)
            {
                ex.Log("DisabledBindingConverterBackground failed to convert");
            }

            return solidColorBrush;
        }

        /// <summary>
        /// ConvertBack function.
        /// </summary>
        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            return value;
        }
    }
}
