/*
 * Exports waveform data for a set of waveform ids into the buffer service and flushes it to the
 * exporter's writer. ExportInner runs three passes: it reads single ids at requested times up to
 * and including the iteration start, then range ids across the iteration window, then single ids
 * at requested times after the window ends. Range ids are read in chunks bounded by timestamps
 * taken from the static data sources. Every read ends in GetAndBufferWaveformData, which converts
 * values from the first active data source into records. Each pass ANDs its outcome into one
 * success flag, and BufferService and Writer are shared throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Client.ClippersServices.DataExporters;

namespace Normevex.Client.CMS.DataExporters
{
    public class WaveformDataExporter : BaseDataExporter
    {
        /// <summary>
        /// Static sources supply the timestamp lists that split range exports into chunks; null
        /// entries are dropped in the constructor.
        /// </summary>
        private readonly IList<IBufferedDataRetrieval> staticDataSources;
        /// <summary>
        /// Number of timestamps per range chunk; the constructor fixes it at 100.
        /// </summary>
        public int MaxWaveformsToProcessPerIteration { get; }

        public WaveformDataExporter(IProvider provider, IEnumerable<IBufferedDataRetrieval> dataSources, IEnumerable<IBufferedDataRetrieval> staticDataSources, IBufferService bufferService, IBufferedDataWriter bufferWriter) : base(provider, null, dataSources, bufferService, bufferWriter)
        {
            this.staticDataSources = staticDataSources.Where(ds => ds != null).ToList();
            MaxWaveformsToProcessPerIteration = 100;
        }

        /// <summary>
        /// With no range ids or no System time source, this returns true without exporting
        /// anything, even when single ids are present.
        /// </summary>
        override protected bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {
            if (idRangeList.Count <= 0) return true;

            var timeService = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.System);
            if (timeService == null) return true;

            var success = true;
            
            //Get waveforms where interestingness may be found in the data before the start time of export 
            //This should be at most, one waveform per tracker. Repeated occurrences should grab the same  
            //value from the buffer and write a repeated entry of 1. If a bigger time delta is selected sub  
            //sampling would mean a multiple waveforms could be pulled
            var iterationTimeService = timeService.GetTime(CacheId.Empty);
            // Compares in UTC so local and UTC export times are ordered consistently against the
            // iteration window.
            var exportTimesBeforeIterationStart = timeList.Where(t => t.ToUniversalTime() < iterationTimeService.Item2.Start.ToUniversalTime()).ToList();
            // The iteration start is always added, so each single id is read at least once at the
            // window start.
            exportTimesBeforeIterationStart.Add(iterationTimeService.Item2.Start);
            // The progress total counts each single id twice (the before and after passes) and
            // each range id once; with 3 single ids and 2 range ids, each call reports 1 of 8.
            success &= GetWaveformsAtTime(exportTimesBeforeIterationStart.ToList(), () => progress(1, idSingleList.Count * 2 + idRangeList.Count), cancellationToken, idSingleList);
            if (cancellationToken.IsCancellationRequested) return false;

            //Collect all segment values for waveform ids that are part of an export ID
            success &= GetWaveformsInRange(() => progress(1, idSingleList.Count * 2 + idRangeList.Count), idRangeList, cancellationToken, timeService);
            if (cancellationToken.IsCancellationRequested) return false;

            //Get waveforms where interestingness may be found in the data after the end time of export
            //This should be at most, one waveform per tracker
            var exportTimesAfterIterationEnd = timeList.Where(t => t.ToUniversalTime() > iterationTimeService.Item2.End.ToUniversalTime());
            // Times inside the window, other than its start, are not read for single ids; only
            // times strictly after the end are.
            success &= GetWaveformsAtTime(exportTimesAfterIterationEnd.ToList(), () => progress(1, idSingleList.Count * 2 + idRangeList.Count), cancellationToken, idSingleList);
            if (cancellationToken.IsCancellationRequested) return false;

            // The per-id flushes have already run; this final flush up to DateTime.MaxValue writes
            // whatever is still buffered.
            if (!BufferService.Flush(DateTime.MaxValue, new List<IBufferedDataWriter>() { Writer}, null))
            {
                Log.AtError("WaveformDataExporter:: did not completely flush successfully.");
            }

            return success;
        }

        /// <summary>
        /// Reads each range id over the iteration window, at most two ids at a time, one chunk of
        /// timestamps at a time, and flushes after each chunk.
        /// </summary>
        private bool GetWaveformsInRange(Action progressCounter, IList<CacheId> exportRangeList, System.Threading.CancellationTokenSource cancelToken, ITimeService iterationTimeService)
        {
            var result = true;

            //If data interestingness is float or low multiple interestingness values may be accessed
            //for the given export time period.
            // 2017-01-05 - remove serial and move to parallel
            exportRangeList.RunForEach(new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = 2 }, (wfId => 
            {
                // Fetch time stamps for waveform where interestingness is available
                var wfInterestingTimeStampList = GetWaveformTimestamps(wfId, iterationTimeService);
                Log.AtInfo(string.Format("Waveform Export: {0} Count: {1}", wfId.Id, wfInterestingTimeStampList.Count));

                if (wfInterestingTimeStampList != null && wfInterestingTimeStampList.Count > 0)
                {
                    var startIndex = 0;
                    var processingChunck = false;

                    // Strange and sad. Break up this long list of values into 100 value chucks
                    // This converts these time stamps into times items that will then fetch waveform values for a given time
                    // Worry. Converting from 'exact' time to a range of millisecond precision may still find multiple interestingness values
                    // This suggests that the iterationTimeService may need to be set to be exact times, not ms time ranges
                    var iterationTime = iterationTimeService.GetTime(CacheId.Empty);
                    // Each chunk's window starts where the previous one ended, so consecutive
                    // chunks do not overlap.
                    var iterationTimeStart = iterationTime.Item2.Start;
                    // The flag is set to true and reset only when a chunk is non-empty, so the
                    // loop ends at the first empty Skip/Take. With 250 timestamps, startIndex goes
                    // 0, 100, 200, 250 and the fourth read ends the loop.
                    while (processingChunck == false)
                    {
                        // Cancellation is checked before each chunk, so an id can stop partway and
                        // then gets neither a completion log nor a progress tick.
                        if (cancelToken.IsCancellationRequested) return;

                        var selectTimes = wfInterestingTimeStampList.Skip(startIndex).Take(MaxWaveformsToProcessPerIteration).ToList();
                        processingChunck = true;
                        if (selectTimes.Count > 0)
                        {
                            processingChunck = false;
                            startIndex += selectTimes.Count;

                            var timeStart = iterationTimeStart;
                            // The window ends one millisecond past the chunk's last timestamp, in
                            // local time. If the last timestamp is 10:00:05.123, the chunk covers
                            // start to 10:00:05.124, and the next chunk starts at 10:00:05.124.
                            var timeEnd = (selectTimes.Last(ts => ts != null).TimeValue).AddMilliseconds(1).ToLocalTime();
                            iterationTimeStart = timeEnd;

                            //Get buffer data
                            using (var calculationTimeService = new TimeAndModeService(TimeSources.System, Provider, ProviderEvents, null, null, null, "TempTimeService", null))
                            {
                                // A temporary time service with a calendar range limits the read
                                // to this chunk's window, with no value cap.
                                calculationTimeService.SetTimeAndMode(timeStart, Range<DateTime>.Create(timeStart, timeEnd), TimeSeriesMode.Calendar);
                                result &= GetAndBufferWaveformData(new List<CacheId>() {wfId}, new List<ITimeService>() {calculationTimeService}, DataRetrievalAlgorithm.Retrieve, false, Int32.MaxValue);
                            }

                            //Flush
                            if (!BufferService.Flush(wfId.Id, new List<IBufferedDataWriter>() { Writer }))
                            {
                                Log.AtError(string.Format("BufferAndFlushWaveform (inner) did not completely flush successfully: {0} {1} to {2}", wfId.Id, timeStart, timeEnd));
                            }
                        }
                    }
                }
                // Progress is reported once per range id, after all its chunks.
                Log.AtInfo(string.Format("Waveform Export: {0} Complete. Count: {1}", wfId.Id, wfInterestingTimeStampList.Count));
                progressCounter();
            }), false);

            return result;
        }

        // This collects interestingness values and stores them as a list then used to fetch data at a give time stamp
        private IList<NormevexValue> GetWaveformTimestamps(CacheId wfId, ITimeService iterationTimeService)
        {
            // Builds the Interestingness cache id for the waveform; its values hold the timestamps
            // used to chunk range exports.
            var wfTimestampId = GetCacheId(wfId.Id, Guid.Empty, "Interestingness", DataReference.HasManyValues, 0);
            var timestamps = new List<NormevexValue>();

            // Every active static source is queried, and points from all of them go into one list
            // in source order.
            staticDataSources.Each(sds =>
            {
                if (sds.IsActive())
                {
                    var iterationTime = iterationTimeService.GetTime(CacheId.Empty);
                    // Reads IDAT values over the whole iteration window in UTC, with no value cap.
                    // The fresh token source means the export's cancellation does not reach this
                    // read.
                    foreach (var v in sds.GetValues(DataTranslator.CrashFileTypes.IDAT, new List<CacheId>() { wfTimestampId }, iterationTime.Item2.Start.ToUniversalTime(), iterationTime.Item2.End.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.Retrieve, new System.Threading.CancellationTokenSource()))
                    {
                        timestamps.Append(v.Points.Where(p => p != null));
                    }
                }
            });

            return timestamps;
        }

        /// <summary>
        /// Reads each single id at every given time, at most two ids at a time, then flushes that
        /// id and reports one progress tick.
        /// </summary>
        private bool GetWaveformsAtTime(IList<DateTime> timeList, Action progressCounter, System.Threading.CancellationTokenSource cancellationToken, IList<CacheId> exportSingleList)
        {
            
            var result = true;
            // 2017-01-05 Remove serial operations.
            exportSingleList.RunForEach(new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = 2 }, (wfId => 
            {
                // A cancelled id is skipped before buffering, flushing or a progress tick.
                if (cancellationToken.IsCancellationRequested) return;
                result &= BufferWaveformValueAtTime(wfId, timeList);
                if (!BufferService.Flush(wfId.Id, new List<IBufferedDataWriter>() { Writer }))
                {
                    Log.AtError(string.Format("BufferAndFlushWaveform (prior) did not completely flush successfully: {0}", wfId.Id));
                }
                progressCounter();
            }), false);

            return result;
        }


        /// <summary>
        /// Only ExportType.AllType yields ids; any other type returns an empty list.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootIds, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();
            if (exportType == ExportType.AllType)
            {
                var wfIdAssets = rootIds
                    .SelectMany(root => Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform))
                    .ToList();
                // Removes duplicate waveform guids when several roots reach the same waveform.
                wfIdAssets = wfIdAssets.Distinct().ToList();

                // Range ids use the plain cache id. Single ids carry the HasTimebaseWaveform
                // reference that BufferWaveformValueAtTime reads at exact times.
                if (isRange)
                    wfIdAssets.Each(wf => result.Add(GetCacheId(wf, Guid.Empty)));
                else
                    wfIdAssets.Each(wf => result.Add(GetCacheId(wf, Guid.Empty, string.Empty, DataReference.HasTimebaseWaveform)));
            }
            return result;
        }

        /// <summary>
        /// One temporary time service is reused for every timestamp; each call narrows it to a
        /// zero-width range.
        /// </summary>
        private bool BufferWaveformValueAtTime(CacheId waveformId, IList<DateTime> timeStamps)
        {
            var success = true;
            using (var calcService = new TimeAndModeService(TimeSources.System, Provider, ProviderEvents, null, null, null, "TempTimeService", null))
            {
                foreach (var ts in timeStamps)
                {
                    // Start and end are both ts, so the read targets that instant.
                    calcService.SetTimeAndMode(ts, Range<DateTime>.Create(ts, ts), TimeSeriesMode.Calendar);

                    Log.AtDebug(string.Format("Exporter::Exporting data for {0} ({1})", (Provider.GetName(Guid<IAsset>.FromRaw(waveformId.Id))), waveformId.Id));
                    // With maxValues 1 and bufferAllData false, at most one value per time is
                    // requested, and only waveform-type data is buffered.
                    success &= GetAndBufferWaveformData(new List<CacheId>() {waveformId}, new List<ITimeService>() { calcService }, DataRetrievalAlgorithm.Retrieve, false, 1);
                }

                return success;
            }
        }

        /// <summary>
        /// Buffers data from the first active data source for the given ids over the System time
        /// source's window. It returns true when no source is active.
        /// </summary>
        protected bool GetAndBufferWaveformData(IList<CacheId> cacheIdList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, bool bufferAllData, int maxValues)
        {
            Log.AtDebug(string.Format("WaveformData::Exporting {0} waveforms", cacheIdList.Count));

            var staticDatSource = DataSources.FirstOrDefault(ds=> ds.IsActive());
            if (staticDatSource == null) return true; 

            var success = true;
            try
            {
                // First throws when no System time source is given; the catch below turns that
                // into a false result.
                var iterationTimeService = timeSourceList.First(ts => ts.TimeSourceId == TimeSources.System);
                var iterationTime = iterationTimeService.GetTime(CacheId.Empty);

                // Reads EDAT values in UTC for the window, capped at maxValues.
                foreach (var d in staticDatSource.GetValues(DataTranslator.CrashFileTypes.EDAT, cacheIdList, iterationTime.Item2.Start.ToUniversalTime(),
                                                                iterationTime.Item2.End.ToUniversalTime(), maxValues, algorithm, new System.Threading.CancellationTokenSource()))
                {
                    // Null values, values without points, and values whose id matches no element
                    // are skipped silently.
                    if (d == null || d.Points == null) continue;

                    var relativeLocation = Provider.GetElement(Guid<IAsset>.FromRaw(d.Id));
                    if (relativeLocation == null) continue;

                    // Waveform elements whose relationship is not a static data source are
                    // converted to waveform records; other data is buffered only when
                    // bufferAllData is set.
                    if (Provider.IsTypeOf(relativeLocation, NormevexAFElementType.Waveform) && !DataReference.IsStaticDataSource(d.RelationshipTypeID))
                    {
                        // Data Rate and Is Synchronous are read at the current time, not at the
                        // exported data's time.
                        var sampleRate = Convert.ToSingle(Provider.GetAttributeValue(relativeLocation.AssetId, "Data Rate", DateTime.Now));
                        var isSync = Convert.ToBoolean(Provider.GetAttributeValue(relativeLocation.AssetId, "Is Synchronous", DateTime.Now));
                        // Times are converted to UTC before translation, matching the UTC times in
                        // the log line.
                        d.ToUtc();
                        var converted = DataTranslator.NormevexValuesToWaveforms(d.Id, sampleRate, isSync, d.Points);
                        Log.AtInfo(string.Concat("Exporting Waveform Data: ", converted.Count, " Id: ", relativeLocation.AssetId, " Time (UTC): ", iterationTime.Item2.Start.ToUniversalTime(), " to ", iterationTime.Item2.End.ToUniversalTime()));
                        BufferService.BufferData(converted.ToList().ConvertAll(wf => (Record)wf));
                    }
                    //Operate waveforms as slow trends
                    else if (bufferAllData)
                    {
                        d.ToUtc();
                        var data = FastTrendData.Create(d.Id, d.Points);
                        Log.AtInfo(string.Concat("Exporting Waveform (Static) Data: ", data.Count, " Id: ", data.Id, " Time (UTC): ", iterationTime.Item2.Start.ToUniversalTime(), " to ", iterationTime.Item2.End.ToUniversalTime()));
                        // The extra true argument is passed only for these fast-trend records.
                        BufferService.BufferData(new List<Record>() { data }, true);
                    }
                }
            }
            catch(Exception ex) {
                // Any failure while reading or buffering is logged and reported as false rather
                // than thrown.
                ex.Log("Failed to export waveforms");
                success = false;
            }
            return success;
        }
    }

}
