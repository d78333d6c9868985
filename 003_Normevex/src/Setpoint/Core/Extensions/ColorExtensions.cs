using System.Windows.Media;

namespace Setpoint.Core.Extensions
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Encodes Color as a 64 bit number of format AABBGGRR, with AA in the most significant word.
        /// </summary>
        public static long EncodeAsLong(this Color color)
        {
            // Only the low 32 bits are used. For example, A=255, B=0, G=128, R=1 gives 0xFF008001.
            return (((long)color.A) << 24) | (((long)color.B)) << 16 | (((long)color.G)) << 8 | color.R;
        }

        /// <summary>
        /// Decodes a Color from a 64 bit number of format AABBGGRR, with AA in the most significant word
        /// </summary>
        public static Color DecodeFromLong(this long encodedColor)
        {
            // GetBytes returns bytes in machine order; on little-endian hardware byte 0 is the
            // lowest, so it holds R.
            byte[] colorBytes = System.BitConverter.GetBytes(encodedColor);

            return new Color
            {
                A = colorBytes[3],
                R = colorBytes[0],
                G = colorBytes[1],
                B = colorBytes[2]
            };
        }
    }
}
