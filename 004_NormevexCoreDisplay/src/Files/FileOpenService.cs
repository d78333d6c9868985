/*
 * Opens a local file named by the source's DatabaseName and picks a path from its extension. For
 * ".cmv", each item the data service lists is written as a file under the opened file's folder,
 * and any item that would land outside that folder is skipped. For ".cms", the file opens through
 * the inherited OpenFile, and its audit entry is then loaded into the audit store on a background
 * task. For ".set" and ".met", the file is validated and deserialized into records that seed the
 * data store. Close clears the audit store after the base close.
 */
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Normevex.CoreDisplay.Files
{
    /// <summary>
    /// Adds a separate audit store to the inherited stores, and Close clears it after the base
    /// close.
    /// </summary>
    public class FileOpenService : ProviderCommitBase
    {
        protected IStore auditStore;

        public FileOpenService() { }

        public FileOpenService(IStore store, IStore auditStore, IStore eventStore, 
            IBufferedDataRetrieval bufferedDataService, 
            IBufferService bufferService,
            IBufferedDataWriter bufferedDataWriter) : base(store, eventStore, bufferedDataService, bufferService, bufferedDataWriter)
        {
            this.auditStore = auditStore;
        }
            
        /// <summary>
        /// Returns true only when the file exists and a handled extension completes. A missing
        /// file, an unhandled extension or any exception leaves the result false, and exceptions
        /// are logged, not rethrown.
        /// </summary>
        public override bool Open(Database source)
        {
            bool success = false;

            try
            {
                string file = source.DatabaseName;

                if (File.Exists(file))
                {
                    // Lower-casing lets ".CMS" and ".cms" take the same case. A file without an
                    // extension gives an empty string and reaches the default branch.
                    string fileExtension = Path.GetExtension(file).ToLower();
                    // The directory holding the opened file becomes the extraction root for ".cmv"
                    // items.
                    string crashFilePath = Path.GetDirectoryName(file);
                    IList<string> crashFileItems = new List<string>();
                    IList<Record> records = new List<Record>();

                    switch (fileExtension)
                    {
                        case ".cmv":
                            // Success is set however many items were extracted, even none.
                            crashFileItems = CreateProcessBookDriver(crashFilePath, crashFileItems, cmsFileDataService);
                            success = true;
                            break;
                        case ".cms":
                            {
                                success = OpenFile(cmsFileDataService, source);

                                if (success)
                                {
                                    // The audit is loaded only after a successful open, since it
                                    // is read through the same data service.
                                    InitializeAuditStore(file, cmsFileDataService);
                                }
                            }
                            break;
                        case  ".set":
                        case ".met":
                            {
                                records = new List<Record>();

                                // The file is opened read-only, and the stream is disposed before
                                // the data store is seeded, so only the deserialized records are
                                // used after this block.
                                using (FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read))
                                {

                                    MetFile metFile = new MetFile(MetFileType.Default);
                                    Stream decompress = metFile.Validate(fileStream, false);
                                    records = decompress.ToObjects<Record>();
                                }

                                // A MinValue to MaxValue range leaves the data store unbounded in
                                // time for these files.
                                InitializeDataStore(source, records, DatabaseType.File, new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue));
                                success = true;
                            }
                            break;
                        default:
                            Log.AtDebug($"File Open Service could not handle file type: {fileExtension}");
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log($"Importing file {source.DatabaseName} failed");
            }

            return success;
        }

        private Guid GetRackId(IList<Record> configRecords)
        {
            Guid rackId = Guid.Empty;
            SystemRecord systemRecord = (SystemRecord)configRecords.FirstOrDefault(rec => rec is SystemRecord);

            if(systemRecord.IsNotNull())
            {
                rackId = systemRecord.Id;
            }
            return rackId;
        }

        private void InitializeAuditStore(string file, IBufferedDataRetrieval dataReader)
        {
            // This runs in the background, so Open returns without waiting for the audit.
            // Exceptions inside the task are caught and logged here and never reach Open.
            Task.Factory.StartAction(() =>
            {
            try
            {
                    // Clearing first means a file with no audit entry leaves the store empty
                    // instead of holding an earlier file's audit.
                    auditStore.InitializeToEmptyStore();

                    using (MemoryStream data = dataReader.GetInformation("Audit.maud"))
                    {
                        MetFile metFile = new MetFile(MetFileType.AccountabilityMetFile);

                                // A missing or zero-length audit entry is only logged at debug
                                // level, and the store stays empty.
                                if (data.IsNotNull()
                                    && data.Length > 0)
                                {
                                    Stream decompress = metFile.Validate(data, false);
                                    auditStore.Send(decompress);
                                }
                                else
                                {
                                    Log.AtDebug($"{file} does not contain an audit.");
                                }
                            }
                        }

                        catch (Exception ex)
                        {
                            ex.Log($"{file} does not contain an audit.");
                        }
                    });
        }

        /// <summary>
        /// Writes each item the data service lists to a file of the same relative name under
        /// crashFilePath, then returns the item names. With a null service, nothing is written and
        /// an empty list is returned.
        /// </summary>
        protected IList<string> CreateProcessBookDriver(string crashFilePath, IList<string> crashFileItems, IBufferedDataRetrieval dataService)
        {
            IList<string> items = new List<string>();

            if (dataService.IsNotNull())
            {
                items = dataService.GetInformationItems();

                foreach (string item in items)
                {
                    MemoryStream data = dataService.GetInformation(item);
                    string file = Path.Combine(crashFilePath, item);

                    // Item names come from the data. A name such as "..\x.txt" resolves above
                    // crashFilePath and is skipped.
                    if (!IsInsideFolder(crashFilePath, file))
                    {
                        Log.AtInfo("Skipping file outside extraction folder: " + item);
                        continue;
                    }

                    // Only paths with an extension get their parent directory created here, which
                    // nested item names need before File.Create.
                    if (Path.HasExtension(file)
                      && !Directory.Exists(Path.GetDirectoryName(file)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                    }

                    // File.Create replaces any existing file of the same name.
                    using (FileStream fileStream = File.Create(file))
                    {
                        // Rewinds the buffer so the copy starts at its first byte, whatever
                        // position it was returned at.
                        data.Position = 0;

                        Log.AtInfo("Extracting file: " + file);
                        StreamUtils.Copy(data, fileStream, new byte[4096]);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Both paths are made absolute before comparing. For example, with baseFolder "C:\data"
        /// and path "C:\data\..\x.txt", the full path "C:\x.txt" does not start with "C:\data\", so
        /// the result is false. An empty base folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);

            // The trailing separator stops a sibling such as "C:\data2\f" from matching the root
            // "C:\data".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);

            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public override void Close()
        {
            base.Close();

            // This check is needed because the parameterless constructor leaves auditStore null.
            if(auditStore.IsNotNull())
            {
                auditStore.InitializeToEmptyStore();
            }
        }
    }
}
