/*
 * Turns a string holding a packed integer colour into a SolidColorBrush. A null value, a value of
 * any type other than string, or text that does not parse as a long is logged as a warning and
 * gives a transparent brush. ConvertBack is not supported.
 */
namespace Setpoint.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;
    using Normevex.Core;

    public class StringBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                Log.AtWarning("passed value is null; fall back to transparent color");
                return Brushes.Transparent;
            }
            if (value.GetType() != typeof (string))
            {
                Log.AtWarning(string.Format("unsupported type {0}; fall back to transparent color", value.GetType().FullName));
                return Brushes.Transparent;
            }

            long parsedValue;
            bool parseSuccessful = long.TryParse((string) value, out parsedValue);
            if (!parseSuccessful)
            {
                Log.AtWarning("failed parsing to type long; fall back to transparent color");
                return Brushes.Transparent;
            }

            // value is in BGR format;
            byte colorA = System.Convert.ToByte((parsedValue & 0xff000000) >> 24);
            byte colorB = System.Convert.ToByte((parsedValue & 0x00ff0000) >> 16);
            byte colorG = System.Convert.ToByte((parsedValue & 0x0000ff00) >> 8);
            byte colorR = System.Convert.ToByte((parsedValue & 0x000000ff));

            // The masks keep only bits 0 to 31, so each byte fits without overflow. For example,
            // "4278190335" (0xFF0000FF) gives A 255, B 0, G 0, R 255, which is opaque red, and
            // "-1" gives opaque white.
            return new SolidColorBrush(new Color() {
                A = colorA,
                R = colorR,
                G = colorG,
                B = colorB
            });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
