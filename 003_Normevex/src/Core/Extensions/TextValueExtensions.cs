using System;
using System.Globalization;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Reading values given as text: numbers, and times that carry their culture and time zone
    /// after the time as bracketed suffixes, e.g. "02/01/2020 10:00[en-GB][UTC]".
    /// </summary>
    public static class TextValueExtensions
    {
        /// <summary>
        /// True for a value of a numeric type, or one whose text reads as a number.
        /// </summary>
        public static bool IsNumeric(this object value)
        {
            switch (value)
            {
                case null:
                    return false;
                case sbyte _:
                case byte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                case ulong _:
                case float _:
                case double _:
                case decimal _:
                    return true;
                default:
                    return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            }
        }

        /// <summary>
        /// The culture name in the first bracketed suffix; empty (the invariant culture) when
        /// there is none.
        /// </summary>
        public static string DecodeCulture(this string text)
        {
            return Suffix(text, 0);
        }

        /// <summary>
        /// The time zone in the second bracketed suffix, e.g. "UTC"; empty when there is none.
        /// </summary>
        public static string DecodeTimezone(this string text)
        {
            return Suffix(text, 1);
        }

        /// <summary>
        /// The text before the bracketed culture and time zone suffixes.
        /// </summary>
        public static string RemoveEncodeCultureAndTimezone(this string text)
        {
            var start = text.IndexOf('[');
            return (start < 0 ? text : text.Substring(0, start)).Trim();
        }

        private static string Suffix(string text, int index)
        {
            var start = text.IndexOf('[');
            if (start < 0)
            {
                return string.Empty;
            }

            var parts = text.Substring(start + 1).TrimEnd(']', ' ').Split(new[] { "][" }, StringSplitOptions.None);
            return index < parts.Length ? parts[index].Trim() : string.Empty;
        }
    }
}
