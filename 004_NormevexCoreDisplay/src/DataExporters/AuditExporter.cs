/*
 * Packages audit material through the inherited writer. The steps write a serialized audit store,
 * a rack configuration from the first active reader, every file in the application data folder,
 * and a diagnostic log with restore instructions. ExportInner runs these steps in a fixed order
 * once the range id list is non-empty. It writes the audit file before checking for an absolute
 * time source, so that file is produced even when the rest is skipped. A GUID-named folder under
 * the system temp path is created per export and handed to the overridable database hooks and the
 * log step, then deleted. GetExportIds yields ids only for range requests of the audit export
 * type.
 */
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Repository;

namespace Normevex.CoreDisplay.DataExporters
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Core.DataTranslator;
    using Core.Domain;
    using Core.Domain.CMS;
    using Core.Extensions;
    using Core.Model;
    using Core.Service;
    using Interfaces;

    public class AuditExporter : BaseDataExporter
    {
        /// <summary>
        /// Searched for the first active reader when exporting the rack configuration; never null
        /// after construction.
        /// </summary>
        private readonly IList<IBufferedDataRetrieval> readerList;
        /// <summary>
        /// Used both as the archive subfolder for application data files and inside the restore
        /// instructions, so the two always name the same folder.
        /// </summary>
        private readonly string cmsFolder = "User CMS (Preference) Folder";
        private readonly string servicesFolder = "Services";
        /// <summary>
        /// Serialized whole into Audit.maud and queried for the summary item shown in the debug
        /// log.
        /// </summary>
        protected IStore AuditStore;

        /// <summary>
        /// Passes null for provider events, data sources and buffer service, so the base keeps an
        /// empty DataSources list and its Export skips the flush step; readers are held separately
        /// in readerList.
        /// </summary>
        public AuditExporter(
            IProvider provider,
            IStore auditStore,
            IBufferedDataWriter bufferWriter, 
            IList<IBufferedDataRetrieval> bufferReaders) :
            base(provider, null, null, null, bufferWriter)
        {
            this.AuditStore = auditStore;
            // A null reader list becomes empty, so ExportRackConfiguration finds no active reader
            // and returns without writing.
            this.readerList = (bufferReaders.IsNotNull()) ?
                bufferReaders :
                new List<IBufferedDataRetrieval>();
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            // The range list comes from GetExportIds with isRange true, so no roots or a non-audit
            // export type ends here with success and nothing written.
            if (idRangeList.Count <= 0)
                return true;

            using (var auditStream = new MemoryStream())
            {
                var mf = new MetFile(MetFileType.SetpointAuditData);
                mf.ToStream(auditStream, AuditStore.Retrieve());
                // Rewinds after serialization so the writer reads the audit bytes from the
                // beginning.
                auditStream.Position = 0;
                Writer.WriteInformation(auditStream, "Audit.maud");
            }

            // Only the Absolute time source supplies the audit window; without it the export still
            // counts as successful with just the audit file written.
            var startEndTime =
                timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Absolute);
            if (startEndTime.IsNull())
                return true;

            var temporaryFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            // Item2 holds the window; unlike the base class, these times are not converted to UTC
            // before being passed to the database hooks.
            var times = startEndTime.GetTime(CacheId.Empty);
            var auditStartTime = times.Item2.Start;
            var auditEndTime = times.Item2.End;

            var result = true;
            // Any exception from these steps makes the export fail and skips the Directory.Delete,
            // leaving the temporary folder behind.
            try
            {
                Directory.CreateDirectory(temporaryFolder);

                this.ExportUomDatabase(temporaryFolder, auditStartTime, auditEndTime);
                this.ExportAfDatabase(temporaryFolder, auditStartTime, auditEndTime);

                this.ExportRackConfiguration(idRangeList);
                this.ExportUserDatabases();

                // Must run before the delete because it creates its log file inside the temporary
                // folder.
                this.ExportDebugInformation(temporaryFolder);
                Directory.Delete(temporaryFolder, true);
            }
            catch (Exception ex)
            {
                result = false;
                ex.Log("Failed to export uom and/or af database");
            }

            return result;
        }

        /// <summary>
        /// Writes a log file into the temporary folder, then reopens it and copies it into the
        /// archive as Services/Information.log; every exception is logged and swallowed, so this
        /// step never fails the export.
        /// </summary>
        protected virtual void ExportDebugInformation(string temporaryFolder)
        {
            try
            {
                // Takes the first summary record, or null when the store holds none.
                var state = AuditStore.All(new AuditDataSummaryItem()).FirstOrDefault();

                var filePath = Path.Combine(temporaryFolder, "ExportInformation.log");

                using (var sw = File.CreateText(filePath))
                {
                    if (state.IsNotNull())
                    {
                        sw.WriteLine("Timezone of export: " + state.TimezoneInformation);
                        sw.WriteLine("Export start time: " + state.AuditStartTime);
                        sw.WriteLine("Export end time: " + state.AuditEndTime);
                        sw.WriteLine("Time of export: " + state.WhenAuditedTime);
                    }
                    else
                    {
                        sw.WriteLine("Audit information not available!");
                    }

                    sw.WriteLine("User: " + Environment.UserName);
                    sw.WriteLine("Domain User Name: " + Environment.UserDomainName);
                    sw.WriteLine("Computer Name: " + Environment.MachineName);
                    sw.WriteLine("OS version: " + Environment.OSVersion);
                    sw.WriteLine("Processor count: " + Environment.ProcessorCount);
                    sw.WriteLine("Version: " + Environment.Version);

                    sw.WriteLine();
                    // The steps refer to cmsFolder, which is the name ExportUserDatabases writes
                    // under Services, so the copied folder can be dropped into place as the CMS
                    // folder.
                    sw.WriteLine("Close CMS software");
                    sw.WriteLine(@"Navigate to C:\Users\...\Appdata\Roaming\Setpoint\");
                    sw.WriteLine(@"Rename your CMS folder to CMS_Old");
                    sw.WriteLine(@"Copy " + cmsFolder + @" to C:\Users\...\Appdata\Roaming\Setpoint\");
                    sw.WriteLine(@"Rename " + cmsFolder + @" to CMS");
                    sw.WriteLine(@"Launch CMS software");
                    sw.WriteLine();
                    sw.WriteLine(@"Note: This will open CMS with all settings and selections at the time of the export");
                    sw.WriteLine(@"The initial launch will try to open the last known database");
                }

                // Reopened only after the StreamWriter is disposed, so all written lines are
                // flushed to disk before copying.
                using (var dataStream = File.Open(filePath, FileMode.Open))
                    Writer.WriteInformation(dataStream, Path.Combine(servicesFolder, "Information.log"));
            }
            catch (Exception ex)
            {
                ex.Log("Failed to obtain debug information during export");
            }
        }

        /// <summary>
        /// Copies the top-level files of the application data path into
        /// Services/&lt;cmsFolder&gt;/&lt;name&gt;; a failing file is logged and the loop
        /// continues, while a failure to enumerate the directory propagates to ExportInner.
        /// </summary>
        protected virtual void ExportUserDatabases()
        {
            var directory = RepositoryService.ApplicationDataPath;
            var files = Directory.EnumerateFiles(directory);
            foreach (var file in files)
            {
                var filename = Path.GetFileName(file);
                try
                {
                    using (var stream = File.OpenRead(file))
                        Writer.WriteInformation(stream, Path.Combine(servicesFolder, cmsFolder, filename));
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get file: " + filename);
                }
            }
        }

        /// <summary>
        /// Prefers an existing rack configuration item from the active reader, found by name
        /// suffix; otherwise it serializes the reader's configuration into a rack-configuration
        /// MetFile. Both paths write under the same archive name.
        /// </summary>
        protected virtual void ExportRackConfiguration(IList<CacheId> idList)
        {
            var reader = readerList.FirstOrDefault(ds => ds.IsActive());
            if (reader.IsNull())
                return;

            // Stays empty when the lookup throws or no item matches, which sends control to the
            // generated-configuration branch.
            var information = string.Empty;
            try
            {
                information = reader.GetInformationItems().FirstOrDefault(item => item.EndsWith(CMSHistoricalDatabase.MPSRackConfigurationFile));
            }
            catch (Exception ex)
            {
                ex.Log("Could not get information item: " + CMSHistoricalDatabase.MPSRackConfigurationFile);
            }

            if (information.IsNotNullOrEmpty())
            {
                using (var dataStream = reader.GetInformation(information))
                    Writer.WriteInformation(dataStream, CMSHistoricalDatabase.MPSRackConfigurationFile);
            }
            else
            {
                using (var modelStream = new MemoryStream())
                {
                    var mf = new MetFile(MetFileType.SetpointRackConfiguration);
                    mf.ToStream(modelStream, reader.GetConfiguration().ToStream());
                    modelStream.Position = 0;
                    Writer.WriteInformation(modelStream, CMSHistoricalDatabase.MPSRackConfigurationFile);
                }
            }
        }
        
        /// <summary>
        /// Empty hook; receives the temporary folder and the un-converted audit window.
        /// </summary>
        protected virtual void ExportAfDatabase(string temporaryFolder, DateTime auditStartTime, DateTime auditEndTime)
        {
        }

        protected virtual void ExportUomDatabase(
            string temporaryFolder, 
            DateTime auditStartTime, DateTime auditEndTime)
        {
        }

        /// <summary>
        /// For an audit range request, each root yields one id with its AssetId, empty associated
        /// id and attribute, a fresh random Guid as reference type and time source 0. Three roots
        /// give three ids, each with a different reference type. Non-range requests get an empty
        /// list, so ExportInner always receives an empty single list.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();
            if (exportType == ExportType.Audit)
            {
                if (isRange)
                {
                    rootList.Each(root => result.Add(
                        this.GetCacheId(
                            root.AssetId,
                            Guid.Empty, 
                            string.Empty,
                            Guid.NewGuid(),
                            0)));
                }
            }
            return result;
        }
    }
}
