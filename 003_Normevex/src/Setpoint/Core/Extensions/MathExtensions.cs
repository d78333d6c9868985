namespace Setpoint.Core.Extensions
{
    public static class MathExtensions
    {
        /// <summary>
        /// Round an integer down to the next power of 2. From http://stackoverflow.com/questions/115426/algorithm-to-find-largest-power-of-two-thats-smaller-or-equal-to-a-number.
        /// </summary>
        public static int RoundDownToPowerOf2(int x)
        {
            // Each OR copies the highest set bit into all lower bits; subtracting the value
            // shifted right by one then leaves only that bit. For example, 100 gives 127, then 64.
            // Zero gives zero.
            x |= (x >> 1);
            x |= (x >> 2);
            x |= (x >> 4);
            x |= (x >> 8);
            x |= (x >> 16);
            return x - (x >> 1);
        }
    }
}
