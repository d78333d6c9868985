/*
 * Returns the largest double among the bound values, ignoring entries of any other type.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class MaximumConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(values == null || !values.Any(d => d is double))
            {
                // When values is null or holds no double, a boxed int 0 is returned rather than a
                // double.
                return 0;
            }

            // The boxed doubles are compared through IComparable; for example, {3.0, "x", 7.5}
            // gives 7.5.
            return values.Where(d => d is double).Max(); 
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
           throw new NotImplementedException();
        }
    }
}
