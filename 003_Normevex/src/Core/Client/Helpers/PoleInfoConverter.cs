/*
 * Builds "value / sample count" text from a first value and a Trace in values[1], e.g. "3 / 120";
 * any other input gives an empty string, and converting back is not supported.
 */
namespace Normevex.Core.Client.Helpers
{  
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Normevex.Core.Domain.CMS;
    
    public class PoleInfoConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 2 || !(values[1] is Trace))
                return string.Empty;
            var trace = values[1] as Trace;
            return string.Format("{0} / {1}", values[0], trace.DataSamples.Count);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
