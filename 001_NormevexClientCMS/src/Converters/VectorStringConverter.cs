/*
 * Shows the length of a two-component vector from a multi-binding with two decimals, so 3 and 4
 * give "5.00". A wrong count, unset components or values that cannot become doubles give an empty
 * string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
    public class VectorStringConverter : IMultiValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var moduleText = string.Empty;

            try
            {
                if ((values.Length == 2) &&
                    (values[0] != DependencyProperty.UnsetValue) &&
                    (values[1] != DependencyProperty.UnsetValue))
                {
                    // A null component converts to 0, and numeric strings are parsed with the
                    // current culture.
                    var x = System.Convert.ToDouble(values[0]);
                    var y = System.Convert.ToDouble(values[1]);
                    var module = Math.Sqrt((x * x) + (y * y));
                    // The interpolation formats with the current culture, not the culture passed
                    // to the converter.
                    moduleText = $"{module:F2}";
                }
            }
            catch (Exception ex)
            {
                ex.Log("VectorStringConverter failed to convert");
            }

            return moduleText;
        }

        /// <summary>
        ///     Don't need conversion back
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
