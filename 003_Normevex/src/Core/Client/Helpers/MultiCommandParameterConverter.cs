/*
 * Passes the bound values on together as one command parameter; conversion back returns null.
 */
using System;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    public class MultiCommandParameterConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Cloning gives a shallow copy, so the parameter has its own array but shares the
            // value objects.
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
