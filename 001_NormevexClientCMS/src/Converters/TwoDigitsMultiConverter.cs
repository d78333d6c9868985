/*
 * Formats a multi-binding's values with the composite format given as converter parameter. The
 * default is three significant digits of the first value followed by the second value. If any
 * value is unset the result is empty. If formatting fails, the format is retried with "X" as its
 * only argument, and a bare "X" is the last resort.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
    public class TwoDigitsMultiConverter : IMultiValueConverter
    {
        #region Methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var desiredFormat = parameter as string;
            try
            {
                // A null values array throws here and goes to the fallback path.
                if (values.Any(item => item == DependencyProperty.UnsetValue))
                {
                    return string.Empty;
                }

                if (desiredFormat == null)
                    desiredFormat = "{0:G3} {1}";

                //format digits
                values[0] = System.Convert.ToDouble(values[0]);
                // The array is passed as the full argument list, so (12.3456, "mm") with the
                // default format gives "12.3 mm". The converted double is written back into the
                // binding's own array.
                return string.Format(desiredFormat, values);
            }
            catch (Exception ex)
            {
                ex.Log(string.Format("Could not convert '{0}' to two digit format using format string '{1}'", values, desiredFormat));
            }

            const string simpleFallbackFormat = "X";
            string fallbackFormat = simpleFallbackFormat;
            if (!string.IsNullOrEmpty(desiredFormat))
            {
                try
                {
                    //conversion failed:
                    //try to cut of additional information and use it as a fallback
                    fallbackFormat = string.Format(desiredFormat, simpleFallbackFormat);
                }
                catch (Exception ex)
                {
                    //fallback conversion failed as well
                    ex.Log("Could not convert to fallback two digit format using format string '"+desiredFormat+"' either");
                }
            }

            return fallbackFormat;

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
