using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Normevex.Core.Extensions;

namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// Zip archive helpers for ZipFileMedia: entries are written through a compression stream
    /// (to a file or to memory), read and changed through an open ZipFile, and copied to another
    /// archive on save.
    /// </summary>
    public class BufferUtilities
    {
        /// <summary>
        /// Compression level (0-9) of archives built in memory.
        /// </summary>
        public int ZipLevelInMemory { get; set; } = Deflater.DEFAULT_COMPRESSION;

        public ZipFile OpenZipFile(string zipFileName)
        {
            return new ZipFile(zipFileName);
        }

        public void CloseZipFile(ZipFile zipFile)
        {
            zipFile.Close();
        }

        /// <summary>
        /// Returns the entry's content rewound to the start, or null when the archive has no such
        /// entry. The caller releases the stream.
        /// </summary>
        public MemoryStream GetCompressedEntry(ZipFile zipFile, string entryName)
        {
            var entry = zipFile.GetEntry(entryName);
            if (entry == null)
            {
                return null;
            }
            var result = new MemoryStream();
            using (var input = zipFile.GetInputStream(entry))
            {
                input.CopyTo(result);
            }
            result.Position = 0;
            return result;
        }

        public IList<string> GetCompressedFileEntryNames(string zipFileName)
        {
            using (var zipFile = new ZipFile(zipFileName))
            {
                return zipFile.Cast<ZipEntry>().Where(e => e.IsFile).Select(e => e.Name).ToList();
            }
        }

        public void PutCompressedEntry(ZipOutputStream zipStream, Stream content, string entryName)
        {
            zipStream.PutNextEntry(new ZipEntry(entryName) { DateTime = DateTime.Now });
            content?.CopyTo(zipStream);
            zipStream.CloseEntry();
        }

        public void AddCompressedEntry(ZipFile zipFile, Stream content, string entryName)
        {
            zipFile.BeginUpdate();
            zipFile.Add(new StreamDataSource(content ?? new MemoryStream()), entryName);
            zipFile.CommitUpdate();
        }

        public bool RemoveCompressedEntry(ZipFile zipFile, string entryName)
        {
            zipFile.BeginUpdate();
            var removed = zipFile.Delete(entryName);
            zipFile.CommitUpdate();
            return removed;
        }

        public ZipOutputStream BeginZipFileCompression(string zipFileName)
        {
            return new ZipOutputStream(File.Create(zipFileName));
        }

        public void EndZipFileCompression(ZipOutputStream zipStream)
        {
            zipStream.Finish();
            zipStream.Close();
        }

        /// <summary>
        /// The archive is built in outputStream; EndZipMemoryCompression writes it to its file.
        /// </summary>
        public ZipOutputStream BeginZipMemoryCompression(out Stream outputStream)
        {
            outputStream = new MemoryStream();
            var zipStream = new ZipOutputStream(outputStream) { IsStreamOwner = false };
            zipStream.SetLevel(ZipLevelInMemory);
            return zipStream;
        }

        public void EndZipMemoryCompression(ZipOutputStream zipStream, Stream outputStream, string zipFileName)
        {
            zipStream.Finish();
            zipStream.Close();
            using (var file = File.Create(zipFileName))
            {
                outputStream.Position = 0;
                outputStream.CopyTo(file);
            }
            outputStream.Dispose();
        }

        public bool SaveZipFile(string zipFileName, string targetFileName, IList<string> entryNames)
        {
            return CopyEntries(zipFileName, targetFileName, entryNames, Deflater.DEFAULT_COMPRESSION);
        }

        public bool SaveZipMemory(string zipFileName, string targetFileName, IList<string> entryNames)
        {
            return CopyEntries(zipFileName, targetFileName, entryNames, ZipLevelInMemory);
        }

        /// <summary>
        /// Writes the named entries of one archive into a new archive; false when that fails.
        /// </summary>
        private bool CopyEntries(string zipFileName, string targetFileName, IList<string> entryNames, int level)
        {
            try
            {
                using (var source = new ZipFile(zipFileName))
                using (var target = new ZipOutputStream(File.Create(targetFileName)))
                {
                    target.SetLevel(level);
                    foreach (var name in entryNames)
                    {
                        using (var content = GetCompressedEntry(source, name))
                        {
                            if (content != null)
                            {
                                PutCompressedEntry(target, content, name);
                            }
                        }
                    }
                    target.Finish();
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.Log("Saving " + zipFileName + " to " + targetFileName);
                return false;
            }
        }

        private class StreamDataSource : IStaticDataSource
        {
            private readonly Stream stream;

            public StreamDataSource(Stream stream)
            {
                this.stream = stream;
            }

            public Stream GetSource()
            {
                return stream;
            }
        }
    }
}
