/*
 * Builds a transducer's position text from a multi-binding's float offset and string orientation
 * label. A nonzero offset uses a format that includes the label, and a zero offset uses a separate
 * top-dead-center format.
 */
using System;
using Setpoint.Core;
using System.Globalization;
using System.Windows.Data;

namespace Normevex.Client.CMS.Converters
{
    public class TransducerTextConverter : IMultiValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var radialOffset = 0.0f;
            var orientationLabel = "";
            if (values != null)
            {
                // Values are picked by type, so their order does not matter. A later value of the
                // same type wins, and a missing one leaves 0 or an empty label.
                foreach (var value in values)
                {
                    if(value is float floatValue)
                        radialOffset = floatValue;
                    else if(value is string stringValue)
                        orientationLabel = stringValue;
                }
            }

            // The comparison is exact, so only an offset of exactly 0 takes the second format,
            // which still receives the offset as argument 0.
            if (radialOffset != 0)
            {
                return string.Format(Strings.TransducerOrientationFormat,radialOffset, orientationLabel);
            }
            else
            {
                return string.Format(Strings.TransducerOrientationTopDeadCenter, radialOffset);
            }
        }

        /// <summary>
        ///     Don't need conversion back
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Returning null means nothing is written back to the sources.
            return null;
        }

        #endregion
    }
}
