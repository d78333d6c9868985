/*
 * A one-way binding converter that turns a status string into short capitals: "OK" in any case
 * becomes "OK", other text becomes the upper-cased first letters of its first two words, and
 * non-strings become empty.
 */
using System;
using System.Globalization;
using System.Linq;
using Normevex.Core.Extensions;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    public class AbbreviationConverter : IValueConverter
    {
        // Converts a property into an abbreviation
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                var initialValue = ((string)value).Trim();

                // "ok" in any case becomes "OK"; other values, such as "Not OK", are abbreviated.
                if (initialValue.ToUpper() == "OK")
                {
                    return "OK";
                }
                else
                {
                    var abbreviation = "";
                    var strings = initialValue.Split(' ');
                    // Splitting on single spaces leaves empty entries where spaces repeat, and the
                    // length filter drops them; for example "not  ok" yields "NO", and "out of
                    // range" yields "OO".
                    foreach (var word in strings.Where(w => w.Length >= 1).Take(2))
                    {
                        abbreviation += word[0].ToString().ToUpper();
                    }
                    return abbreviation;
                }
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {

            return Binding.DoNothing;
        }
    }
}
