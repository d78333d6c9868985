/*
 * Exports configuration for the chosen roots. The extractor's records are joined by one TestRun
 * per root spanning the Data time window, and the enterprise location, when present, is swapped
 * for a bookmark version. The merged records are loaded into the freshly emptied store, handed to
 * the buffer service and flushed through the writer. A small placeholder config file is written
 * afterwards. Export checks for cancellation three times and returns false at any of them.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Normevex.CoreDisplay.DataExporters
{
    public class ConfigExporter : IConfigExporter
    {
        protected IConfigExtractor configExtractor;
        protected IStore store;
        protected IBufferService bufferService;
        protected IBufferedDataWriter writer;
        protected BookmarkViewModel bookmarkViewModel;
        protected IList<ITimeService> timeSourceList;

        public ConfigExporter(IConfigExtractor configExtractor, IStore store, IBufferService bufferService, IBufferedDataWriter bufferWriter, IList<ITimeService> timeSourceList, BookmarkViewModel bookmarkVM)
        {
            this.timeSourceList = timeSourceList;
            this.configExtractor = configExtractor;
            this.store = store;
            this.bufferService = bufferService;
            this.writer = bufferWriter;
            this.bookmarkViewModel = bookmarkVM;
        }

        /// <summary>
        /// Only AssetServer and FactoryGatewayServer locations from the store are offered as export
        /// roots.
        /// </summary>
        public IList<Location> GetRoots()
        {
            var locations = this.store.All(new Location());
            return
                locations.Where(
                    loc =>
                        loc.AssetType == NormevexAFElementType.AssetServer ||
                        loc.AssetType == NormevexAFElementType.FactoryGatewayServer).ToList();
        }

        public bool Export(IList<Location> roots, Action<float, string> progress, CancellationTokenSource cancellationToken)
        {
            bool continueExport = false;

            if (cancellationToken.IsCancellationRequested)
            {
                return continueExport;
            }

            //the config manager is a singlton, so it has state, and must be reset to empty.
            this.store.InitializeToEmptyStore();

            // This runs after the store has been emptied, so a cancellation caught at a later
            // check returns false with the store left empty.
            IList<Record> records = new List<Record>();
            records.Append(GetRecords(roots, timeSourceList, "Data File"));

            if (cancellationToken.IsCancellationRequested)
            {
                return continueExport;
            }

            // The bookmark is only built when the extracted config contains an NormevexEnterprise
            // location. Otherwise the export goes ahead without one.
            Location dataCollector = (Location)records.FirstOrDefault(rec => rec is Location && ((Location)rec).AssetType == NormevexAFElementType.NormevexEnterprise);
            if (dataCollector.IsNotNull())
            {
                Log.AtDebug($"Exporter::Exporting Configuration for {dataCollector.AssetId}...");
                // The bookmark returned is the dataCollector object itself with its fields
                // overwritten, so the merge below removes it and re-adds it at the end of the
                // list.
                IList<Record> bookmarkRecords = this.GetBookmarkRecords(dataCollector, timeSourceList, "ExportData".Translate(), "Data File");
                bookmarkRecords.Each(rec =>
                {
                    // Locations are matched by AssetId and all other records by Id. A match is
                    // removed first, so each bookmark record replaces its counterpart rather than
                    // duplicating it.
                    if (rec is Location)
                    {
                        Record existingRecord = records.FirstOrDefault(r => r is Location && (r as Location).AssetId == (rec as Location).AssetId);
                        if (existingRecord.IsNotNull())
                        {
                            records.Remove(existingRecord);
                        }
                        records.Add(rec);
                    }
                    else
                    {
                        Record existingRecord = records.FirstOrDefault(r => r.Id == rec.Id);
                        if (existingRecord.IsNotNull())
                        {
                            records.Remove(existingRecord);
                        }
                        records.Add(rec);
                    }
                });

                if (cancellationToken.IsCancellationRequested)
                {
                    return continueExport;
                }

            }

            // Duplicates are judged by Record equality. The sequence is enumerated again for each
            // Count call.
            var distinctRecords = records.Distinct();
            //set the records to the DB.
            if (distinctRecords.Count() > 0)
            {
                store.AddMany(distinctRecords);
            }

            Log.AtDebug($"Exporter::Exported {distinctRecords.Count()} records...");
            bufferService.SetConfig(records.ToStream());

            //write them to file.
            bufferService.FlushConfig(new List<IBufferedDataWriter>() { this.writer });

            // Written after the main config flush, as its own file through the same writer.
            CreateObsoleteConfigFileForBackwardsCompatibility();

            return true;
        }

        /// <summary>
        /// Builds a two-location tree with fresh random ids: an enterprise root and a child named
        /// with the translated compatibility message. It is serialized as a binary MetFile and
        /// written under the config folder.
        /// </summary>
        protected void CreateObsoleteConfigFileForBackwardsCompatibility()
        {
            MemoryStream stream = new MemoryStream();
            IList<Record> records = new List<Record>();
            string configFilename = Path.Combine(Normevex.Core.DataTranslator.MediaBase.ConfigFolderIndicator, String.Format("NeedToUpdateCmsVersion.{0}", Normevex.Core.DataTranslator.MediaBase.CrashConfigFileExtension));
            Location root = new Location()
            {
                Id = Guid.NewGuid(),
                AssetId = Guid<IAsset>.NewGuid(),
                AssetType = NormevexAFElementType.NormevexEnterprise
            };

            Location message = new Location()
            {
                Id = Guid.NewGuid(),
                AssetId = Guid<IAsset>.NewGuid(),
                ParentId = root.AssetId,
                Name = "ExportBackwardsCompatibilityMessage".Translate()
            };

            records.Add(root);
            records.Add(message);
            MetFile metFile = new MetFile(MetFileType.Binary);

            metFile.ToStream(stream, records.ToStream());
            writer.WriteInformation(stream, configFilename);
        }

        protected IList<Record> GetRecords(IList<Location> roots, IList<ITimeService> timeSourceList, string fileType)
        {
            // TestRuns are appended to the extractor's list. If no Data time source exists, the
            // list is returned as extracted.
            IList<Record> records = configExtractor.ExtractConfigForNode(roots);

            ITimeService timeSource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Data);
            if (timeSource.IsNotNull())
            {
                // Every TestRun gets the same window, converted to UTC, and is keyed to its root's
                // AssetId.
                foreach (Location loc in roots)
                {
                    var data = timeSource.GetTime(CacheId.Empty);
                    records.Add(new TestRun()
                    {
                        Id = Guid.NewGuid(),
                        TestRunAssetId = loc.AssetId,
                        StartTime = data.Item2.Start.ToUniversalTime(),
                        EndTime = data.Item2.End.ToUniversalTime()
                    });
                }
            }

            return records;
        }

        /// <summary>
        /// The root is modified in place rather than copied. If the root or the Data time source is
        /// missing, nothing is set but the bookmark is still appended.
        /// </summary>
        protected virtual IList<Record> GetBookmarkRecords(Location root, IList<ITimeService> timeSourceList, string bookmarkTitle, string fileType)
        {
            IList<Record> records = new List<Record>();
            ITimeService timeSource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Data);
            Location bookmark = root;
            if (bookmark.IsNotNull() && timeSource.IsNotNull())
            {
                var data = timeSource.GetTime(CacheId.Empty);
                bookmark.Server = fileType;
                bookmark.AssetType = root.AssetType;
                bookmark.IsBookmarkLocation = true;
                // Example: a title "Export" with start S and end E gives "Export-S E", using the
                // default DateTime string form.
                bookmark.UserName = string.Format("{0}-{1} {2}", bookmarkTitle, data.Item2.Start.ToString(), data.Item2.End.ToString());
                // The stored arguments come from the bookmark view model's time range, not from
                // the Data time source window.
                bookmark.Arguments = Location.BuildDefaultLocationArguments(bookmarkViewModel.Time.StartRange, bookmarkViewModel.Time.EndRange, bookmarkViewModel.Time.DynamicTime);
                bookmark.ParentId = root.ParentId;
                bookmark.DBType = DatabaseType.AF;
            }

            records.Append(bookmark);

            return records;
        }
    }
}
