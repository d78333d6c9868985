/*
 * Converts a DateTime to its tick count as a double for a binding, and a double back into a
 * DateTime. Any other value passes through unchanged in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Normevex.Client.CMS.Converters
{
    public class TimeDoubleConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime dtValue)
            {
                // Allow the binding to set default values
                return value;
            }
            return (double)dtValue.Ticks;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not double tValue)
            {
                // Allow the binding to set default values
                return value;
            }

            // The cast to long drops any fractional tick, so 12.9 becomes tick 12. A value outside
            // DateTime's tick range makes the constructor throw.
            return new DateTime((long)tValue);
        }

        #endregion
    }
}
