/*
 * Maps a status number to a brush. Status 1 gives red, and any other value gives the
 * NormevexBlueBrush resource of the main control. Pink comes back when the value cannot be unboxed
 * or the resource lookup throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class StatusColorConverter : IValueConverter
    {
        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // Pink is the failure result and is returned only when the try block throws.
            object result = new SolidColorBrush(Colors.Pink);

            try
            {
                // Unboxing needs exactly a boxed uint; a boxed int or null throws and ends in
                // pink.
                uint itemStatus = (uint)value;

                if (itemStatus == 1)
                {
                    return new SolidColorBrush(Colors.Red);
                }
                else
                {
                    // Requires the main control to be created and to define NormevexBlueBrush.
                    return (SolidColorBrush)UI.MainControl.FindResource("NormevexBlueBrush");
                }
            }
            catch (Exception ex)
            {
                //catch binding not found, or parameter no set
                parameter.IsNull().If(() => parameter = "");
                // The log line carries the binding parameter and the exception message.
                Log.AtError("StringColorConverter: "
                  .AppendAfter(" Parameter: ")
                  .AppendAfter(parameter.ToString())
                  .AppendAfter(Environment.NewLine)
                  .AppendAfter(ex.Message));
            }

            return result;
        }

        #region IValueConverter Members

        public object ConvertBack(object value,
                                  Type targetType,
                                  object parameter,
                                  CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }

        #endregion
    }
}
