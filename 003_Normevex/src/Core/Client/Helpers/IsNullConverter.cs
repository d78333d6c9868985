/*
 * Tells a binding whether a value is present: the result is true when the value is non-null and
 * false when it is null. Errors are logged with the parameter, and false is returned. ConvertBack
 * leaves the source unchanged.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows.Data;
   using System.Globalization;
   using Normevex.Core.Extensions;

   public class IsNullConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         object result = false;

         try
         {
            result = !value.IsNull();
         }
         catch (Exception ex)
         {
            parameter.IsNull().If(() => { parameter = "NULL PARAMETER"; });
            Log.AtError("IsNullConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
         }
         finally
         {
         }
         return result;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         return Binding.DoNothing;
      }
   }
}
