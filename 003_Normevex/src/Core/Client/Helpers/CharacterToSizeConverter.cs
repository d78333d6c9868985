/*
 * Maps a string's length to a fixed size for binding, and separately combines several boolean
 * values into a Visibility. Both conversions catch any exception, log it together with the
 * converter parameter, and return their default of 0 or Collapsed, so a failure never reaches the
 * binding.
 */
using System;
using System.Globalization;
using System.Linq;
using Normevex.Core.Extensions;
using System.Windows.Data;
using System.Windows;

namespace Normevex.Core.Client.Helpers
{
    public class CharacterToSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int result = 0;
            try
            {
                if(value is string)
                {
                    // Lengths map in steps: up to 6 gives 40, 7 or 8 gives 50, 9 gives 60, and
                    // more than 9 gives 80. For example, "Bearing1" has 8 characters and yields
                    // 50. Non-strings, including null, keep 0.
                    int length = (value as string).ToArray().Length;
                    if(length <= 6)
                    {
                        result = 40;
                    }
                    else if(length > 6 && length <= 8)
                    {
                        result = 50;
                    }
                    else if (length > 8 && length <= 9)
                    {
                        result = 60;
                    }
                    else if (length > 9)
                    {
                        result = 80;
                    }
                }
            }
            catch (Exception e)
            {
                (parameter.IsNull()).If(() => { parameter = "NULL PARAMETER"; });
                Log.AtError("CharacterToSizeConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(e.Message));
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        /// <summary>
        /// With parameter "AND" every bool must be true; any other parameter means at least one
        /// must be true. Values that are not bool are ignored in both modes, so with "AND" and no
        /// bools at all the result is Visible.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = Visibility.Collapsed;
            var visible = false;
            try
            {
                // A non-string parameter makes this cast throw, which the catch logs before
                // returning Collapsed; a null parameter casts without error and takes the any-true
                // branch.
                if ((string)parameter == "AND")
                {
                    var allTrue = true;
                    foreach (var value in values)
                    {
                        if (value is bool)
                        {
                            var booleanValue = (bool)value;
                            allTrue &= booleanValue;
                        }
                    }

                    visible = allTrue;
                }
                else
                {
                    foreach (var value in values)
                    {
                        if (value is bool)
                        {
                            var booleanValue = (bool)value;
                            if (booleanValue)
                                visible = true;
                        }
                    }
                }


                if (visible)
                    result = Visibility.Visible;
            }
            catch (Exception e)
            {
                (parameter.IsNull()).If(() => { parameter = "NULL PARAMETER"; });
                Log.AtError("BoolVisibilityConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(e.Message));
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
