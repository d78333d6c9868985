/*
 * Turns a DirectionOfRotation into true for Clockwise and false for other values, for binding a
 * radio button's IsChecked.
 */
namespace Normevex.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Normevex.Core.Domain;

    /// <summary>
    /// Converter for DirectionOfRotation radio buttons to an enumerated value
    /// </summary>
    public class DirectionOfRotationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is DirectionOfRotation))
            {
                return DirectionOfRotation.Clockwise;
            }

            return (DirectionOfRotation)value == DirectionOfRotation.Clockwise;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning Binding.DoNothing means checking a radio button never writes back to the
            // source property.
            return Binding.DoNothing;
        }
    }
}
