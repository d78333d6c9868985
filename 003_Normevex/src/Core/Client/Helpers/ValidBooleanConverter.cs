/*
 * Passes a value through, in either direction, only when its text is exactly True or False;
 * otherwise the binding target is left untouched.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class ValidBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = Binding.DoNothing;
            try
            {
                if (value != null)
                {
                    // The comparison is case-sensitive, so a bool or the string "True" passes, but
                    // "true" or "1" yields DoNothing.
                    if (value.ToString() == bool.TrueString || value.ToString() == bool.FalseString)
                        result = value;
                }
            }
            catch (Exception e)
            {
                e.Log("ValidBooleanConverter failed");
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
