/*
 * Writes audit material into the export archive through the base class's Writer. The audit store's
 * contents are written first, as Audit.maud. Then, if a server time source is present, three steps
 * run in order: the store configuration from the first active buffered reader, every top-level
 * file in the application data folder, and a generated information log. The log is built in a
 * fresh GUID-named folder under the system temp path. An exception escaping any of the three steps
 * stops the remaining steps and makes the export return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.DataExporters
{
    public class AuditExporter : BaseDataExporter
    {
        private readonly IStore auditStore;
        private readonly IList<IBufferedDataRetrieval> readerList;

        private const string CmsFolder = "User CMS (Preference) Folder";
        private const string ServicesFolder = "Services";

        /// <summary>
        /// A null reader list becomes an empty list, so ExportRackConfiguration can search it
        /// without a null check and simply finds no active reader.
        /// </summary>
        public AuditExporter(IProvider provider, IStore auditStore, IBufferedDataWriter bufferWriter, IList<IBufferedDataRetrieval> bufferReaders)
            : base(provider: provider, providerEvents: null, exportStore: null, exportMap: null, writer: bufferWriter)
        {
            this.auditStore = auditStore;

            readerList = bufferReaders ?? new List<IBufferedDataRetrieval>();
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            //Should have a ID at all times
            if (idRangeList.Count <= 0)
            {
                // An empty range list counts as success with nothing written, not even the audit
                // dump.
                return true;
            }

            //Dump audit - we can not pass progress to this
            using (var stream = new MemoryStream())
            {
                // The retrieved store contents are wrapped as a UserAudit MetFile and serialized
                // into the memory stream.
                var mStoreFile = new MetFile(MetFileType.UserAudit);
                mStoreFile.ToStream(stream, auditStore.Retrieve(), useSpecialFileName: false);
                // Serializing leaves the position at the end, so it is rewound; without this
                // WriteInformation would read from the end and copy no bytes.
                stream.Position = 0;

                Writer.WriteInformation(stream, "Audit.maud");
            }

            //Get time
            var ts = timeSourceList.FirstOrDefault(timeService => timeService.TimeSourceId == TimeSources.Server);
            // Without a server time source the export still succeeds, but only Audit.maud has been
            // written; the configuration, user files and log are skipped.
            if (ts == null)
            {
                return true;
            }

            var temporaryFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var tStart = ts.GetTime(CacheId.Empty);
            var startTime = tStart.Item2.Start;
            var endTime = tStart.Item2.End;

            var retVal = true;
            try
            {
                // The folder only holds the log file that ExportDebugInformation writes before it
                // is copied into the archive.
                Directory.CreateDirectory(temporaryFolder);

                //Rack configuration
                ExportRackConfiguration(idRangeList);

                // Per-file failures are caught inside this call, but a failure to enumerate the
                // folder propagates here and turns the result into false.
                ExportUserDatabases();

                ExportDebugInformation(temporaryFolder);

                // The recursive delete removes the log file along with the folder once its
                // contents have been copied into the archive.
                Directory.Delete(temporaryFolder, true);
            }
            catch (Exception ex)
            {
                retVal = false;
                ex.Log("Failed to export uom and/or af database");
            }

            return retVal;
        }

        /// <summary>
        /// Writes a text log into the temp folder and copies it into the archive as
        /// Services/Information.log. The log holds the first audit summary item's times and
        /// timezone, the current user, machine and runtime details, and steps for restoring the
        /// exported preference folder. Any failure is logged and swallowed, so it never changes
        /// ExportInner's result.
        /// </summary>
        protected void ExportDebugInformation(String temporaryFolder)
        {
            try
            {
                // Only the first AuditDataSummaryItem enumerated is reported. AuditSummaryExporter
                // adds such items, so the log has audit times only if that export ran first
                // against the same store.
                var ai = auditStore.All(new AuditDataSummaryItem()).FirstOrDefault();

                var fileName = Path.Combine(temporaryFolder, "ExportInformation.log");

                // The writer is disposed before the file is reopened below, so its text is flushed
                // to disk and the handle is released.
                using (var writer = File.CreateText(fileName))
                {
                    if (ai != null)
                    {
                        writer.WriteLine("Timezone of export: " + ai.TimezoneInformation);
                        writer.WriteLine("Export start time: " + ai.AuditStartTime.ToString());
                        writer.WriteLine("Export end time: " + ai.AuditEndTime.ToString());
                        writer.WriteLine("Time of export: " + ai.WhenAuditedTime.ToString());
                    }
                    else
                    {
                        writer.WriteLine("Audit information not available!");
                    }

                    writer.WriteLine("User: " + Environment.UserName);
                    writer.WriteLine("Domain User Name: " + Environment.UserDomainName);
                    writer.WriteLine("Computer Name: " + Environment.MachineName);
                    writer.WriteLine("OS version: " + Environment.OSVersion?.ToString());
                    writer.WriteLine("Processor count: " + Environment.ProcessorCount);
                    writer.WriteLine("Version: " + Environment.Version?.ToString());

                    writer.WriteLine();
                    // These restore steps refer to the folder that ExportUserDatabases fills,
                    // which is named by CmsFolder.
                    writer.WriteLine("Close CMS software");
                    writer.WriteLine(@"Navigate to C:\Users\...\Appdata\Roaming\Setpoint\");
                    writer.WriteLine("Rename your CMS folder to CMS_Old");
                    writer.WriteLine("Copy User CMS (Preference) Folder to C:\\Users\\...\\Appdata\\Roaming\\Setpoint\\");
                    writer.WriteLine("Rename User CMS (Preference) Folder to CMS");
                    writer.WriteLine("Launch CMS software");
                    writer.WriteLine();
                    writer.WriteLine("Note: This will open CMS with all settings and selections at the time of the export");
                    writer.WriteLine("The initial launch will try to open the last known database");
                }

                using (var exceptionStream = File.Open(fileName, FileMode.Open))
                {
                    Writer.WriteInformation(exceptionStream, Path.Combine(ServicesFolder, "Information.log"));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to obtain debug information during export");
            }
        }

        protected void ExportUserDatabases()
        {
            var localAppData = RepositoryService.ApplicationDataPath;

            var files = Directory.EnumerateFiles(localAppData);
            foreach (var filePath in files)
            {
                var fileName = Path.GetFileName(filePath);

                try
                {
                    using (var file = File.OpenRead(filePath))
                    {
                        Writer.WriteInformation(file, Path.Combine(ServicesFolder, CmsFolder, fileName));
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be opened or copied is logged and skipped, and the
                    // remaining files are still exported.
                    ex.Log("Failed to get file: " + fileName);
                }
            }
        }

        /// <summary>
        /// Uses the first active reader, or does nothing if none is active. It prefers a stored
        /// information item whose name ends in storeConfiguration.txt. Otherwise it serializes the
        /// reader's live configuration as a StoreConfiguration MetFile. Either way the archive
        /// entry is named storeConfiguration.txt.
        /// </summary>
        protected virtual void ExportRackConfiguration(IList<CacheId> idList)
        {
            var reader = readerList.FirstOrDefault(reader1 => reader1.IsActive());
            if (reader == null)
            {
                return;
            }

            var configFileName = string.Empty;
            try
            {
                // FirstOrDefault gives null when no item matches. A null result and a lookup that
                // throws both lead to the live-configuration branch below.
                configFileName = reader.GetInformationItems().FirstOrDefault(item => item.EndsWith("storeConfiguration.txt"));
            }
            catch (Exception ex)
            {
                ex.Log("Could not get information item: storeConfiguration.txt");
            }

            if (configFileName.IsNotNullOrEmpty())
            {
                using (var stream = reader.GetInformation(configFileName))
                {
                    Writer.WriteInformation(stream, "storeConfiguration.txt");
                }
            }
            else
            {
                using (var stream = new MemoryStream())
                {
                    var mStoreFile = new MetFile(MetFileType.StoreConfiguration);
                    mStoreFile.ToStream(stream, reader.GetConfiguration().ToStream(), useSpecialFileName: false);
                    // Rewound for the same reason as the audit dump: the copy reads from the
                    // current position.
                    stream.Position = 0;

                    Writer.WriteInformation(stream, "storeConfiguration.txt");
                }
            }
        }

        protected virtual void ExportAfDatabase(string temporaryFolder, DateTime auditStartTime, DateTime auditEndTime)
        {
        }

        protected virtual void ExportUomDatabase(string temporaryFolder, DateTime auditStartTime, DateTime auditEndTime)
        {
        }

        /// <summary>
        /// Produces IDs only for range requests of the AuditData type: one CacheId per root, built
        /// from its asset ID and a new GUID with the other parts empty or zero. Any other type or a
        /// single-ID request yields an empty list.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();

            if (exportType == ExportType.AuditData && isRange)
            {
                rootList.Each(root => result.Add(GetCacheId(root.AssetId, Guid.Empty, string.Empty, Guid.NewGuid(), 0)));
            }

            return result;
        }
    }
}
