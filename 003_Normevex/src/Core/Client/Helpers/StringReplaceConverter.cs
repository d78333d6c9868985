/*
 * Removes every occurrence of the parameter text from a bound string, case-sensitively. For value
 * "Module A" and parameter "Module " it returns "A".
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class StringReplaceConverter : IValueConverter
    {
        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // Preset so that any failure returns the input unchanged, or null for a non-string
            // value.
            string output = value as string;

            try
            {
                var input = value as string;

                var word = parameter as string;

                // A null parameter makes Contains throw. An empty parameter passes Contains but
                // makes Replace throw. Both failures are logged and the input comes back as it
                // was.
                if (input.Contains(word))
                {
                    output = input.Replace(word, string.Empty);
                }
            }
            catch (Exception ex)
            {
                //catch binding not found, or parameter no set
                parameter.IsNull().If(() => parameter = "");
                Log.AtError("StringReplaceConverter: "
                  .AppendAfter(" Parameter: ")
                  .AppendAfter(parameter.ToString())
                  .AppendAfter(Environment.NewLine)
                  .AppendAfter(ex.Message));
            }

            return output;
        }

        #region IValueConverter Members

        public object ConvertBack(object value,
                                  Type targetType,
                                  object parameter,
                                  CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
