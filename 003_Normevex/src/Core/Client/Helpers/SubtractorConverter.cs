/*
 * Subtracts the parameter from a bound number as Int32: value 10 with parameter "3" gives 7.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class SubtractorConverter : IValueConverter
    {
        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              System.Globalization.CultureInfo culture)
        {
            int result = 0;

            try
            {
                // A value of zero gives 0 without any subtraction. A null value converts to 0 and
                // also lands here.
                if (System.Convert.ToInt32(value) != 0)
                {
                    // A null parameter converts to 0 and leaves the value as it is. A non-numeric
                    // parameter throws, and the result stays 0.
                    result = System.Convert.ToInt32(value) - System.Convert.ToInt32(parameter);
                }
            }
            catch (Exception ex)
            {
                //catch binding not found, or parameter no set
                parameter.IsNull().If(() => parameter = "NULL PARAMETER");
                Log.AtError("SubtractorConverter: "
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
