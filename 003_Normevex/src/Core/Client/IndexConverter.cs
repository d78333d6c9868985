/*
 * Shows zero-based indexes as one-based numbers and turns entered numbers back into zero-based
 * indexes. Errors are logged with the parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client
{
   public class IndexConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
          object result = string.Empty;
         try
         {
            // Only boxed ints are shifted, e.g. 0 shows as 1. Anything else, including null, shows
            // as an empty string.
            if (value is int)
            {
               result = ((int)value) + 1;
            }
            else
            {
               result = "";
            }
         }
         catch (Exception ex)
         {
            parameter.IsNull().If(() => { parameter = "NULL PARAMETER"; });
            Log.AtError("IndexConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
         }
         finally
         {
         }
         return result;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
          int result;

         try
         {
            result = 0;

            // Text "3" returns index 2, and "0" returns -1, since no range is checked.
            if (int.TryParse(value.ToString(), out result))
            {
               return result - 1;
            }

            // Thrown only to reach the shared catch, which logs it. A null value throws on
            // ToString and ends there too, and both cases return Binding.DoNothing, so the source
            // is left unchanged.
            throw new InvalidOperationException("Unable to convert data to index: " + value.ToString());
         }
         catch (Exception ex)
         {
            parameter.IsNull().If(() => { parameter = "NULL PARAMETER"; });
            Log.AtError("IndexConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
         }
         finally
         {
         }

         return Binding.DoNothing;
      }
   }
}
