/*
 * Works out a size for a WPF multi-binding by taking the smallest double among the bound values
 * and, when a converter parameter is supplied, adding it as an offset. Values that are not doubles
 * are ignored. If no doubles are present, the result is 0. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    public class MinimumSizeConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert.ToInt16 turns a null parameter into 0 and parses a string such as "10". A
            // parameter that is not numeric throws here, before any value is looked at.
            var offset = System.Convert.ToInt16(parameter);
            // The offset is skipped when the first bound value is a double equal to 0. For
            // example, values {120.0, 80.0} with parameter "10" give 90, while {0.0, 80.0} with
            // "10" give 0.
            if (parameter != null && !(values.First() is double && (double)values.First() == 0))
            {
                return Minimum(values) + offset;
            }
            return Minimum(values);
        }
        private double Minimum(object[] values)
        {
            // A null array, or one holding no doubles, yields 0, so Min is never called on an
            // empty sequence.
            if (values == null || values.Where(d => d is double).Count() == 0)
            {
                return 0;
            }
            return (double)values.Where(d => d is double).Min();
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
