namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Finds where a value (a speed, a time, a screen position) lies among neighbouring values.
    /// </summary>
    public static class SpeedFinder
    {
        /// <summary>
        /// True when target lies between first and second, ends included, in either order.
        /// </summary>
        public static bool Between(double first, double second, double target)
        {
            return first <= second ? first <= target && target <= second : second <= target && target <= first;
        }
    }
}
