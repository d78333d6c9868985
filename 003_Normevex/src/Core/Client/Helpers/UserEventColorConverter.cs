/*
 * Colours a CmsEventRecordView from its "EventColor" attribute, a packed integer parsed from a
 * string, and falls back to a black brush. If there is no record or no such attribute, the result
 * is black; a parse failure is logged along with the converter parameter and also gives black.
 */
namespace Normevex.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using System.Windows.Media;

    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;

    public class UserEventColorConverter : IValueConverter
    {
        public bool UseBrush { get; set; }

        public UserEventColorConverter()
        {
            this.UseBrush = false;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object converted = new SolidColorBrush(Colors.Black);

            try
            {
                var eventObj = value as CmsEventRecordView;
                if (eventObj.IsNotNull())
                {
                    var attribute = eventObj.Attributes.FirstOrDefault(att => att.Key == "EventColor");
                    if (attribute.IsNotNull())
                    {
                        var packedColor = System.Convert.ToInt64(attribute.StringValue);
                        // On a little-endian machine, byte 0 is the lowest byte, so the low byte
                        // is red, then green, then blue, and bits 24 to 31 are alpha. For example,
                        // 4278190335 (0xFF0000FF) gives R 255, G 0, B 0, A 255, which is opaque
                        // red.
                        var cData = BitConverter.GetBytes(packedColor);
                        var color = new Color() { A = cData[3], R = cData[0], G = cData[1], B = cData[2] };
                        converted = new SolidColorBrush(color);
                    }
                }
            }
            catch (Exception err)
            {
                parameter.IsNull().If(() => parameter = "NULL PARAMETER");
                Log.AtError("UserEventConverters: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(err.Message));
            }

            return converted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
