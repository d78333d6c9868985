/*
 * Maps a status word to a traffic-light brush: red for danger, yellow for alert and green
 * otherwise. Pink is returned when the value cannot be read.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows.Data;
   using System.Windows.Controls;
   using System.Windows.Media;
   using System.Windows.Media.Animation;

   using Normevex.Core.Extensions;
   using Normevex.Core.Domain;

   public class StatusHeirarchyColorConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         object result = new SolidColorBrush(Colors.Pink);
         try
         {
            // The value must be a boxed double. It is truncated to an unsigned status word, e.g.
            // 6.0 becomes 6. Anything else throws and falls through to the pink brush.
            var status = (uint)(double)value;
            // Danger is tested first, so it wins when both flags are set.
            if (status.HasFlag(DataStatus.DataStatusChannelDanger))
            {
               return new SolidColorBrush(Colors.Red);
            }

            if (status.HasFlag(DataStatus.DataStatusChannelAlert))
            {
               return new SolidColorBrush(Colors.Yellow);
            }

            return new SolidColorBrush(Colors.Green);
         }
         catch (Exception ex)
         {
            ex.Log("Failed to find color"); 
         }
         finally
         {
         }
         return result;
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         return System.Windows.Data.Binding.DoNothing; 
      }
   }
}
