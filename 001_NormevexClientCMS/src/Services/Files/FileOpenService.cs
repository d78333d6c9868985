/*
 * Opens a file-backed database by choosing a reader from the file extension. A .cms file goes
 * through the inherited OpenFile with CmsFileDataService, and on success its audit entry is loaded
 * into a separate audit store on a background task. A .set or .met file is parsed as a data import
 * and the resulting records seed the data store directly. Close clears the base state and then
 * empties the audit store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.Services.Files
{
    public class FileOpenService : ProviderCommitBase
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, which is why Close guards it with
        /// a null-conditional call.
        /// </summary>
        private readonly IStore auditStore;

        public FileOpenService()
        {
        }

        public FileOpenService(IStore store, IStore auditStore, IStore eventStore,
            IBufferedDataRetrieval bufferedDataService, IBufferService bufferService, IBufferedDataWriter bufferedDataWriter)
            : base(store, eventStore, bufferedDataService, bufferService, bufferedDataWriter)
        {
            this.auditStore = auditStore;
        }

        public override bool Open(Database source)
        {
            var result = false;
            try
            {
                var filePath = source.DatabaseName;
                // A missing file returns false before any store is touched.
                if (!File.Exists(filePath))
                {
                    return false;
                }
                // Lowercasing makes the match case-insensitive, so "DATA.CMS" still takes the .cms
                // branch.
                var extension = Path.GetExtension(filePath).ToLower();
                switch (extension)
                {
                    case ".cms":
                        {
                            result = OpenFile(CmsFileDataService, source);
                            // The audit starts loading only after the main file opened, and Open
                            // returns without waiting for it to finish.
                            if (result)
                                InitializeAuditStore(filePath, CmsFileDataService);
                            break;
                        }
                    case ".set":
                    case ".met":
                        {
                            IList<Record> records;
                            // The stream is disposed before InitializeDataStore runs, so the
                            // records must be fully built from rawData inside this block.
                            using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                            {
                                var metFile = new MetFile(MetFileType.DataImport);
                                var rawData = metFile.Validate(fileStream);
                                records = rawData.ToObjects();
                            }
                            // The range spans DateTime.MinValue to DateTime.MaxValue, the widest
                            // range the type can hold.
                            InitializeDataStore(source, records, DatabaseType.Met, new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue));
                            result = true;
                            break;
                        }
                    default:
                        Log.AtDebug("File Open Service could not handle file type: " + extension);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, and the method returns whatever
                // result held when the throw happened.
                ex.Log("Importing file " + source.DatabaseName + " failed");
            }
            return result;
        }

        private void InitializeAuditStore(string file, IBufferedDataRetrieval dataReader)
        {
            Task.Factory.StartAction(() =>
            {
                try
                {
                    // Emptying first keeps a previously opened file's audit out of the store,
                    // including when the new file has none.
                    auditStore.InitializeToEmptyStore();
                    using (var stream = dataReader.GetInformation("Audit.maud"))
                    {
                        var auditFile = new MetFile(MetFileType.Audit);
                        if (stream != null && stream.Length > 0)
                        {
                            var auditData = auditFile.Validate(stream);
                            auditStore.Send(auditData);
                        }
                        else
                        {
                            Log.AtDebug(string.Format("{0} does not contain an audit.", file));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures on the background task are only logged, so the caller never sees
                    // them.
                    ex.Log(string.Format("{0} does not contain an audit.", file));
                }
            });
        }

        public override void Close()
        {
            base.Close();
            auditStore?.InitializeToEmptyStore();
        }
    }
}
