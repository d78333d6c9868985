/*
 * Formats numeric readings as display text, choosing the number of decimals from either a
 * ScaleType's name or a unit-of-measure string. The multi-value path reads the number from
 * values[0] and the selector from values[1], hands them to the matching single-value formatter,
 * then appends optional values[2] and values[3], each after a space. Formatting failures fall back
 * to the unformatted input instead of throwing. ConvertBack turns edited text back into the target
 * type, and the multi path fills only the slot whose index arrives as the converter parameter.
 */
namespace Normevex.Core.Client.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using Normevex.Core.Domain.CMS;

    public class MultiDigitsConverter : IMultiValueConverter, IValueConverter
    {
        public MultiDigitsConverter()
        {

        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var result = string.Empty;
                // An unset first value gives an empty string instead of being formatted.
                if (values[0] == DependencyProperty.UnsetValue) return result;

                if (values.Length >= 2)
                {
                    if (values[1] is ScaleType)
                    {
                        var scale = (ScaleType)values[1];
                        result = (string)this.Convert(values[0], null, scale, null);
                    }
                    // If values[1] is neither a ScaleType nor a string, result stays empty and
                    // only the prefix and postfix text is produced.
                    if (values[1] is string)
                    {
                        var uom = (string)values[1];
                        result = (string)this.Convert(values[0], uom);
                    }
                    // e.g. {12.34, "°C", "avg"} formats to "12.3" and then gets " avg" appended,
                    // giving "12.3 avg".
                    var prefix = values.Length > 2 ? " " + values[2] : string.Empty;
                    var postfix = values.Length > 3 ? " " + values[3] : string.Empty;
                    result = string.Format("{0}{1}{2}", result, prefix, postfix);
                    return result;
                }
                // Fewer than two values returns the first one unchanged.
                return values[0];
            }
            catch
            {
            }
            return values[0];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Every slot starts as Binding.DoNothing so the targets other than the chosen index
            // are left untouched.
            var results = new object[targetTypes.Length];
            for (var i = 0; i < targetTypes.Length; i++)
            {
                results[i] = Binding.DoNothing;
            }
            int index;

            // The parameter names which source slot receives the value, e.g. "1" with target types
            // {string, double} and value "3.5" gives {DoNothing, 3.5}.
            var success = int.TryParse((string)parameter, out index);

            //if we couldn't parse the string as an index, return false
            if (!success)
            {
                        Log.AtError(string.Format("unable to determine target type of value {0}", value), "", "", "Core/Client/Helpers/CMS/MutliDigitsConverter.cs", "ConvertBack", 72);

                return results;
            }

            try
            {
                results[index] = System.Convert.ChangeType(value, targetTypes[index], culture);
            }
            catch (Exception ex)
            {
                        Normevex.Core.Extensions.CoreExtensions.Log(ex, string.Format("failed to convert {0} to {1}", value, targetTypes[index]), "", "Core/Client/Helpers/CMS/MutliDigitsConverter.cs", "ConvertBack", 82);
            }

            return results;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = string.Empty;
            try
            {
                var convertedValue = System.Convert.ToDouble(value);
                var st = (ScaleType)parameter;
                // Matching on the scale name is case-sensitive: Speed and Temperature keep one
                // optional decimal (12.34 → "12.3", 12.0 → "12"), Crank Angle rounds to a whole
                // number (12.6 → "13"), and any other name keeps up to two (1.456 → "1.46").
                switch (st.Name)
                {
                    case Specification.Speed:
                    case Specification.Temperature:
                        result = string.Format("{0:0.#}", convertedValue);
                        break;
                    case Specification.CrankAngle:
                        result = string.Format("{0:F0}", convertedValue);
                        break;
                    default:
                        result = string.Format("{0:0.##}", convertedValue);
                        break;
                }

                return result;
            }
            catch
            {
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // On a failed conversion DoNothing is returned, so the source keeps its previous
            // value.
            var result = Binding.DoNothing;
            try
            {
                return System.Convert.ChangeType(value, targetType, culture);
            }
            catch (Exception ex)
            {
                        Normevex.Core.Extensions.CoreExtensions.Log(ex, string.Format("failed to convert {0} to {1}", value, targetType), "", "Core/Client/Helpers/CMS/MutliDigitsConverter.cs", "ConvertBack", 126);
            }
            return result;
        }

        /// <summary>
        /// Scale names compared against ScaleType.Name in the single-value Convert.
        /// </summary>
        private static class Specification
        {
            #region Constants

            public const string CrankAngle = "Crank Angle";

            public const string Speed = "Speed";

            public const string Temperature = "Temperature";

            #endregion
        }

        private object Convert(object value, string uom)
        {
            var result = string.Empty;
            try
            {
                var convertedValue = System.Convert.ToDouble(value);
                // Mirrors the scale rules by unit: both RPM casings and the two temperature units
                // keep one optional decimal, the bare degree sign rounds to a whole number, and
                // any other unit keeps up to two.
                switch (uom)
                {
                    case Location.Rpm:
                    case Location.rpm:
                    case Location.FahrenheitUnit:
                    case Location.CelsiusUnit:
                        result = string.Format("{0:0.#}", convertedValue);
                        break;
                    case Location.DegreeUnit:
                        result = string.Format("{0:F0}", convertedValue);
                        break;
                    default:
                        result = string.Format("{0:0.##}", convertedValue);
                        break;
                }

                return result;
            }
            catch
            {
            }

            return value;
        }
    }
}
