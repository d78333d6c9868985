/*
 * Appends the Append suffix to the bound value's text and translates the result; for example,
 * "Pressure" with Append "_Label" translates "Pressure_Label". ConvertBack returns null.
 */
using System;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class DisplayNameConverter : IValueConverter
    {
        public String Append { get; set; }
        public DisplayNameConverter()
        {
            Append = string.Empty;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // String concatenation turns a null value into empty text, so only Append is
            // translated then.
            return (value + Append).Translate();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
