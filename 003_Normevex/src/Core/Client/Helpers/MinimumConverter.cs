/*
 * Returns the smallest double among the bound values, skipping entries that are not doubles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class MinimumConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(values == null || !values.Any(d => d is double))
            {
                // When values is null or contains no double, the result is a boxed int 0, not a
                // double.
                return 0;
            }

            // Non-doubles are filtered out first; for example, {4.0, null, -2.0} gives -2.0.
            return values.Where(d => d is double).Min(); // trick is not to forget
            // that minimum = a larger negative value in most cases.
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
