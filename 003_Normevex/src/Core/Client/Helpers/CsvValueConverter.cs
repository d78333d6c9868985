/*
 * Joins an optional converter parameter and then each bound value into one comma-separated string.
 * For example, parameter "A" with values 1 and 2 gives "A,1,2", and no parameter gives "1,2".
 */
namespace Normevex.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    using Normevex.Core.Extensions;

    /// <summary>
    /// Converter for multiple values to csv string
    /// </summary>
    public class CsvValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string sRet = string.Empty;
            try
            {
                if (parameter.IsNotNull())
                {
                    sRet = parameter.ToString();
                }

                foreach (object obj in values)
                {
                    // The comma depends on the text built so far, so when a value's ToString is
                    // empty, the next value has no comma in front of it. A null value throws, and
                    // the catch returns what was built before it.
                    if (sRet.IsNotNullOrEmpty())
                    {
                        sRet = sRet + "," + obj.ToString();
                    }
                    else
                    {
                        sRet = obj.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to convert in CsvValueConverter");
            }

            return sRet;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
