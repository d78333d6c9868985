using System;
using System.IO;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// The standard CRC-32 (polynomial 0xEDB88320, reflected, initial value and final XOR
    /// 0xFFFFFFFF) of stream contents, read from the stream's current position; the position is
    /// left after the last byte read.
    /// </summary>
    public static class CRC32
    {
        private static readonly uint[] Table = CreateTable();

        /// <summary>
        /// The CRC of everything from the current position to the end of the stream.
        /// </summary>
        public static uint Calculate(Stream stream)
        {
            return Calculate(stream, long.MaxValue);
        }

        /// <summary>
        /// The CRC of the next length bytes of the stream, or of fewer when the stream ends first.
        /// </summary>
        public static uint Calculate(Stream stream, long length)
        {
            var crc = 0xFFFFFFFFu;
            var buffer = new byte[4096];
            var remaining = length;
            while (remaining > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    break;
                }

                for (var i = 0; i < read; i++)
                {
                    crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }

                remaining -= read;
            }

            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }
    }
}
