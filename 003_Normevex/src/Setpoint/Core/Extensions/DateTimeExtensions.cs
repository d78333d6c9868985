using System;

namespace Setpoint.Core.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// A DateTime subtraction that protects against overflow bugs. The standard framework
        /// subtraction throws an exception when the result is above DateTime.MaxValue or below
        /// DateTime.MinValue. In these case we set the result to DateTime.MaxValue or
        /// DateTime.MinValue respectively.
        /// </summary>
        public static DateTime SafeSubtract(this DateTime dateTime, TimeSpan spanToSubtract)
        {
            try
            {
                // Subtract throws ArgumentOutOfRangeException when the result falls outside the
                // DateTime range.
                return dateTime.Subtract(spanToSubtract);
            }
            catch (ArgumentOutOfRangeException)
            {
                // If the timespan is negative (subtracting a negative timespan = adding) and we get
                // this exception, then the only thing that can have gone wrong is that we have passed
                // DateTime.MaxValue.
                // If the timespan is positive, the only possible exception is there was an overflow below
                // DateTime.MinValue.
                return (spanToSubtract.Ticks > 0) ? DateTime.MinValue : DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Returns the later of the two specified values.
        /// </summary>
        /// <param name="second">The second of two DateTime values to compare.</param>
        /// <param name="first">The first of two DateTime values to compare.</param>
        public static DateTime Max(this DateTime first, DateTime second)
        {
            // When the values are equal, the second is returned.
            return (first <= second) ? second : first;
        }

        /// <summary>
        /// Returns the longer of the two specified spans.
        /// </summary>
        public static TimeSpan Max(this TimeSpan first, TimeSpan second)
        {
            return (first <= second) ? second : first;
        }

        /// <summary>
        /// Returns the earlier of the two specified values.
        /// </summary>
        /// <param name="second">The second of two DateTime values to compare.</param>
        /// <param name="first">The first of two DateTime values to compare.</param>
        public static DateTime Min(this DateTime first, DateTime second)
        {
            // When the values are equal, the second is returned.
            return (first >= second) ? second : first;
        }
    }
}
