/*
 * Turns a bound boolean into an opacity: 1.0 for true and 0.7 for false. Null or unset input
 * returns Binding.DoNothing. ConvertBack returns its input unchanged.
 */
namespace Normevex.Core.Client
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using Normevex.Core.Extensions;

    /// <summary>
    /// Generic converter for when binding to a boolean.
    /// </summary>
    public class DisabledBindingConverterOpacity : IValueConverter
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
            var opacity = 1d;

            try
            {
                // Checked before the cast, which could not handle null or UnsetValue.
                if (value == DependencyProperty.UnsetValue || value == null)
                {
                    return Binding.DoNothing;
                }

                // A non-boolean value makes this cast throw; the catch logs it and full opacity
                // 1.0 is returned.
                if (!(bool)value)
                {
                    opacity = 0.7d;
                }
            }
            catch (Exception ex)
            {
                ex.Log("DisabledBindingConverterOpacity failed to convert");
            }

            return opacity;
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
