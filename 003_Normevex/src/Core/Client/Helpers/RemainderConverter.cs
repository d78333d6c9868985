/*
 * Formats a number as its remainder modulo Divisor followed by a suffix, "°" by default. A null
 * value or a failed conversion gives an empty string.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class RemainderConverter : IValueConverter
    {
        /// <summary>
        /// Zero, the default, turns off wrapping, and the rounded value is shown as it is.
        /// </summary>
        public long Divisor { get; set; }

        public string Append { get; set; }

        public RemainderConverter()
        {
            Append = "°";
        }

        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              System.Globalization.CultureInfo culture)
        {
            string output = string.Empty;
             
            try
            {
                if (value.IsNotNull())
                {
                    // Math.Round rounds half to even, so 2.5 becomes 2 before any division.
                    var integerresult = Math.Round(System.Convert.ToDouble(value));

                    if (integerresult == 0 || Divisor == 0)
                    {
                        // Value 0 gives "0°"; with Divisor 0, value 725.4 gives "725°".
                        output = integerresult.ToString("F0") + Append;
                    }
                    else
                    {
                        long remainder = 0;
                        Math.DivRem((long)integerresult, Divisor, out remainder);

                        // DivRem keeps the sign of the dividend, so -30 with Divisor 360 gives
                        // -30, which is shifted here to 330. A value of 370 gives 10.
                        if (remainder < 0)
                        {
                            remainder = Divisor + remainder;
                        }

                        output = remainder.ToString("F0") + Append;
                    }
                }

            }
            catch (Exception ex)
            {
                ex.Log("Remainder Converter Failed");
            }
            return output;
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
