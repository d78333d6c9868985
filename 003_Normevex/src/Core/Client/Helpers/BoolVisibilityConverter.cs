/*
 * Maps bool values to Visibility for single and multi bindings, one way only. A single value that
 * is not a bool counts as false; the parameter text "Negation" inverts it and "Hidden" picks
 * Hidden over Collapsed. Example: true with parameter "Negation,Hidden" gives Hidden. For several
 * values, "AND" needs all bools true, any other parameter needs one true.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
namespace Normevex.Core.Client.Helpers
{
    public class BoolVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>convert: returns Visibility.Collapsed if value == false, Visibility.Visible if value == true</summary>
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Stays Visible if the conversion throws.
            var returnValue = Visibility.Visible;

            try
            {
                string visibilityMode = parameter as string ?? string.Empty;
                bool test = (value is bool && (bool)value);

                if (visibilityMode.Contains("Negation"))
                    test = !test;

                if (test)
                    returnValue = Visibility.Visible;
                else
                    returnValue = visibilityMode.Contains("Hidden") ? Visibility.Hidden : Visibility.Collapsed;
            }
            catch (Exception e)
            {
                e.Log("BoolVisibilityConverter failed to convert");
            }

            return returnValue;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var returnValue = Visibility.Collapsed;

            // A null array gives Collapsed.
            if (values == null)
                return returnValue;
            try
            {
                bool viewTrend = false;
                // Exact, case-sensitive match; other parameters fall to the any-true branch.
                if (parameter is string && (string)parameter == "AND")
                {
                    var result = true;
                    var anyBool = false;
                    // Non-bool values are skipped. Example: {true, "x", true} gives Visible, while
                    // {"x"} gives Collapsed because anyBool stays false.
                    foreach (var value in values)
                        if (value is bool)
                        {
                            var bValue = (bool)value;
                            anyBool = true;

                            if (!bValue)
                            {
                                result = false;
                                break;
                            }
                        }
                    viewTrend = result && anyBool;
                }
                else
                {
                    foreach (var value in values)
                        if (value is bool && (bool)value)
                            viewTrend = true;
                }
                if (viewTrend)
                    returnValue = Visibility.Visible;
            }
            catch (Exception e)
            {
                e.Log("BoolVisibilityConverter failed to convert (multiple)");
            }

            return returnValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    
    }
}
