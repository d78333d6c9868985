/*
 * Keeps media entries in a zip archive, which it either builds new through a streaming zip writer
 * on disk or in memory, or opens as an existing archive to read, add and remove entries.
 * PrepareZipMedia picks the mode. For an existing file it loads the entry names, applies the
 * interval size stored in the export metadata entry, and loads the contents. For a missing file it
 * starts a write stream and writes that metadata. CrashFileEntryKeys is the shared list of entry
 * names that reads, writes and deletes keep in step, and CloseInner ends whichever handle is open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Service;
using Exception = System.Exception;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;

namespace Normevex.Core.DataTranslator
{
    public class ZipFileMedia : MediaBase
    {
        private readonly bool isMemoryZipper;
        private readonly BufferUtilities utils = new BufferUtilities();
        /// <summary>
        /// Set only while writing a new archive. While it is set, reads return null, and
        /// AddToZipFile sends entries here instead of to zipFile.
        /// </summary>
        private ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream;
        /// <summary>
        /// The in-memory buffer behind zipStream in memory mode, handed back when compression ends.
        /// </summary>
        private Stream zipOutputStream;
        /// <summary>
        /// Opened lazily on the first read of an existing archive, and also used for adding and
        /// deleting entries in that archive.
        /// </summary>
        private ICSharpCode.SharpZipLib.Zip.ZipFile zipFile;

        public ZipFileMedia(bool isMemory, string nameId, IFileTimeHelper fileTimeHelper) : base(nameId, fileTimeHelper)
        {
            isMemoryZipper = isMemory;
        }

        public int ZipLevel
        {
            get { return utils.ZipLevelInMemory; }
            set { utils.ZipLevelInMemory = value; }
        }

        /// <summary>
        /// Caller is responsible for releasing this buffer
        /// </summary>
        protected override MemoryStream GetStreamInner(string itemName)
        {
            // CrashFileName comes from the base class, and CloseInner clears it to an empty
            // string.
            return GetZipFileEntry(CrashFileName, itemName);
        }

        protected override IList<string> GetConfigFileList()
        {
            IList<string> names = new List<string>();
            // Generic-extension names are listed ahead of crash-extension names. Each group is
            // sorted in descending order, so a higher-numbered name such as configuration_2 comes
            // before configuration_1.
            names.Append(CrashFileEntryKeys.Where(key => key.EndsWith(MediaBase.GenericConfigFileExtension))
                                           .OrderByDescending(n => n)
                                           .ToList());
            names.Append(CrashFileEntryKeys.Where(key => key.EndsWith(MediaBase.CrashConfigFileExtension))
                                           .OrderByDescending(n => n)
                                           .ToList());

            // Only a warning is logged: the list is still returned, even if it is empty.
            if (!names.Any(x => x.Contains("configuration_") && x.EndsWith(MediaBase.GenericConfigFileExtension)))
            {
                Log.AtWarning("Found no valid configuration .set files: " + string.Join("_", names));
            }
            return names;
        }

        private MemoryStream GetZipFileEntry(string zipFileName, string zipFileEntry)
        {
            MemoryStream retval = null;
            // Reading is skipped while a write stream is open. The file is opened only when no
            // handle exists yet and the name is not empty, so after CloseInner clears the name no
            // reopen is attempted.
            if (PreconditionExtensions.IsNull(zipStream))
            {
                if (PreconditionExtensions.IsNull(zipFile) && zipFileName.IsNotNullOrEmpty())
                {
                    zipFile = utils.OpenZipFile(zipFileName);
                }
                if (PreconditionExtensions.IsNotNull(zipFile))
                {
                    retval = utils.GetCompressedEntry(zipFile, zipFileEntry);
                }
            }

            return retval;
        }

        protected override void SaveStreamInner(Stream contentStream, string fileName)
        {
            // Add to zip file!
            if (PreconditionExtensions.IsNotNull(contentStream))
            {
                AddToZipFile(fileName, contentStream);
            }
        }

        private void AddToZipFile(string fileName, Stream memStream)
        {
            // Names already recorded are skipped, so saving the same name a second time writes
            // nothing.
            if (!CrashFileEntryKeys.Contains(fileName))
            {
                if (PreconditionExtensions.IsNotNull(memStream))
                {
                    // Rewinding makes the whole stream get compressed, even if the caller left its
                    // position at the end.
                    memStream.Position = 0;
                }
                if (PreconditionExtensions.IsNotNull(zipStream))
                {
                    utils.PutCompressedEntry(zipStream, memStream, fileName);
                }
                else if (PreconditionExtensions.IsNotNull(zipFile))
                {
                    utils.AddCompressedEntry(zipFile, memStream, fileName);
                }
                // The name is recorded even if neither zip handle is open.
                CrashFileEntryKeys.Add(fileName);
            }
        }

        protected override void DeleteEntryFromFile(string entry)
        {
            if (PreconditionExtensions.IsNotNull(zipFile))
            {
                // The exception is thrown before the key is removed, so on failure the name stays
                // listed.
                if (!utils.RemoveCompressedEntry(zipFile, entry))
                {
                    throw new Exception($"Deleting entry {entry} from zip file {zipFile} failed");
                }
                CrashFileEntryKeys.Remove(entry);
            }
        }

        protected override void OpenMediaForWriting()
        {
            PrepareZipMedia();
        }

        protected override void CreateInitialMediaMapFromFile()
        {
            PrepareZipMedia();
        }

        private void PrepareZipMedia()
        {
            lock (_lock)
            {
                // Whether the archive file exists decides the mode: read and modify the existing
                // archive, or create a new one.
                if (File.Exists(CrashFileName))
                {
                    CrashFileEntryKeys.Append(utils.GetCompressedFileEntryNames(CrashFileName));

                    if (CrashFileEntryKeys.Contains(ExportMetadataFileName))
                    {
                        // GetStream ends up in GetZipFileEntry, which opens zipFile here because
                        // no write stream exists in this branch.
                        using (var stream = GetStream(ExportMetadataFileName))
                        {
                            if (PreconditionExtensions.IsNotNull(stream))
                            {
                                var metFile = new MetFile(MetFileType.Preferences);
                                var exportMetadata = metFile.Validate(stream).ToObjects().FirstOrDefault(r => r is ExportMetadata) as ExportMetadata;
                                if (PreconditionExtensions.IsNotNull(exportMetadata))
                                {
                                    // This happens before LoadCrashFileContents, so the interval
                                    // size stored in the archive is already set on the shared time
                                    // helper when the contents load.
                                    DataTimeIdHelper.MinutesPerInterval = exportMetadata.FileIntervalTime;
                                }
                            }
                        }
                    }

                    LoadCrashFileContents();
                }
                else
                {
                    zipStream = isMemoryZipper ? utils.BeginZipMemoryCompression(out zipOutputStream) : utils.BeginZipFileCompression(CrashFileName);
                    WriteExportMetadata();

                    Log.AtDebug("CMSSD::Starting Zip File: " + CrashFileName);
                }
            }
        }

        protected override bool SaveInner(string fileName)
        {
            // Entry names are read again from the archive on disk rather than taken from
            // CrashFileEntryKeys, and Distinct removes repeated names.
            var crashFileNameEntries = utils.GetCompressedFileEntryNames(CrashFileName).Distinct().ToList();
            
            if (!isMemoryZipper)
            {
                return utils.SaveZipFile(CrashFileName, fileName, crashFileNameEntries);
            }

            return utils.SaveZipMemory(CrashFileName, fileName, crashFileNameEntries);
        }

        protected override void DeleteInner()
        {
            
        }

        protected override void OpenInner()
        {
            // A write stream is started only when the archive file already exists, and nothing is
            // opened otherwise.
            if (File.Exists(CrashFileName))
            {
                zipStream = isMemoryZipper ? utils.BeginZipMemoryCompression(out zipOutputStream) : utils.BeginZipFileCompression(CrashFileName);
            }
        }

        protected override void CloseInner()
        {
            if (PreconditionExtensions.IsNotNull(zipStream))
            {
                // In memory mode, the buffer and the file name are handed to the helper so it can
                // finish the archive from memory.
                if (isMemoryZipper)
                {
                    utils.EndZipMemoryCompression(zipStream, zipOutputStream, CrashFileName);
                }
                else
                {
                    utils.EndZipFileCompression(zipStream);
                }
                // Clearing the field lets a second close do nothing and lets reads through
                // GetZipFileEntry work again.
                zipStream = null;
                Log.AtDebug("CMSSD::Closing Zip File: " + CrashFileName);
            }
            if (PreconditionExtensions.IsNotNull(zipFile))
            {
                // Clearing the name stops GetZipFileEntry from opening the archive again after it
                // is closed.
                CrashFileName = string.Empty;
                utils.CloseZipFile(zipFile);
                zipFile = null;
            }
        }
    }
}
