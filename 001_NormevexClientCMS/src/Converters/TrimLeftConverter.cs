/*
 * Shortens a bound value's text from the left to about the character count given in the converter
 * parameter, cutting just after a backslash or space. A null value gives an empty string. A
 * parameter that cannot become an int is logged and also gives an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
    /// <summary>
    ///     This class chops of characters before '\\' or ' ' down to the length given in the format parameter
    /// </summary>
    public class TrimLeftConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null) return string.Empty;
            try
            {
                var str = value.ToString();
                var n = System.Convert.ToInt32(parameter);
                return Reverse(str, n);
            }
            catch (Exception ex)
            {
                ex.Log("TrimLeftConverter with parameter " + (parameter?.ToString() ?? "null") + " failed");
            }

            return string.Empty;
        }

        /// <summary>
        /// Starts at index length-of-text minus limit and walks left to the nearest backslash or
        /// space, then keeps everything after it. For "C:\Data\Files\report.txt" and 8, the walk
        /// goes from index 16 back to the '\' at 13, giving "report.txt". The result can therefore
        /// be longer than the limit.
        /// </summary>
        private static string Reverse(string input, int length)
        {
            int n = input.Length - length;
            // Text already shorter than the limit is returned unchanged.
            if (n < 0) return input;
            string output = input;
            try
            {
                var i = n;
               
                if (!string.IsNullOrEmpty(input))
                {
                    var chr = input[i];
                    // The walk also stops at index 0 without a separator. Substring(i + 1) then
                    // still drops the first character.
                    while (chr != '\\' && chr != ' ' && i != 0)
                    {
                        i--;
                        chr = input[i];
                    }

                    output = input.Substring(i + 1);
                }
            }
            catch (Exception ex)
            {
                // An index out of range, as with a limit of 0 or less, is logged and the whole
                // input is returned.
                ex.Log($"{nameof(TrimLeftConverter)} with input '{input}' and desired length {length} failed");
            }

            return output;
        }


        /// <summary>
        ///     Don't need conversion back
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        #endregion
    }
}
