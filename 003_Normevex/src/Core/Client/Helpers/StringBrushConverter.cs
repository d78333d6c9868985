/*
 * Turns a string from a binding into a brush. Text containing '#' is parsed by WPF's
 * ColorConverter; other text must parse as a long and is turned into a colour by DecodeFromLong.
 * Null, non-string or unparsable input, or any exception, gives a transparent brush after logging.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using Normevex.Core.Extensions;
using Setpoint.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class StringBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value ==  null)
                {
                    Log.AtWarning("passed value is null; fall back to transparent color");
                    return Brushes.Transparent;
                }

                var s = value as String;
                if (s == null)
                {
                    Log.AtWarning("unsupported type " + value.GetType().FullName + "; fall back to transparent color");
                    return Brushes.Transparent;
                }

                // Any '#' selects the colour-string path, so "#FF0000" gives red; a malformed
                // value throws and ends in the catch below.
                if (s.Contains("#"))
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));

                long longValue;
                if (!long.TryParse(s, out longValue))
                {
                    Log.AtWarning("failed parsing '" + s + "' to long; fall back to transparent color");
                    return Brushes.Transparent;
                }

                return new SolidColorBrush(longValue.DecodeFromLong());
            }
            catch (Exception e)
            {
                e.Log(string.Format("StringBrushConverter failed to convert {0} to brush", value));
            }
            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: nothing is written back to the source.
            return DependencyProperty.UnsetValue;
        }
    }

}
