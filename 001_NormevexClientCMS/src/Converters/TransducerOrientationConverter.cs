/*
 * Turns a radial offset and a rotation direction from a multi-binding into one signed double. The
 * offset is kept for clockwise and negated for any other direction.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Domain;

namespace Normevex.Client.CMS.Converters
{
    public class TransducerOrientationConverter : IMultiValueConverter
    {
        #region IValueConverter Implementation

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var radialOffset = 0.0f;
            var rotationDirection = OrientationDirection.Clockwise;

            if (values != null)
            {
                // Values are matched by type, not by position, and a later value of the same type
                // replaces an earlier one. Missing ones leave 0 and clockwise, so (30f, a
                // non-clockwise direction) gives -30.
                foreach (var value in values)
                {
                    if(value is float floatValue) 
                        radialOffset = floatValue;
                    else if (value is OrientationDirection orientationValue)
                        rotationDirection = orientationValue;
                    else if (value is int intValue)
                        rotationDirection = (OrientationDirection)intValue;
                }
            }

            return (rotationDirection == OrientationDirection.Clockwise ? 1.0 : -1.0) * radialOffset;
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
