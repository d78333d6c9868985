/*
 * Turns a bound boolean into a foreground brush: true gives black and false gives transparent, so
 * content drawn with it disappears. Null or unset input returns Binding.DoNothing, leaving the
 * target unchanged. ConvertBack returns its input as is.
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
    public class DisabledBindingConverterForeground : IValueConverter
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
            var solidColorBrush = new SolidColorBrush(Colors.Black);

            try
            {
                // Checked before the cast, which could not handle null or UnsetValue.
                if (value == DependencyProperty.UnsetValue || value == null)
                {
                    return Binding.DoNothing;
                }

                // A non-boolean value makes this cast throw; after the catch logs it, the black
                // default is returned.
                if (!(bool)value)
                {
                    solidColorBrush = new SolidColorBrush(Colors.Transparent);
                }
            }
            catch (Exception ex)
            {
                ex.Log("DisabledBindingConverterForeground failed to convert");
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
