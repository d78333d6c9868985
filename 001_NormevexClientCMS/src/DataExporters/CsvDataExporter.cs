using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay;
using Normevex.CoreDisplay.DataPresentation;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Records;
using Normevex.Services;
using ButtonState = Normevex.Core.Domain.ButtonState;

namespace Normevex.Client.CMS.DataExporters
{
    /// <summary>
    /// Csv Data Exporter
    /// </summary>
    public class CsvDataExporter : BaseDataExporter
    {
        /// <summary>
        /// No second or fourth base dependency is supplied; both are passed as null.
        /// </summary>
        public CsvDataExporter(IProvider provider, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferedDataWriter bufferWriter)
            : base(provider, null, dataSources, null, bufferWriter)
        {
        }

        /// <summary>
        /// Gets the number of samples that will be in the final export.
        /// </summary>
        /// <param name="fileType">Normal or Mwr export.</param>
        /// <param name="idRootList">List of root locations.</param>
        /// <param name="timeList">List of times to evaluate.</param>
        /// <param name="exportType">Export type.</param>
        /// <returns>The number of samples to be exported.</returns>
        public override int GetSampleCount(CrashFileTypes fileType, IList<Location> idRootList, IList<DateTime> timeList, ExportType exportType, IList<ITimeService> timeSourceList)
        {
            var exportIds = this.GetExportIds(idRootList, exportType, true);

            // One sample per export id per time slice. N iteration times give N-1 slices; for
            // example, 4 ids over 5 times give 4 × 4 = 16.
            int sampleCount = (exportIds.Count) * (this.GetIterationTimes(timeSourceList).Count - 1);

            return sampleCount;
        }

        /// <summary>
        /// Export to the common text/csv format
        /// </summary>
        /// <param name="idRangeList">List of measurement ids to export</param>
        /// <param name="idSingleList">List of waveform ids to export</param>
        /// <param name="timeList">Time range list</param>
        /// <param name="timeSourceList">List of time sources to export</param>
        /// <param name="progress">The progress action delegate</param>
        /// <param name="cancellationToken">Allow the process to be cancelled</param>
        /// <returns>True if export successful</returns>
        protected override bool ExportInner(
            IList<CacheId> idRangeList,
            IList<CacheId> idSingleList,
            IList<DateTime> timeList,
            IList<ITimeService> timeSourceList,
            Action<int, int> progress,
            CancellationTokenSource cancellationToken)
        {
            // Only range ids are exported. The single ids are ignored, and an empty range list
            // returns false with no file written.
            if (idRangeList.Count > 0)
            {
                // Get the Temp directory for exporting data
                var temp = Path.GetTempPath();
                // A new GUID folder under the temp path keeps concurrent exports from sharing a
                // file.
                var tempDirectory = Guid.NewGuid().ToString();
                var mainFolder = Path.Combine(temp, tempDirectory);
                string tempFile = Path.Combine(mainFolder, "ExportToCsv.csv");
                var directoryPath = Path.GetDirectoryName(tempFile);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // A private Default time service is moved slice by slice, so the user's own time
                // service is left untouched.
                using (var timeService = new TimeAndModeService(TimeSources.Default, this.Provider, this.ProviderEvents, null, null, null, "TempTimeService", null))
                using (var textFile = File.CreateText(tempFile))
                {
                    var times = this.GetIterationTimes(timeSourceList);
                    // Consecutive times bound each slice: times[i] to times[i+1].
                    for (int i = 0; i < times.Count - 1; i++)
                    {
                        timeService.SetTimeAndMode(times[i], Range<DateTime>.Create(times[i], times[i + 1]), TimeSeriesMode.Exceptions);

                        foreach (var id in idRangeList)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                // Returning on cancel leaves the partial temp file on disk and
                                // writes nothing to the writer.
                                return false;
                            }

                            var assetId = Guid<IAsset>.FromRaw(id.Id);
                            Log.AtDebug($"Exporter::Exporting data for {Provider.GetPath(ref assetId)} ({id.Id})");

                            // One id per call, so each measurement block gets its own header line.
                            this.ExportInternal(textFile, new List<CacheId>() { id }, new List<ITimeService>() { timeService }, DataRetrievalAlgorithm.Interpolated, progress);
                        }
                    }
                }

                // The text file was closed by the using block above, so its full contents are
                // flushed before being read back.
                using (var exportedFile = new MemoryStream())
                using (var fileStream = File.OpenRead(tempFile))
                {
                    fileStream.CopyTo(exportedFile);
                    // Rewinds after the copy, so the writer reads from the start.
                    exportedFile.Position = 0;
                    this.Writer.WriteInformation(exportedFile, "ExportToCsv.csv");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Get a list of measurement Ids
        /// </summary>
        /// <param name="rootList">List of root locations</param>
        /// <param name="exportType">Type of export</param>
        /// <param name="isRange">If range export</param>
        /// <returns>List of measurement id + waveform id cache ids</returns>
        protected override IList<CacheId> GetExportIds(
            IList<Location> rootList,
            ExportType exportType,
            bool isRange)
        {
            var result = new List<CacheId>();

            // Only a Plotted range export produces ids. Any other combination returns an empty
            // list.
            if (exportType == ExportType.Plotted && isRange)
            {
                /*
                 Get all measurement and waveform ids from the list of root locations.
                 */
                var measurementIds = new List<Guid<IAsset>>();
                var waveformIds = new List<Guid<IAsset>>();
                rootList.Each(root =>
                {
                    var assetId = root.AssetId;
                    // assetId is passed by ref and may change, so it is reset before the second
                    // lookup.
                    measurementIds.Append(this.Provider.GetGuids(ref assetId, NormevexAFElementType.Measurement));
                    assetId = root.AssetId;
                    waveformIds.Append(this.Provider.GetGuids(ref assetId, NormevexAFElementType.Waveform));
                });

                // Roots can overlap, so duplicate assets are removed before the ids are built.
                measurementIds = measurementIds.Distinct().ToList();
                waveformIds = waveformIds.Distinct().ToList();

                measurementIds.Each(meas =>
                {
                    result.Add(this.GetCacheId(meas, Guid.Empty, string.Empty, DataReference.HasManyValues));
                });

                waveformIds.Each(wf =>
                {
                    // Waveforms export their "Interestingness" attribute, while measurements use
                    // the empty attribute name.
                    result.Add(this.GetCacheId(wf, Guid.Empty, "Interestingness", DataReference.HasManyValues));
                });
            }

            return result;
        }

        /// <summary>
        /// Export the current timesource sliced by the exception segment list
        /// </summary>
        /// <param name="textFile">Text file storage</param>
        /// <param name="cacheIdList">List of cache ids</param>
        /// <param name="timeSourceList">List of times to export</param>
        /// <param name="algorithm">Data retrieval algorithm</param>
        /// <param name="dataRetrievedAction">Action after data is retrieved</param>
        protected void ExportInternal(
            StreamWriter textFile,
            IList<CacheId> cacheIdList,
            IList<ITimeService> timeSourceList,
            DataRetrievalAlgorithm algorithm,
            Action<int, int> dataRetrievedAction)
        {
            Log.AtDebug($"FastTrendData::Exporting {cacheIdList.Count} measurements");
            var addHeader = true;
            // With no active data source, nothing is written and no progress is reported.
            var source = this.DataSources.FirstOrDefault(ds => ds.IsActive());
            if (source == null)
            {
                return;
            }

            // Throws if the given list has no Default time source.
            var timeService = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Default);

            var timePair = timeService.GetTime(CacheId.Empty);

            // int.MaxValue places no practical cap on the point count. The new token cannot be
            // cancelled from outside.
            var retrievedData = source.GetValues(CrashFileTypes.Normal, cacheIdList, timePair.Item2.Start.ToUniversalTime(), timePair.Item2.End.ToUniversalTime(), int.MaxValue, algorithm, new CancellationTokenSource());

            int count = 0;
            foreach (var data in retrievedData)
            {
                count++;
                if (data != null && data.Points != null)
                {
                    // The header (id, name, path) is written once per call, before the first
                    // series that has points.
                    if (addHeader)
                    {
                        var rawId = Guid<IAsset>.FromRaw(data.Id);
                        string name = this.Provider.GetName(ref rawId);
                        string path = this.Provider.GetPath(ref rawId);
                        textFile.WriteLine($"{data.Id}, {name}, {path}");
                        addHeader = false;
                    }

                    foreach (var value in data.Points)
                    {
                        if (value != null)
                        {
                            // Rows hold id, month-day time with milliseconds, value and status. A
                            // null point writes "id, NULL".
                            textFile.WriteLine($"{data.Id}, {value.TimeValue:MM dd HH:mm:ss.fff}, {value.DataValue}, {value.Status}");
                        }
                        else
                        {
                            textFile.WriteLine($"{data.Id}, NULL");
                        }
                    }
                }

                if (dataRetrievedAction != null)
                {
                    // Progress is reported as items processed so far against the total item count.
                    // This enumerates retrievedData again for every item.
                    dataRetrievedAction(count, retrievedData.Count());
                }
            }
        }
    }
}
