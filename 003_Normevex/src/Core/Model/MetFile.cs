using System;
using System.IO;
using System.Text;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model
{
    /// <summary>
    /// A packaged (.met) file: a short header naming the kind of content, followed by the content
    /// as written (usually serialized records). Reading validates the header and leaves the stream
    /// at the start of the content.
    /// </summary>
    public class MetFile
    {
        /// <summary>
        /// The header: these bytes, a format version byte, then the MetFileType as an int.
        /// </summary>
        private static readonly byte[] Marker = Encoding.ASCII.GetBytes("MET");
        private const byte FormatVersion = 1;

        public MetFile(MetFileType type)
        {
            Type = type;
        }

        /// <summary>
        /// The kind of content written, or expected when reading; Any accepts every kind.
        /// </summary>
        public MetFileType Type { get; }

        /// <summary>
        /// Writes the header and then the contents from their current position.
        /// useSpecialFileName is kept for the callers; the header holds no file name.
        /// </summary>
        public void ToStream(Stream output, Stream contents, bool useSpecialFileName = true)
        {
            var header = new byte[Marker.Length + 1 + sizeof(int)];
            Marker.CopyTo(header, 0);
            header[Marker.Length] = FormatVersion;
            BitConverter.GetBytes((int)Type).CopyTo(header, Marker.Length + 1);
            output.Write(header, 0, header.Length);
            contents.CopyTo(output);
            output.Flush();
        }

        /// <summary>
        /// Reads the header and returns the same stream, positioned at the content. Throws
        /// InvalidOperationException when there is no header, or, with checkType, when the file
        /// holds another kind than Type.
        /// </summary>
        public Stream Validate(Stream stream, bool checkType = true)
        {
            var headerType = GetHeaderType(stream);
            if (checkType && Type != MetFileType.Any && headerType != Type)
            {
                throw new InvalidOperationException($"The file holds {headerType}, not {Type}.");
            }

            return stream;
        }

        /// <summary>
        /// Whether the stream starts with a header of this file's kind. The stream position is
        /// restored.
        /// </summary>
        public bool IsValid(Stream stream)
        {
            var position = stream.Position;
            try
            {
                var headerType = GetHeaderType(stream);
                return Type == MetFileType.Any || headerType == Type;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                stream.Position = position;
            }
        }

        /// <summary>
        /// Reads the header at the stream's position and returns the kind of content; the stream
        /// is left at the content. Throws InvalidOperationException when there is no header.
        /// </summary>
        public static MetFileType GetHeaderType(Stream stream)
        {
            var header = new byte[Marker.Length + 1 + sizeof(int)];
            var read = 0;
            while (read < header.Length)
            {
                var count = stream.Read(header, read, header.Length - read);
                if (count == 0)
                {
                    break;
                }

                read += count;
            }

            for (var i = 0; i < Marker.Length; i++)
            {
                if (read < header.Length || header[i] != Marker[i])
                {
                    throw new InvalidOperationException("The stream is not a MET file.");
                }
            }

            if (header[Marker.Length] != FormatVersion)
            {
                throw new InvalidOperationException("Unknown MET file version " + header[Marker.Length] + ".");
            }

            return (MetFileType)BitConverter.ToInt32(header, Marker.Length + 1);
        }
    }
}
