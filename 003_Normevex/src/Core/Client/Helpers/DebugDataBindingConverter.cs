/*
 * A pass-through converter that halts in the debugger on every conversion. It lets a developer
 * inspect the values flowing through a single or multi binding without changing them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    public class DebugDataBindingConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return values;
        }

        /// <summary>
        /// Wraps the single value in a one-element array, whatever the number of targetTypes.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return new object[] { value };
        }
    }

}
