/*
 * Exports waveform data for playback: waveform IDs are collected under the root locations, and
 * their recorded values are retrieved from the active data source, converted to waveform records,
 * buffered, and flushed to a writer. ExportInner runs three phases in a fixed order. The
 * single-time IDs are fetched at times before the playback window, the range IDs are fetched
 * across the window, and the single-time IDs are fetched again at times after it. The range phase
 * reads timestamps from static sources and uses them to split the window into batches. Each batch
 * gets its own temporary playback time service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    /// <summary>
    /// Base exporter specialised for waveforms. It adds a second set of static data sources, which
    /// are only read for per-waveform timestamp lists.
    /// </summary>
    public class WaveformDataExporter : BaseDataExporter
    {
        /// <summary>
        /// Batch size used by GetWaveformsInRange when splitting a waveform's timestamps into
        /// sub-windows. The constructor sets it to 100.
        /// </summary>
        public int MaxWaveformsToProcessPerIteration { get; set; }
        private readonly IList<IBufferedDataRetrieval> staticDataSources;

        public WaveformDataExporter(IProvider provider, IEnumerable<IBufferedDataRetrieval> dataSources, IEnumerable<IBufferedDataRetrieval> staticDataSources, IBufferService bufferService, IBufferedDataWriter bufferWriter)
            : base(provider, null, dataSources, bufferService, bufferWriter)
        {
            // Null sources are removed here, so GetWaveformTimestamps can call members on each
            // entry without a null check.
            this.staticDataSources = staticDataSources.Where(ds => ds.IsNotNull()).ToList();
            MaxWaveformsToProcessPerIteration = 100;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            // An empty range list ends the export as a success before any phase runs, including
            // the single-time phases.
            if (idRangeList.Count <= 0) return true;
            // A Playback time source is required because the playback window supplies the start
            // and end bounds for every phase.
            var timeService = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Playback);
            if (timeService.IsNull()) return true;

            var result = true;

            // first, we want to ask for any points prior to the first time in our time list. 
            // we will ask for these points AFTER the start time, with a max of 1.  (getData will give us the closest points)
            // we just need to make sure that we have a time in the list that is prior.
            var totalTime = timeService.GetTime(CacheId.Empty);
            // The pre-query always includes the window start as a time, even if no listed time
            // precedes it.
            var preQueryInitialTimes = timeList.Where(t => t.ToUniversalTime() < totalTime.Item2.Start.ToUniversalTime()).ToList();
            preQueryInitialTimes.Add(totalTime.Item2.Start);

            // then lets do any point that happened at a single time.
            result &= GetWaveformsAtTime(preQueryInitialTimes.ToList(), () => { progress(1, idSingleList.Count * 2 + idRangeList.Count); }, cancellationToken, idSingleList);
            // A cancellation observed between phases returns false, even if every earlier phase
            // succeeded.
            if (cancellationToken.IsCancellationRequested) return false;

            // then we want to ask for all waveforms from start to end time
            result &= GetWaveformsInRange(() => { progress(1, idSingleList.Count * 2 + idRangeList.Count); }, idRangeList, cancellationToken, timeService);
            if (cancellationToken.IsCancellationRequested) return false;

            // finally, lets ask for the first point after the last time we have in the list
            var postQueryInitialTimes = timeList.Where(t => t.ToUniversalTime() > totalTime.Item2.End.ToUniversalTime());
            result &= GetWaveformsAtTime(postQueryInitialTimes.ToList(), () => { progress(1, idSingleList.Count * 2 + idRangeList.Count); }, cancellationToken, idSingleList);

            if (cancellationToken.IsCancellationRequested) return false;

            // flush all data to the writer
            if (!BufferService.Flush(DateTime.MaxValue, new List<IBufferedDataWriter> { Writer }))
                Log.AtError("WaveformDataExporter:: did not completely flush successfully.");
            return result;
        }

        /// <summary>
        /// Exports each range waveform in batches of at most MaxWaveformsToProcessPerIteration
        /// timestamps. Each batch covers the span from the previous batch's end to just past its
        /// own last timestamp.
        /// </summary>
        private bool GetWaveformsInRange(Action progressCounter, IList<CacheId> exportRangeList, CancellationTokenSource cancelToken, ITimeService iterationTimeService)
        {
            bool result = true;

            // At most two waveforms are exported at once; the workers only ever clear the shared
            // result flag, so one worker's success cannot overwrite the other's failure.
            exportRangeList.RunForEach(new ParallelOptions { MaxDegreeOfParallelism = 2 }, wfId =>
            {
                var timeStamps = GetWaveformTimestamps(wfId, iterationTimeService);

                Log.AtInfo($"Waveform Export: {wfId.Id} Count: {timeStamps.Count}");

                // A waveform with no timestamps gets no data retrieval, but it is still logged as
                // complete and still reports progress.
                if (timeStamps.IsNotNull() && timeStamps.Count > 0)
                {

                    var processedCount = 0;
                    var isFinished = false;
                    var totalTime = iterationTimeService.GetTime(CacheId.Empty);
                    var startTime = totalTime.Item2.Start;
                    // For example, with 250 timestamps and a batch size of 100, the loop processes
                    // batches of 100, 100 and 50. The fourth pass takes nothing, leaves isFinished
                    // true, and exits.
                    while (!isFinished)
                    {
                        // Cancellation returns from this waveform's worker without calling
                        // progressCounter.
                        if (cancelToken.IsCancellationRequested) return;
                        var waveformsToProcess = timeStamps.Skip(processedCount).Take(MaxWaveformsToProcessPerIteration).ToList();

                        isFinished = true;
                        if (waveformsToProcess.Count > 0)
                        {
                            isFinished = false;
                            processedCount += waveformsToProcess.Count;
                            var iterationStartTime = startTime;
                            // Adding 1 ms keeps the last timestamp of the batch inside the window.
                            // That end then becomes the next batch's start, so consecutive windows
                            // meet with no gap.
                            var iterationEndTime = waveformsToProcess.Last(ts => ts.IsNotNull()).TimeValue.AddMilliseconds(1).ToLocalTime();
                            startTime = iterationEndTime;
                            // A fresh service is created for each batch and disposed after
                            // retrieval, so the shared playback time service is never moved.
                            using (var iterationService = new TimeAndModeService(TimeSources.Playback, Provider, ProviderEvents, null, null, null, "TempTimeService"))
                            {
                                iterationService.SetTimeAndMode(iterationStartTime, Range<DateTime>.Create(iterationStartTime, iterationEndTime), TimeSeriesMode.Historical);
                                // int.MaxValue lifts the point limit, so every recorded point in
                                // the batch window is requested.
                                if (!GetAndBufferWaveformData(new List<CacheId> { wfId }, new List<ITimeService> { iterationService }, DataRetrievalAlgorithm.Recorded, false, int.MaxValue))
                                {
                                    result = false;
                                }
                            }

                            // Flushing by waveform ID after each batch writes out only this
                            // waveform's buffered data before the next batch is retrieved.
                            if (!BufferService.Flush(wfId.Id, new List<IBufferedDataWriter> { Writer }))
                            {
                                Log.AtError($"BufferAndFlushWaveform (inner) did not completely flush successfully: {wfId.Id} {iterationStartTime} to {iterationEndTime}");
                            }
                        }
                    }
                }

                Log.AtInfo($"Waveform Export: {wfId.Id} Complete. Count: {timeStamps.Count}");
                progressCounter();
            });

            return result;
        }
        /// <summary>
        /// Collects the non-null "Interestingness" points for a waveform across the whole playback
        /// window. Results from every active static source are concatenated, in source order.
        /// </summary>
        private IList<NormevexValue> GetWaveformTimestamps(CacheId wfId, ITimeService iterationTimeService)
        {
            var wfTimestampId = GetCacheId(wfId.Id, Guid.Empty, "Interestingness", DataReference.HasManyValues);
            var timestamps = new List<NormevexValue>();
            staticDataSources.Each(sds =>
            {
                if (sds.IsActive())
                {
                    var totalTime = iterationTimeService.GetTime(CacheId.Empty);
                    // A new, never-cancelled token is passed, so the export's cancellation does
                    // not interrupt this query.
                    foreach (var ts in sds.GetValues(CrashFileTypes.Static, new List<CacheId> { wfTimestampId }, totalTime.Item2.Start.ToUniversalTime(), totalTime.Item2.End.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource()))
                        timestamps.Append(ts.Points.Where(p => p.IsNotNull()));
                }
            });
            return timestamps;
        }

        // Retrieval, then buffering, then flushing stepwise proves better performance for waveform bulk export than other approaches
        private bool GetWaveformsAtTime(IList<DateTime> timeList, Action progressCounter, CancellationTokenSource cancellationToken, IList<CacheId> exportSingleList)
        {
            bool result = true;
            exportSingleList.RunForEach(new ParallelOptions { MaxDegreeOfParallelism = 2 }, wfId =>
            {
                // A cancelled worker skips both the flush and the progress report for this
                // waveform.
                if (cancellationToken.IsCancellationRequested) return;
                // retrieve wf data for timeList one by one
                if (!BufferWaveformValueAtTime(wfId, timeList))
                {
                    // This assignment only ever clears the shared flag, so a failure in one
                    // parallel worker cannot be overwritten by another's success.
                    result = false;
                }

                // calling flush here proves better performance than buffering all of the waveforms, then flushing them all at the end
                if (!BufferService.Flush(wfId.Id, new List<IBufferedDataWriter> { Writer }))
                {
                    Log.AtError("BufferAndFlushWaveform (prior) did not completely flush successfully: " + wfId.Id);
                }
                progressCounter();
            });
            return result;
        }

        /// <summary>
        /// Maps root locations to waveform cache IDs for WaveformData exports, and returns an empty
        /// list for any other export type.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootIds, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            if (exportType.Equals(ExportType.WaveformData))
            {
                var waveformIds = new List<Guid<IAsset>>();
                rootIds.Each(root => waveformIds.Append(this.Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform)));
                // Distinct removes waveforms reached from more than one root, so each waveform is
                // exported once.
                waveformIds = waveformIds.Distinct().ToList();
                // Range exports use the HasManyWaveforms reference. Single-time exports use
                // HasTimebaseWaveform.
                if (isRange)
                    waveformIds.Each(wf =>
                    {
                        result.Add(GetCacheId(wf, Guid.Empty, string.Empty, DataReference.HasManyWaveforms));
                    });
                else
                    waveformIds.Each(wf =>
                    {
                        result.Add(GetCacheId(wf, Guid.Empty, string.Empty, DataReference.HasTimebaseWaveform));
                    });
            }

            return result;
        }

        /// <summary>
        /// Uses one temporary time service for all timestamps and repositions it to each timestamp
        /// in turn before retrieving.
        /// </summary>
        private bool BufferWaveformValueAtTime(CacheId waveformId, IList<DateTime> timeStamps)
        {
            bool result = true;
            using (var tempTimeService = new TimeAndModeService(TimeSources.Playback, Provider, ProviderEvents, null, null, null, "TempTimeService"))
            {
                timeStamps.Each(timestamp =>
                {
                    // The range starts and ends at the same timestamp. Together with a limit of 1
                    // value, this requests a single point for that time.
                    tempTimeService.SetTimeAndMode(timestamp, Range<DateTime>.Create(timestamp, timestamp), TimeSeriesMode.Historical);
                    Log.AtDebug($"Exporter::Exporting data for {Provider.GetName(Guid<IAsset>.FromRaw(waveformId.Id))} ({waveformId.Id})");
                    // The &= keeps going after a failed timestamp, but the overall result stays
                    // false.
                    result &= GetAndBufferWaveformData(new List<CacheId> { waveformId }, new List<ITimeService> { tempTimeService }, DataRetrievalAlgorithm.Recorded, false, 1);
                });
            }

            return result;
        }

        /// <summary>
        /// Retrieves values for the given IDs over the Playback window of timeSourceList, converts
        /// them, and buffers them without flushing.
        /// </summary>
        protected bool GetAndBufferWaveformData(IList<CacheId> cacheIdList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, bool bufferAllData, int maxValues)
        {
            Log.AtDebug($"WaveformData::Exporting {cacheIdList.Count} waveforms");

            var dataSource = DataSources.FirstOrDefault(ds => ds.IsActive());
            // When no data source is active there is nothing to retrieve, and the method reports
            // success.
            if (dataSource.IsNull()) return true;

            bool result = true;
            try
            {
                // First throws if no Playback source is present. The catch below turns that into a
                // false result.
                var timeService = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.Playback);
                var totalTime = timeService.GetTime(CacheId.Empty);
                var timeSeriesData = dataSource.GetValues(CrashFileTypes.Waveform, cacheIdList, totalTime.Item2.Start.ToUniversalTime(), totalTime.Item2.End.ToUniversalTime(), maxValues, algorithm, new CancellationTokenSource());
                foreach (var dataSeries in timeSeriesData)
                {
                    if (dataSeries.IsNull() || dataSeries.Points.IsNull()) continue;
                    var element = Provider.GetElement(Guid<IAsset>.FromRaw(dataSeries.Id));
                    if (element.IsNull()) continue;
                    // Only series whose element is a waveform and whose relationship is not a
                    // static source are converted to waveform records.
                    if (Provider.IsTypeOf(element, NormevexAFElementType.Waveform) && !DataReference.IsStaticDataSource(dataSeries.RelationshipTypeID))
                    {
                        // "Data Rate" and "Is Synchronous" are read from the element's current
                        // attribute values and passed to the translator for the conversion.
                        var sampleRate = Convert.ToSingle(Provider.GetAttributeValue(element.AssetId, "Data Rate", DateTime.Now));
                        var isSynchronous = Convert.ToBoolean(Provider.GetAttributeValue(element.AssetId, "Is Synchronous", DateTime.Now));
                        dataSeries.ToUtc();
                        var waveforms = DataTranslator.NormevexValuesToWaveforms(dataSeries.Id, sampleRate, isSynchronous, dataSeries.Points);
                        BufferService.BufferData(waveforms.ToList().ConvertAll(wf => (Record) wf), false);
                    }
                    else if (bufferAllData)
                    {
                        dataSeries.ToUtc();
                        var scalarValues = FastTrendData.Create(dataSeries.Id, dataSeries.Points);
                        BufferService.BufferData(new List<Record> { scalarValues }, true);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from retrieval, conversion or buffering is logged and reported as
                // false. Series buffered before the failure stay in the buffer.
                e.Log("Failed to export waveforms");
                result = false;
            }            

            return result;
        }
    }
}
