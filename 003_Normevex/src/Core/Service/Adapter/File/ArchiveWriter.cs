/*
 * Creates an archive file that starts with a ProtoFileHeader followed by a caller-supplied header
 * stream, then appends further streams to it in full. The file is pre-sized from the header
 * stream's length and stays open until Dispose.
 */
using System;
using System.IO;
using Normevex.Core.Domain.DataRecords;
using ProtoBuf;

namespace Normevex.Core.Service.Adapter.File
{
    public class ArchiveWriter : IDisposable
    {
        public const FileOptions FileFlagNoBuffering = (FileOptions) unchecked((int) 0xA0000000);
        public const int CopyBufferSize = 512;
        Stream stream;

        /// <summary>
        /// The default factory creates or truncates the file, lets others read it meanwhile, and
        /// uses a 512-byte buffer.
        /// </summary>
        public ArchiveWriter(String fileName, FileInterpretationType type, Stream header)
            : this(fileName, type, header, (file) => new FileStream( file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, CopyBufferSize, FileOptions.None ) )
        {
        }

        String fileName = "";
        FileInterpretationType type = FileInterpretationType.Stream;

        public ArchiveWriter(String fileName, FileInterpretationType type, Stream header, Func<string, Stream> factory_method) {
            this.type = type;
            WriteInitialFile( fileName, header, factory_method );
        }

        public void Write(Stream infoStream)
        {
            // Rewinds the source so the whole stream is copied, appending at the file's current
            // position.
            infoStream.Position = 0;
            infoStream.CopyTo(stream);
        }

        void WriteInitialFile(string fileName, Stream dataStream, Func<string, Stream> factory_method) {
            stream = factory_method.Invoke(fileName);
            // Rounds the header stream's length up to the next multiple of 512, always adding at
            // least one block: 1000 bytes gives 1024, and exactly 1024 gives 1536.
            int neededBufferForHeader = ((Convert.ToInt32(dataStream.Length) / CopyBufferSize) + 1) * (CopyBufferSize);
            stream.SetLength(neededBufferForHeader);
            stream.Position = 0;

            //Proto files always have a header
            ProtoFileHeader header = new ProtoFileHeader();
            header.InterpretationType = type;
            header.ToStream(stream);

            dataStream.CopyTo(stream);
        }

        public void Dispose() {
            stream.Dispose();
        }

    }
}
