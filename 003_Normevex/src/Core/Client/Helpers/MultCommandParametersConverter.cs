/*
 * Packs two bound values into one Tuple of string and Record so a command gets both as a single
 * parameter; conversion back returns null.
 */
using System;
using System.Windows.Data;
using Normevex.Core.Model;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class MultCommandParametersConverter : IMultiValueConverter
    {
        //: values = TupleSize ( property, Item)
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Returned on failure so the binding leaves its target unchanged.
            object returnTuple = Binding.DoNothing;
            try
            {
                // The as casts yield null for values of other types instead of throwing, so a
                // failure here comes from values being null or having fewer than two items.
                returnTuple = new Tuple<string, Record>(values[0] as string, values[1] as Record);
            }
            catch(Exception e)
            {
                parameter.IsNull().If(()=>parameter = "PARAMETER NULL");
                "MultCommandParametersConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(e.Message).AtError();
            }
            return returnTuple; 
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
