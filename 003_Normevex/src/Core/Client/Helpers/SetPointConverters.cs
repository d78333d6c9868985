/*
 * Formats a measurement's danger or alert set point as text, chosen by the converter parameter
 * "dangerSetPoint" or "alertSetPoint". Any other parameter, or an exception such as a value that
 * is not a Measurement, yields an empty string, and exceptions are logged.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows.Data;

   using Normevex.Core.Extensions;
   using Normevex.Core.Domain;

   public class SetPointConverters : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         object result = string.Empty;

         try
         {
            Measurement measurement = (Measurement)value;
            // Both set points are read before the parameter is checked, so a null measurement
            // fails here whichever one is wanted.
            SetPoint dangerSetpoint = measurement.DangerSetPoint;
            SetPoint alertSetpoint = measurement.AlertSetPoint;


            if (parameter.Equals("dangerSetPoint"))
            {
               result = FormatSetpoint(dangerSetpoint);
            }
            else if (parameter.Equals("alertSetPoint"))
            {
               result = FormatSetpoint(alertSetpoint);
            }
         }
         catch (Exception ex)
         {
            parameter.IsNull().If(() => { parameter = "NULL PARAMETER"; });
            Log.AtError("SetPointConverters: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
         }
         finally
         {
         }
         return result;
      }

      private string FormatSetpoint(SetPoint setpoint)
      {
         if (setpoint.Enable)
         {
            // Out-of-band set points show both limits padded with spaces, e.g. Value 10 and
            // UnderValue 2 give " 10/2 ". Other methods show just the value, e.g. "10".
            if (setpoint.Method == SetpointMethod.OutOfBand)
            {
               return string.Format(" {0}/{1} ", setpoint.Value, setpoint.UnderValue);
            }
            else
            {
               return string.Format("{0}", setpoint.Value);
            }
         }
         else
         {
            // A disabled set point shows a leading space, then the localized NotApplicable text.
            return " " + StringTable.Get("NotApplicable");
         }
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         return System.Windows.Data.Binding.DoNothing;
      }
   }
}
