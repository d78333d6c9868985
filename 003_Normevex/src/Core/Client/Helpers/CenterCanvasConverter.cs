using System;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Used to properly center the canvas
    /// </summary>
    public class CenterCanvasConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // this is the return value
            double returnValue = 0;
            // valueFloat is the height of bar graph
            object valueFloat;
            try
            {
               valueFloat = values[1];      
               // Offset of minus half the bar height in values[1] so the bar centres on its
               // anchor; a non-double value is logged and gives 0.
               returnValue = -(((double) valueFloat)/2);
            }
            catch (Exception ex)
            {
                parameter.IsNull().If(() => { parameter = "PARAMETER NULL"; });
                Log.AtError("CenterCanvasConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
            }
            return returnValue;
        }

        /// <summary>
        /// ConvertBack is not implemented on this page
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
