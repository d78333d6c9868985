/*
 * Builds the configuration export from the location store and sends it through the buffer service
 * to a data writer. GetRoots picks candidate root locations, adding assets that own an exportable
 * attribute, and IsAttributeExportable decides which attributes qualify. Export empties the store,
 * gathers records from the config extractor plus one TestRun per root, and swaps the first
 * Regulation location for a bookmark copy stamped with the default time source's range. It then
 * refills the store, flushes the config through the writer and also writes an indicator file.
 * GetRoots reads the store, so it has to be called before Export, which replaces the store's
 * contents.
 */
using Autofac;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.MultiConfig.Extensions;
using Normevex.Core.MultiConfig.Interfaces;
using Normevex.Core.MultiConfig.Services;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.VariantTypes;
using Setpoint.Core;
using Extensions = Normevex.Core.MultiConfig.Extensions.Extensions;
using Normevex.Core.MultiConfig.Domain;

namespace Normevex.Client.CMS.DataExporters
{
    public class ConfigExporter : Normevex.CoreDisplay.Interfaces.IConfigExporter
    {
        /// <summary>
        /// Turns the chosen root locations into the list of config records.
        /// </summary>
        private readonly IConfigExtractor configExtractor;

        /// <summary>
        /// Read by GetRoots, then cleared and refilled by Export.
        /// </summary>
        private readonly IStore store;

        private readonly IBufferService bufferService;

        /// <summary>
        /// Receives both the flushed config and the indicator file.
        /// </summary>
        private readonly IBufferedDataWriter writer;

        /// <summary>
        /// Searched for the default time source, which gives the TestRun and bookmark time ranges.
        /// </summary>
        private readonly IList<ITimeService> timeSourceList;

        public ConfigExporter(IConfigExtractor configExtractor, IStore store, IBufferService bufferService, IBufferedDataWriter bufferWriter, IList<ITimeService> timeSourceList)
        {
            this.timeSourceList = timeSourceList;
            this.configExtractor = configExtractor;
            this.store = store;
            this.bufferService = bufferService;
            this.writer = bufferWriter;

        }

        /// <summary>
        ///     Method to get a list of root locations
        /// </summary>
        /// <returns></returns>
        public IList<Location> GetRoots()
        {
            // Every Location or Equipment element is a root candidate, whatever its parent.
            IList<Location> result = store
                .All(new Location())
                .Where(loc => (loc.AssetType == NormevexAFElementType.Location
                               || loc.AssetType == NormevexAFElementType.Equipment))
                .ToList();

            ////This is what should be exported if user picks a variable or attribute
            var attributes = store.All(new AssetAttribute()).ToList();

            // Assets of other types, such as Measurement, become roots only through one of their
            // attributes passing IsAttributeExportable.
            attributes.Each(att =>
            {
                // Skips assets already in the result, so an asset with several exportable
                // attributes is added once.
                if (result.All(x => x.Id != att.Asset.Id))
                {
                    // Can be null when no stored location matches; IsAttributeExportable then
                    // returns false, so nothing null is added.
                    var asset = store.All(new Location()).FirstOrDefault(loc => loc.Id == att.Asset.Id);
                    if (ConfigExporter.IsAttributeExportable(att, asset))
                        result.Add(asset);
                }
            });

            return result;
        }

        /// <summary>
        /// Determine's whether an attritbute can be exported to Setpoint
        /// </summary>
        /// <returns></returns>
        public static bool IsAttributeExportable(AssetAttribute attribute, Location asset)
        {
            var asToSetpoint = false;
            // An attribute qualifies only when it has a config and is Float, Bool or String; any
            // other type is rejected before the asset is checked.
            if (attribute.Config != default(NormevexAttConfig) &&
                (attribute.DataType == DataType.Float ||
                 attribute.DataType == DataType.Bool || //status var
                 attribute.DataType == DataType.String))
            {
                asToSetpoint = true;
            }

            if (asToSetpoint && asset != null)
            {
                var setpointExtractor = new SetpointConfigExtractor();
                // Gets the attribute names the Setpoint extractor treats as required for this
                // asset's type; those attributes are never exported on their own.
                var requiredAttributes = setpointExtractor.RequiredAttributesForType(asset);
                // Measurements also exclude these two keys. For example, a Measurement attribute
                // keyed "Phase Measurement" returns false even with a Float type and a config.
                if (asset.AssetType == NormevexAFElementType.Measurement)
                {
                    requiredAttributes.Add(Tuple.Create("Phase Measurement", false));
                    requiredAttributes.Add(Tuple.Create("Is Process Variable", false));
                }

                // True only when the attribute's key matches none of the required names.
                return requiredAttributes.All(reqAtt => reqAtt.Item1 != attribute.Key);
            }

            return false;
        }

        /// <summary>
        /// Method to export config information
        /// </summary>
        /// <param name="roots">Root to start exporting</param>
        /// <param name="progress">Progress feedback</param>
        /// <param name="cancellationToken">The Cancellation token</param>
        /// <returns>True if export successful</returns>
        public bool Export(IList<Location> roots, Action<float, string> progress, CancellationTokenSource cancellationToken)
        {
            // Checked before the store is emptied, so an early cancel leaves the store as it was.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // Clears the store; cancelling after this point returns false and leaves the store
            // empty.
            this.store.InitializeToEmptyStore();

            var records = new List<Record>();
            records.Append(this.GetRecords(roots, this.timeSourceList));


            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Only the first Regulation location gets a bookmark; other roots keep their extracted
            // records.
            var firstRoot = records.OfType<Location>().FirstOrDefault(loc => loc != null && loc.AssetType == NormevexAFElementType.Regulation);

            bool error = false;

            if (firstRoot != null)
            {

                Log.AtDebug($"Exporter::Exporting Configuration for {firstRoot.AssetId}...");

                var bookmarkRecords = GetBookmarkRecords(firstRoot, this.timeSourceList, Strings.ExportData, "Data File");
                bookmarkRecords.Each(
                    rec =>
                    {
                        var locationRecord = rec as Location;
                        if (locationRecord != null)
                        {
                            // A location record replaces any existing location with the same
                            // AssetId, so the bookmark copy takes the place of the extracted root.
                            var oldLocation =
                                records.OfType<Location>()
                                    .FirstOrDefault(loc => loc != null && loc.AssetId == locationRecord.AssetId);
                            if (oldLocation != null)
                            {
                                records.Remove(oldLocation);
                            }

                            records.Add(rec);
                        }
                        else
                        {
                            // Other records are matched by Id instead.
                            var record = records.FirstOrDefault(r => r.Id == rec.Id);
                            if (record != null)
                            {
                                records.Remove(record);
                            }

                            records.Add(rec);
                        }
                    });


                if (cancellationToken.IsCancellationRequested)
                {
                    // error is never set, so a cancel here returns false.
                    return error;
                }
            }

            // Distinct relies on Record equality to drop repeated records before they are stored.
            var distinctRecords = records.Distinct().ToList();

            if (distinctRecords.Any())
            {
                this.store.AddMany(distinctRecords);

            }

            Log.AtDebug($"Exporter::Exported {distinctRecords.Count} records...");

            this.bufferService.SetConfig(records.ToStream());
            this.bufferService.FlushConfig(new List<IBufferedDataWriter>() { writer });

            // Runs after the main config flush, so the indicator file comes after it through the
            // same writer.
            this.CreateObsoleteConfigFileForBackwardsCompatibility();

            return true;
        }

        private void CreateObsoleteConfigFileForBackwardsCompatibility()
        {
            var stream = new MemoryStream();
            IList<Record> records = new List<Record>();

            // The file goes under the config folder indicator path with the crash config file
            // extension.
            var fileName = Path.Combine(MediaBase.ConfigFolderIndicator, $"NeedToUpdateCmsVersion.{MediaBase.CrashConfigFileExtension}");
            var location = new Location() { Id = Guid.NewGuid(), AssetId = Normevex.Core.Model.Guid<IAsset>.NewGuid(), AssetType = NormevexAFElementType.Regulation };

            // The child is parented to the new Regulation location by AssetId, and its Name
            // carries the backwards-compatibility message text.
            var childLocation = new Location()
            {
                Id = Guid.NewGuid(),
                AssetId = Normevex.Core.Model.Guid<IAsset>.NewGuid(),
                ParentId = location.AssetId,
                Name = Strings.ExportBackwardsCompatibilityMessage
            };

            records.Add(location);
            records.Add(childLocation);
            var file = new MetFile(MetFileType.ConfigIndicator);

            // Wraps the two records in a ConfigIndicator MetFile before it is written.
            file.ToStream(stream, records.ToStream());
            this.writer.WriteInformation(stream, fileName);
        }

        private IList<Record> GetRecords(IList<Location> roots, IList<ITimeService> timeSourceList)
        {
            // The extractor result is the list that TestRun records are added to.
            var result = this.configExtractor.ExtractConfigForNode(roots);

            var defaultTimesource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Default);

            // With no default time source, only the extractor's records are returned.
            if (defaultTimesource != null)
            {
                foreach (var root in roots)
                {
                    // GetTime is called once for each root; each TestRun takes the range part of
                    // the pair, converted to UTC.
                    var timePair = defaultTimesource.GetTime(CacheId.Empty);
                    result.Add(new TestRun()
                    {
                        Id = Guid.NewGuid(),
                        TestRunAssetId = root.AssetId,
                        StartTime = timePair.Item2.Start.ToUniversalTime(),
                        EndTime = timePair.Item2.End.ToUniversalTime()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Method to obtain the bookmark records along with the root location
        /// </summary>
        /// <param name="root">Root location bring imported</param>
        /// <param name="timeSourceList">The list of available timesources</param>
        /// <param name="bookmarkTitle">Title of the bookmark</param>
        /// <param name="fileType">File Type of the bookmark</param>
        /// <returns></returns>
        private IList<Record> GetBookmarkRecords(Location root, IList<ITimeService> timeSourceList, string bookmarkTitle, string fileType)
        {
            IList<Record> bookmarkRecords = new List<Record>();
            var defaultTimesource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Default);
            // Works on a clone so the extracted root location stays unchanged.
            var bookmarkLocation = root.Clone<Location>();

            // With no default time source, the clone is still returned but is not marked as a
            // bookmark.
            if (bookmarkLocation != null && defaultTimesource != null)
            {
                var timePair = defaultTimesource.GetTime(CacheId.Empty);
                // The file type is stored in Server, so a bookmark shows as a data file rather
                // than a server connection.
                bookmarkLocation.Server = fileType;  // Update server to be fileType;
                bookmarkLocation.AssetType = root.AssetType;
                bookmarkLocation.IsBookmarkLocation = true;
                // The user name is the title plus the start and end times. For example, an export
                // titled T gives "T-<start> <end>" in local time format.
                bookmarkLocation.UserName = string.Format("{0}-{1} {2}", bookmarkTitle, timePair.Item2.Start.ToString(), timePair.Item2.End.ToString());
                // Arguments are rebuilt from the same time pair, so the bookmark reopens the same
                // range.
                bookmarkLocation.Arguments = Location.BuildDefaultLocationArguments(timePair.Item2.Start, timePair.Item2.End, timePair.Item1); // Update arguments to match what is shown on screen
                bookmarkLocation.ParentId = root.ParentId;
                // Marks the bookmark as coming from an export database.
                bookmarkLocation.DBType = DatabaseType.Export;
            }

            bookmarkRecords.Append(bookmarkLocation);

            return bookmarkRecords;
        }
    }
}
