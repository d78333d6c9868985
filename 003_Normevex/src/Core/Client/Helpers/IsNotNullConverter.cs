/*
 * Reports whether a bound value is present, returning a boxed true for any non-null value and
 * false for null; it is one-way, so writes from the target are ignored.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class IsNotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var r = (object)false;
            try
            {
                r = value != null;
            }
            catch (Exception e)
            {
                e.Log("IsNullConverter failed to convert");
            }
            return r;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
