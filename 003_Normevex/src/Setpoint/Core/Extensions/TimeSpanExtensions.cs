using System;

namespace Setpoint.Core.Extensions
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Returns the larger of the two specified values.
        /// </summary>
        /// <param name="second">The second of two values to compare.</param>
        /// <param name="first">The first of two values to compare.</param>
        public static TimeSpan Max(TimeSpan first, TimeSpan second)
        {
            // When the values are equal, the second is returned.
            return (first <= second) ? second : first;
        }

        /// <summary>
        /// Returns the smaller of the two TimeSpan values.
        /// </summary>
        /// <param name="second">The second of two values to compare.</param>
        /// <param name="first">The first of two values to compare.</param>
        public static TimeSpan Min(TimeSpan first, TimeSpan second)
        {
            // When the values are equal, the second is returned.
            return (first >= second) ? second : first;
        }
    }
}
