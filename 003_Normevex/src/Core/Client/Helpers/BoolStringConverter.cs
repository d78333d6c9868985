/*
 * Turns a bool into one of two texts given in the converter parameter as "true text|false text";
 * values are not converted back.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    public class BoolStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if( value is bool)
            {
                // For "On|Off", true gives "On" and false gives "Off"; with no '|' both cases
                // return the whole parameter. Non-bool values give an empty string.
                if(((bool)value) == true )
                {
                    return parameter.ToString().Split('|').FirstOrDefault();
                }
                else
                {
                    return parameter.ToString().Split('|').LastOrDefault();
                }
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
