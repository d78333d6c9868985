using System;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers.CMS
{
    public class DisplayedSpeedConverter : IValueConverter
    {
        /// <summary>
        /// This method is called when a Binding executes
        /// </summary>
        /// <param name="value">The binding value passed in XAML</param>
        /// <param name="targetType">The type of the target property as a Type reference (.NET) or Type 
        /// (Silverlight)</param>
        /// <param name="parameter">Parameter specifying what value should be returned</param>
        /// <param name="culture">IFormatProvider interface</param>
        /// <returns>Returns an object that corresponds to a value usable by the binding</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and zero speeds both show an empty text so a stopped or unknown shaft shows no
            // reading.
            if (value == null)
            {
                return "";
            }
            else 
            {
                if (System.Convert.ToDouble(value) == 0)
                {
                    return "";
                }
                else
                {
                    // One decimal at most, e.g. 1799.96 gives "1800" and 1234.56 gives "1234.6",
                    // followed by the translated unit.
                    return System.Convert.ToDouble(value).ToString("0.#") + " " + "Gen_RPM".Translate();
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
