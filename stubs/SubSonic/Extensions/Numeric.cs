// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

namespace SubSonic.Extensions
{
    /// <summary>
    /// Number helpers.
    /// </summary>
    public static class Numeric
    {
        /// <summary>Whether <paramref name="number"/> is odd (negative numbers included).</summary>
        public static bool IsOdd(int number)
        {
            return number % 2 != 0;
        }
    }
}
