/*
 * Chooses between two texts packed into the parameter, depending on whether the bound value's text
 * is empty.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class StringParamConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = string.Empty as object;
            try
            {
                var s = value != null ? value.ToString() : null;
                var param = parameter?.ToString().Split(':') ?? Array.Empty<string>();
                // Parameter "Add:Edit" gives "Add" for a null or empty value and "Edit" otherwise.
                // A missing parameter, or a non-empty value with no colon in the parameter, throws
                // here, and the empty string is returned.
                result = s.IsNullOrEmpty() ? param[0] : param[1];
            }
            catch (Exception e)
            {
                e.Log("StringParamConverter failed to convert");
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
