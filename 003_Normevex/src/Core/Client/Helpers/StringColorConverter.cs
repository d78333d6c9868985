/*
 * Turns advisory text, encoded colour numbers or resource keys into brushes, and turns colours
 * back into encoded numbers. Single and multi-value conversion both go through one shared routine,
 * which tests its inputs in a fixed order and falls back to a pink brush if anything throws.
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
    public class StringColorConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Shared by every conversion; any exception inside DoConvert, such as a missing resource
        /// key, leaves this as the result.
        /// </summary>
        private static readonly SolidColorBrush FallbackBrush = new SolidColorBrush(Colors.Pink);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DoConvert(value, parameter);
        }

        private static object DoConvert(object value, object parameter)
        {
            object result = FallbackBrush;
            try
            {
                var state = value as string;
                // An empty string maps to the application's blue brush; a null value does not
                // match here.
                if (state == string.Empty)
                {
                    result = (SolidColorBrush)(UI.MainControl.FindResource("NormevexBlueBrush"));
                }
                else if (value is long longVal)
                {
                    // ConvertBack produces longs via EncodeAsLong, so a colour stored as a number
                    // is decoded back here.
                    result = longVal.DecodeFromLong();
                }
                else if (parameter is string colorKey)
                {
                    // A string parameter outranks the label tests, so non-empty text is ignored
                    // and the brush comes from the named resource.
                    result = UI.MainControl.FindResource(colorKey);
                }
                else if (state.StartsWith("FSInfoAdvisoryLabel".Translate()))
                {
                    // Functional-safety labels are tested before the plain ones, so text matching
                    // both translated prefixes takes the FS colour. A null value reaching these
                    // tests throws, and the catch returns the fallback brush.
                    result = new SolidColorBrush(Colors.Yellow);
                }
                else if (state.StartsWith("FSErrorAdvisoryLabel".Translate()))
                {
                    result = new SolidColorBrush(Colors.Red);
                }
                else if (state.StartsWith("InfoAdvisoryLabel".Translate()))
                {
                    result = new SolidColorBrush(Colors.Yellow);
                }
                else if (state.StartsWith("WarningAdvisoryLabel".Translate()))
                {
                    result = new SolidColorBrush(Colors.Orange);
                }
                else if (state.StartsWith("ErrorAdvisoryLabel".Translate()))
                {
                    result = new SolidColorBrush(Colors.Red);
                }
                else
                {
                    result = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception e)
            {
                e.Log($"StringColorConverter: Parameter: {parameter}");
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color color)
            {
                return color.EncodeAsLong();
            }
            return null;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
            {
                return DependencyProperty.UnsetValue;
            }

            var firstParam0 = values[0] as string;
            if (firstParam0 != null)
            {
                // A non-empty first string is converted on its own without the parameter; an empty
                // one falls through to the later slots.
                if (!string.IsNullOrEmpty(firstParam0)) return DoConvert(firstParam0, null);
            }
            else
            {
                var firstParamObj0 = values[0];
                if (firstParamObj0 is Color color)
                {
                    // A Color in the first slot comes back as its encoded long, not a brush.
                    return color.EncodeAsLong();
                }
            }
            if (values.Length > 1)
            {
                // For example, values {"", someLong} skip the empty first string and decode the
                // long in the second slot with the parameter.
                return DoConvert(values[1], parameter);
            }
            return DoConvert(values[0], parameter);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
