/*
 * Turns event data into display values for bindings, and the converter parameter names the output:
 * a count label, an acknowledgement font weight or a severity brush from the application's
 * resources. Placeholder values become a neutral default for double and Color targets before the
 * parameter is read. Errors are logged with the parameter and leave the binding unchanged.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows.Data;
   using System.Windows.Controls;
   using System.Windows.Media;
   using System.Windows.Media.Animation;
   using System.Windows;
   using Normevex.Core.Extensions;
   using Normevex.Core.Domain;

   public class EventConverters : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         object result = Binding.DoNothing;

         try
         {
            // ValidValues rejects WPF's internal placeholder objects, such as
            // DependencyProperty.UnsetValue, which arrive while a binding is not yet resolved.
            if (!this.ValidValues(value))
            {
               if (targetType == typeof(double))
               {
                  return 0.0d;
               }
               else if (targetType == typeof(Color))
               {
                  return Colors.Pink;
               }

               return null;
            }

            // A null parameter throws here and lands in the catch, which logs it as NULL
            // PARAMETER. A parameter that matches none of the three names returns
            // Binding.DoNothing.
            if (parameter.Equals("Count"))
            {
               // A count of 0 shows as three spaces, and 7 shows as "   ( 7 )".
               result = (System.Convert.ToInt32(value).Equals(0) ? "   " + string.Empty : "   ( " + System.Convert.ToString(value) + " )");
            }

            if (parameter.Equals("AcknowledgeBolded"))
            {
               // Unacknowledged events (false) are drawn extra bold, and acknowledged ones normal.
               result = ((bool)value) ? FontWeights.Normal : FontWeights.ExtraBold;
            }

            if (parameter.Equals("SeverityColor"))
            {
               switch ((EventSeverity)value)
               {
                  case EventSeverity.Danger:
                     // Each key holds a brush (see the theme dictionaries), returned as found.
                     result = Normevex.Core.Client.UI.TryFindResource("dangerColorBrush");
                     break;
                  case EventSeverity.Alert:
                     result = Normevex.Core.Client.UI.TryFindResource("alertColorBrush");
                     break;
                  case EventSeverity.Information:
                     result = Normevex.Core.Client.UI.TryFindResource("selectedBarBrush");
                     break;
                  case EventSeverity.NotOk:
                     result = Normevex.Core.Client.UI.TryFindResource("instrumentationFaultColorBrush");
                     break;
                  default:// normal
                     result = Normevex.Core.Client.UI.TryFindResource("clearColorBrush");
                     break;
               }
            }
         }
         catch (Exception ex)
         {
            parameter.IsNull().If(() => { parameter = "NULL PARAMETER"; });
            Log.AtError("EventConverters: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
         }
         finally
         {
         }

         return result;
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // One-way converter, so edits are never written back.
         return Binding.DoNothing;
      }

      /// <summary>
      /// Returns false as soon as any value's runtime type is MS.Internal.NamedObject. Null values
      /// pass.
      /// </summary>
      private bool ValidValues(params object[] values)
      {
         foreach (var value in values)
         {
            if (((value != null)) && (value.GetType().FullName.Equals("MS.Internal.NamedObject")))
            {
               return false;
            }
         }
         return true;
      }
   }
}
