/*
 * Backfills PI/AF with data read from a source rack's archive files for the time ranges the AF
 * destination is missing. GetBackfillRanges compares source and destination intervals. It shortens
 * the last destination range after a recorded shutdown, computes the gaps and queues them as
 * fixed-minute chunks in backfillRanges. Each ProcessDataInner call takes the queue head and,
 * unless cancelled, writes static measurement data, then waveform interestingness and waveform
 * data, then events, then a heartbeat series marking the chunk. It waits until the Flatline PI tag
 * shows the heartbeat's last point before the chunk is dequeued. backfillProgressMap, isInError,
 * cancelToken and rangeBeingProcessed are shared across these steps and decide whether the head is
 * dequeued or retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Collection;
using Normevex.Core.Service.System;
using Setpoint.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Service.Extensions;
using OSIsoft.AF.PI;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Time;
using OSIsoft.AF.Data;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Runs as an AF collector whose per-poll work is empty. All backfill work happens in
    /// ProcessDataInner, which handles one queued chunk per call.
    /// </summary>
    public class AFBackfillCollector : AFCollector
    {
        #region Fields

        /// <summary>
        /// Destination side: its GetFileIntervals for the AF rack element gives the ranges already
        /// present in AF.
        /// </summary>
        protected IBufferedDataRetrieval afDataConnector;
        protected IAFPIWrapper afPiWrapper;
        /// <summary>
        /// Queue size right after GetBackfillRanges fills it; ProcessDataInner uses it as the
        /// denominator of the percent-complete status.
        /// </summary>
        protected int backfillRangeCount = 0;
        protected PropertyMap_AF afPropertyMap;
        /// <summary>
        /// Chunks still to backfill. Item2 true means UpdateDestinationRange also writes a
        /// heartbeat-off point after the chunk's end. The head is removed only after the chunk is
        /// confirmed in PI.
        /// </summary>
        protected Queue<Tuple<Range<DateTime>, bool>> backfillRanges = new Queue<Tuple<Range<DateTime>, bool>>();
        /// <summary>
        /// Id of the AF rack element whose name matches the rack name; used both for destination
        /// intervals and for collection range updates.
        /// </summary>
        protected Guid afRackId = Guid.Empty;
        /// <summary>
        /// Sentinel meaning no chunk in flight. Its start and end are MinValue and MaxValue, so any
        /// real queued chunk differs on both and ProcessDataInner treats the head as new.
        /// </summary>
        protected Tuple<Range<DateTime>, bool> rangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);

        /// <summary>
        /// Replaced with a fresh source for each new chunk; every fetch loop and the PI wait check
        /// it.
        /// </summary>
        protected CancellationTokenSource cancelToken;


        /// <summary>
        /// Set by any failed write during the current chunk attempt and cleared only when a new
        /// chunk starts. While it is set, WriteRangeData will not dequeue the head.
        /// </summary>
        protected volatile bool isInError = false;
        protected string errorMessage;

        /// <summary>
        /// True when chunking reached MaxBackfillIntervals, so an empty queue then reports ENABLED
        /// rather than COMPLETE.
        /// </summary>
        protected bool hasMoreIntervals = false;
        /// <summary>
        /// Local time of the last range check; ProcessDataInner compares against it to rate-limit
        /// CheckRackRanges.
        /// </summary>
        protected DateTime lastCheckDataRangeTime = DateTime.MinValue;

        /// <summary>
        /// Upper bound on how long TryWaitForDataToBeWrittenToPi polls; with 3000 ms sleeps that is
        /// at most about 2400 polls.
        /// </summary>
        protected TimeSpan maxBackfillRetryTimeSpan = new TimeSpan(2, 0, 0);
        protected int retryWaitTimeInMs = 3000;

        /// <summary>
        /// Callback ProcessDataInner invokes to look for new ranges once the backfill is complete;
        /// when null it is skipped.
        /// </summary>
        protected Action CheckRackRanges;

        /// <summary>
        /// Per-chunk record of finished work. The Config and EventFile lists hold Guid.Empty once
        /// done, and the WaveformFile list holds finished waveform ids. It is cleared when a chunk
        /// is dequeued, so a retried chunk skips work already written.
        /// </summary>
        protected IDictionary<CrashFileTypes, IList<Guid>> backfillProgressMap = new Dictionary<CrashFileTypes, IList<Guid>>();

        /// <summary>
        /// Source side; when null, GetBackfillRanges queues nothing.
        /// </summary>
        protected IBufferedDataRetrieval dataRetrieval;
        /// <summary>
        /// Source of archive files; when null, the static, waveform and event fetches all do
        /// nothing.
        /// </summary>
        protected IBulkFileDataRetrieval fileRetrieval;

        #endregion

        #region Constructors

        /// <summary>
        /// Passes nulls and zero for the base collector's other dependencies and tags it
        /// "AF_BACKFILL". The three tuning properties are set afterwards and can be changed by the
        /// caller before GetBackfillRanges runs.
        /// </summary>
        public AFBackfillCollector(Guid rackConfigId
            , RackConfigurationState initialState
            , SetpointPiAFManager piAfManager
            , int pollRate
            , string name
            , IBufferedDataRetrieval afDataRetrieval
            , IAFPIWrapper piWrapper
            , ICollectionRangeService afCollectionRange
            , ISetpointRackRecord rackService
            , ISetpointRackRecordEvents rackEvents
            ) : base(rackConfigId, rackService, rackEvents, null, null, null, 0, initialState, piAfManager, pollRate, null, name, "AF_BACKFILL")
        {
            afDataConnector = afDataRetrieval;
            afPiWrapper = piWrapper;            
            afCollectionRangeService = afCollectionRange;
            MaxNumberOfMinutesToQuery = 30;
            MaxBackfillIntervals = 1000;
            CheckBackfillRangesIntervalInMinutes = 10;
        }

        /// <summary>
        /// Returning false reports that this collector cannot have its time set.
        /// </summary>
        protected override bool CanSetTimeInner()
        {
            return false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Chunk length in minutes handed to FillRangeQueueInMinuteIncrements.
        /// </summary>
        public int MaxNumberOfMinutesToQuery { get; set; } //default to 30

        /// <summary>
        /// Cap on chunks produced per GetBackfillRanges call; reaching it sets hasMoreIntervals.
        /// </summary>
        public int MaxBackfillIntervals { get; set; }  //Default to 1000

        /// <summary>
        /// Minimum minutes between CheckRackRanges calls once the queue is drained and the backfill
        /// is complete.
        /// </summary>
        public int CheckBackfillRangesIntervalInMinutes { get; set; }

        #endregion

        #region Private

        /// <summary>
        /// Clears pending chunks and cancels the in-flight token so loops polling it stop, then
        /// lets the base dispose.
        /// </summary>
        protected override void DisposeInner()
        {
            backfillRanges.Clear();
            if (cancelToken.IsNotNull())
            {
                cancelToken.Cancel();
            }
            base.DisposeInner();
        }

        /// <summary>
        /// Rebuilds the work queue. Both interval sets are converted to UTC and keyed by start, so
        /// two intervals with the same start keep only the later one. New chunks are appended to
        /// backfillRanges without clearing it, and backfillRangeCount becomes the resulting queue
        /// size. Any exception empties the queue and leaves lastCheckDataRangeTime unchanged.
        /// </summary>
        protected void GetBackfillRanges(Guid rackId, string rackName, bool includePrePiRanges)
        {
            var sourceUtcRanges = new SortedList<DateTime, Range<DateTime>>();
            var destUtcRanges = new SortedList<DateTime, Range<DateTime>>();
            
            try
            {
                Log.AtInfo("Getting backfill ranges: " + dataRetrieval.IsNotNull(), Name);
                
                if (null != dataRetrieval)
                {
                    //Source ranges
                    var sourceRanges = dataRetrieval.GetFileIntervals(rackId);
                    // Indexer assignment rather than Add, so a duplicate start overwrites the
                    // earlier entry instead of throwing.
                    sourceRanges.Each(rng => sourceUtcRanges[rng.Start.ToUniversalTime()] = new Range<DateTime>(rng.Start.ToUniversalTime(), rng.End.ToUniversalTime()));
                    var rackList = Provider.GetGuids(Guid.Empty, NormevexAFElementType.Rack);
                    // First throws when no AF rack element has this name (compared
                    // case-insensitively); the catch below then empties the queue.
                    afRackId = rackList.First((id) => { return 0 == String.Compare(Provider.GetName(id), rackName, true); });

                    //Destination Ranges
                    afPropertyMap = new PropertyMap_AF(Provider);
                    var destRanges = afDataConnector.GetFileIntervals(afRackId);
                    destRanges.Each(rng => destUtcRanges[rng.Start.ToUniversalTime()] = new Range<DateTime>(rng.Start.ToUniversalTime(), rng.End.ToUniversalTime()));

                    // Must run before GetMissingRanges. It may shorten the last destination range
                    // so that the time after a shutdown counts as missing.
                    CheckStartupRanges(rackId, destUtcRanges);

                    Log.AtInfo("Source File Range Count: " + sourceUtcRanges.Count);
                    foreach (var rng in sourceUtcRanges)
                    {
                        Log.AtInfo("   SRC: " + rng.Value.Start + " - " + rng.Value.End);
                    }

                    Log.AtInfo("Destination File Range Count: " + destUtcRanges.Count);
                    foreach (var rng in destUtcRanges)
                    {
                        Log.AtInfo("   DEST: " + rng.Value.Start + " - " + rng.Value.End);
                    }

                    //Determine the ranges the are missing from the destination
                    //The missing ranges will be ranges with data not written, so endrange bool will be false
                    IList<Tuple<Range<DateTime>, bool>> missingRanges = new List<Tuple<Range<DateTime>, bool>>();
                    missingRanges = GetMissingRanges(sourceUtcRanges, destUtcRanges, includePrePiRanges);

                    //Now we have all the missing ranges, enqueue the small chunks for the backfill process
                    var backfillRangesList = FillRangeQueueInMinuteIncrements(missingRanges, MaxNumberOfMinutesToQuery, MaxBackfillIntervals);
                    // FillRangeQueueInMinuteIncrements checks its cap only after adding, so it can
                    // return slightly more than MaxBackfillIntervals chunks; >= flags both an
                    // exact fill and an early stop.
                    hasMoreIntervals = backfillRangesList.Count >= MaxBackfillIntervals;
                    Log.AtInfo("Backfill ranges determined: " + backfillRangesList.Count + " Has more: " + hasMoreIntervals);

                    foreach (var rng in backfillRangesList)
                    {
                        Log.AtInfo("   BackFill: " + rng.Item1.Start + " - " + rng.Item1.End + " More data in range: " + rng.Item2);
                    }
                    backfillRangesList.Each(rng => backfillRanges.Enqueue(rng));
                    backfillRangeCount = backfillRanges.Count;
                }
                // Stamped even when dataRetrieval is null, so the next CheckRackRanges call is
                // again delayed by the full check interval.
                lastCheckDataRangeTime = DateTime.Now;

            }
            catch (Exception ex)
            {
                ex.Log("Failed to get backfill ranges...");
                // Clearing also drops chunks queued by earlier calls, so a failed refresh leaves
                // no work pending.
                backfillRanges.Clear();
                backfillRangeCount = 0;
            }
          
        }

        /// <summary>
        /// Reads the rack heartbeat as of the PI server's current time through the data processors.
        /// If its first point is negative, a shutdown is taken from Points[0] to Points[1]. When
        /// the last destination range started at or before the shutdown start and the shutdown end
        /// has passed, that range is cut to end at the shutdown start. Example: last range
        /// 08:00–12:00, shutdown 10:00–10:05 and now 12:00 give 08:00–10:00, so 10:00 onward
        /// becomes missing.
        /// </summary>
        protected void CheckStartupRanges(Guid rackId, SortedList<DateTime, Range<DateTime>> destUtcRanges)
        {
            var currentTime = GetPiServerTime();
            var seedData = new List<TimeSeriesData>() { new TimeSeriesData() };
            // Each processor post-processes one empty record over a zero-width range at the
            // current time; the heartbeat is then looked up only among entries in seedData.
            dataProcessors.Each(dp => dp.PostProcessData(new Range<DateTime>(currentTime, currentTime), seedData, new List<TimeSeriesData>(), this.DisplayName));
                              
            // Null when no processor produced a heartbeat for this rack, in which case the
            // shutdown check below is skipped.
            var heartbeat = seedData.FirstOrDefault(tsd => tsd.Id == rackId && tsd.RelationshipTypeID == DataReference.HasHeartbeat);

            //Check for shutdowns
            if (heartbeat.IsNotNull() && heartbeat.Points.Count > 0 && 0.0 > heartbeat.Points[0].DataValue)
            {
                //We have a shutdown 
                var shutdownBegin = heartbeat.Points[0].TimeValue;
                var shutdownEnd = heartbeat.Points[1].TimeValue; //This could be a /shutdown/ time
                if (destUtcRanges.Count > 0)
                {
                    // SortedList.Last gives the destination range with the latest start.
                    var lastRange = destUtcRanges.Last();
                    if (lastRange.Value.Start <= shutdownBegin && currentTime >= shutdownEnd)
                    {
                        var correctedRange = new Range<DateTime>(lastRange.Value.Start, shutdownBegin);

                        //Remove last range and add corrected range
                        destUtcRanges.Remove(lastRange.Key);
                        // The corrected range keeps the same start, so it takes the removed
                        // entry's key.
                        destUtcRanges[correctedRange.Start] = correctedRange;
                    }
                }
            }
        }

        /// <summary>
        /// Determines the ranges present in the source but missing from the destination.
        /// </summary>
        /// <param name="sourceRanges"></param>
        /// <param name="destRanges"></param>
        /// <param name="includePreDestRanges">Include gaps before the first destination range</param>
        public IList<Tuple<Range<DateTime>, bool>> GetMissingRanges(
            SortedList<DateTime, Range<DateTime>> sourceRanges
            , SortedList<DateTime, Range<DateTime>> destRanges
            , bool includePreDestRanges)
        {
            // Handles each source range in start order and independently. It walks the destination
            // ranges that could overlap it and emits each gap before one with Item2 true. It then
            // emits a tail up to the earlier of now and the source end, with Item2 true only for
            // an open-ended source. Example with includePreDestRanges true, now 12:00, source
            // 00:00–06:00, destinations 01:00–02:00 and 03:00–04:00: gaps 00:00–01:00 and
            // 02:00–03:00 (true), tail 04:00–06:00 (false).
            var backfillRanges = new List<Tuple<Range<DateTime>, bool>>();
            var currentTime = Provider.GetServerTimeUniversal();

            // MinValue leaves each source range's own start as the lower bound, so gaps before the
            // first destination range are included.
            DateTime minAvailableDataTime = DateTime.MinValue;
            if (!includePreDestRanges)
            {
                //Bail if we have no ranges in the destination to compare to.
                minAvailableDataTime = DateTime.MaxValue;
                // Sorted ascending, so this is the earliest destination range, and its end becomes
                // the lower bound for every source range. On an empty list FirstOrDefault gives a
                // default pair whose Value is null, which the check below handles.
                var lastRange = destRanges.OrderBy(rng => rng.Key).FirstOrDefault();
                //Initialize the missing range last range in destination at first
                if (lastRange.IsNotNull() && lastRange.Value.IsNotNull())
                {
                    minAvailableDataTime = lastRange.Value.End;                    
                }
            }

            foreach (var sourceRange in sourceRanges.OrderBy(rng => rng.Key))
            {
                //Since multiple source tasks could write to the same destination, find all the the last ranges
                //written before this segment.
                IList<Range<DateTime>> concurrentWriters = new List<Range<DateTime>>();
                // Among destination ranges starting before the source range, only the latest can
                // still cover its beginning, so only that one is taken.
                var lastRange = destRanges.OrderBy(rng => rng.Key)
                                    .Where(rng => rng.Key < sourceRange.Key)
                                    .LastOrDefault();
                if (lastRange.IsNotNull() && lastRange.Value.IsNotNull())
                {
                    concurrentWriters.Add(lastRange.Value);
                }

                // Destination ranges starting inside the source range, bounds inclusive, follow
                // the earlier one in start order.
                concurrentWriters.Append(destRanges.OrderBy(rng => rng.Key)
                                    .Where(rng => rng.Key >= sourceRange.Key && rng.Key <= sourceRange.Value.End)
                                    .ToList()
                                    .ConvertAll(rng => rng.Value)
                                    );

                // Three clamps. The upper bound is the earlier of now and the source end. The
                // lower bound is the later of the source start and minAvailableDataTime. If the
                // lower bound is already past the upper bound, adjustedTime equals the lower bound
                // and no tail is emitted.
                var currentTimeAdjusted = (currentTime < sourceRange.Value.End) ? currentTime : sourceRange.Value.End;
                var minAvailableTimeAdjusted = (minAvailableDataTime > sourceRange.Value.Start) ? minAvailableDataTime : sourceRange.Value.Start;
                var adjustedTime = (minAvailableTimeAdjusted > currentTimeAdjusted) ? minAvailableTimeAdjusted : currentTimeAdjusted;

                if (concurrentWriters.Count > 0)
                {
                    //This is just for logging
                    Log.AtInfo(DisplayName + " Current Time: " + currentTime + " Source Range: " + sourceRange.Value.Start + "-" + sourceRange.Value.End + " Min available data time: " + minAvailableDataTime + " Next Available Data Time: " + minAvailableTimeAdjusted + " Next Available Data End Time: " + minAvailableTimeAdjusted + " End available Data Time: " + adjustedTime);
                }
                
                for (var i = 0; i < concurrentWriters.Count; i++)
                {
                    var nextRangeStart = concurrentWriters[i].Start;
                    var nextRangeEnd = concurrentWriters[i].End;

                    // Destination data that ends before the current lower bound leaves nothing to
                    // fill before it.
                    if (nextRangeEnd < minAvailableTimeAdjusted)
                    {
                        //This source range is behind the destination data so move on
                        continue;
                    }
                    else
                    {
                        //If the dest is in the future because of time issues, we can't backfill until the time issues are resolved
                        if (nextRangeStart > adjustedTime)
                        {
                            // A destination start later than now or the source end is pulled back,
                            // so no gap extends beyond adjustedTime.
                            nextRangeStart = adjustedTime;
                        }
                        // Only strictly positive gaps are added, so touching or overlapping
                        // destination ranges produce nothing.
                        if (minAvailableTimeAdjusted < nextRangeStart)
                        {
                            backfillRanges.Add(Tuple.Create(new Range<DateTime>(minAvailableTimeAdjusted, nextRangeStart), true));
                        }
                        // The lower bound only moves forward, since this branch runs only when
                        // nextRangeEnd is at or after it.
                        minAvailableTimeAdjusted = nextRangeEnd;
                    }
                }
                // Tail from the last covered time up to adjustedTime; Item2 is true only when the
                // source range is open-ended (End is MaxValue).
                if (minAvailableTimeAdjusted < adjustedTime)
                {
                    //There are no more ranges so fill it until the end of the source range
                    backfillRanges.Add(Tuple.Create(new Range<DateTime>(minAvailableTimeAdjusted, adjustedTime), sourceRange.Value.End == DateTime.MaxValue));
                }
            }
            return backfillRanges;
        }

        /// <summary>
        /// Splits each range into chunks of the given minutes from its start. Every full chunk gets
        /// Item2 true and the final remainder gets the inverse of the range's Item2. Example with
        /// 30 minutes and 10:00–11:10 true: 10:00–10:30 true, 10:30–11:00 true, 11:00–11:10 false.
        /// An exact 60-minute range gives one full chunk and a 30-minute remainder, because the
        /// loop needs a strictly earlier end.
        /// </summary>
        protected IList<Tuple<Range<DateTime>, bool>> FillRangeQueueInMinuteIncrements(IList<Tuple<Range<DateTime>, bool>> rangeList, int minutes, int maxBackfillIntervals)
        {
            var result = new List<Tuple<Range<DateTime>, bool>>();
            var count = 0;
            foreach (var range in rangeList)
            {
                var nextRangeEnd = range.Item1.Start;

                while (nextRangeEnd.AddMinutes(minutes) < range.Item1.End)
                {
                    var newRangeEnd = nextRangeEnd.AddMinutes(minutes);
                    result.Add(Tuple.Create(new Range<DateTime>(nextRangeEnd, newRangeEnd), true));
                    count++;
                    nextRangeEnd = newRangeEnd;
                    // The count is checked only after adding, so the result can slightly exceed
                    // maxBackfillIntervals. Once over, the rest of this range and all later ranges
                    // are left out.
                    if (count > maxBackfillIntervals)
                    {
                        break;
                    }
                }

                if (count > maxBackfillIntervals)
                {
                    break;
                }

                //Add the remaining chunk of this range that is missing   
                result.Add(Tuple.Create(new Range<DateTime>(nextRangeEnd, range.Item1.End), !range.Item2));
                count++;
            }
            return result;
        }

        protected string GetConnectionString()
        {
            // Removes every space from the configured IP address, then builds a net.tcp endpoint
            // on the fixed port for the data-source service.
            var ipAddress = RackConfiguration.IPAddress.Replace(" ", "").Trim();
            var port = 8001;
            var source = String.Format("net.tcp://{0}:{1}/SetpointDataSource", ipAddress, port);
            return source;
        }

        protected string GetFileTransferConnectionString()
        {
            // Same address handling as GetConnectionString, but for the file data-source service.
            var ipAddress = RackConfiguration.IPAddress.Replace(" ", "").Trim();
            var port = 8001;
            var source = String.Format("net.tcp://{0}:{1}/SetpointFileDataSource", ipAddress, port);
            return source;
        }
        #endregion

        #region Override

        protected override void ProcessInner()
        {
            //Do nothing.  It's handled in the ProcessData (background) task.
        }

        protected override void SetErrorState(Exception ex)
        {
            //Do nothing as it is handled in the ProcessData.
            //Don't remove this or it will default to setting the rack service state to error.
        }

        /// <summary>
        /// Handles at most one chunk per call. The queue head is fetched and written in a fixed
        /// order, and WriteRangeData decides whether it is dequeued or retried on a later call.
        /// With an empty queue the rack reports ENABLED if chunking was capped, otherwise COMPLETE,
        /// and it periodically asks for new ranges. Only the two PI exception types are caught
        /// here; any other exception reaches the caller.
        /// </summary>
        protected override void ProcessDataInner()
        {
            //Get fast trend data correlating to data in PI
            try
            {
                if ((0 < backfillRanges.Count))
                {
                    var rackState = GetStatus().State;
                    // Cancels the existing token whenever the rack state is anything but RUN. A
                    // new chunk below gets a fresh token, so this cancellation reaches only work
                    // still holding the old one.
                    if (rackState != RackConfigurationState.RUN && cancelToken != null)
                    {
                        cancelToken.Cancel();
                    }

                    var curRange = backfillRanges.Peek();

                    // The head counts as new only when both its start and end differ from
                    // rangeBeingProcessed. WriteRangeData resets that field to the sentinel after
                    // every attempt, so a failed head is picked up again on the next call.
                    if (curRange.Item1.Start != rangeBeingProcessed.Item1.Start && curRange.Item1.End != rangeBeingProcessed.Item1.End)
                    {
                        //New Range to process
                        isInError = false;
                        Log.AtInfo("Processing Backfill Range: " + curRange.Item1.Start + " - " + curRange.Item1.End + " Count: " + backfillRanges.Count + " Last Range: " + rangeBeingProcessed.Item1.Start + " - " + rangeBeingProcessed.Item1.End);
                        rangeBeingProcessed = curRange;
                        cancelToken = new CancellationTokenSource();
                        // Only {0} appears in the format string. Example: 40 chunks queued at
                        // refresh and 30 left gives 25.00%.
                        var statusMsg = String.Format("{0:0.00}%", ((double)(backfillRangeCount - backfillRanges.Count) / (double)backfillRangeCount) * 100.0, rangeBeingProcessed.Item1.Start, rangeBeingProcessed.Item1.End, (backfillRangeCount - backfillRanges.Count), backfillRangeCount);
                        SetState(RackConfigurationState.RUN, false, statusMsg);
                        var configMeasurements = configRecords.Where((rec) => { return rec is Measurement; })
                                                .ToList()
                                                .ConvertAll((rec) => { return rec as Measurement; });

                        var configWaveforms = configRecords.Where((rec) => { return rec is Waveform; })
                                                .ToList()
                                                .ConvertAll((rec) => { return rec as Waveform; });

                        // The heartbeat written by UpdateDestinationRange uses this record's id.
                        var rackRecord = configRecords.FirstOrDefault(rec => rec is SystemRecord && (rec as SystemRecord).RackName.IsNotNullOrEmpty()) as SystemRecord;

                        // Measurement ids drive the static fetch and waveform ids drive the
                        // dynamic fetch.
                        var configStaticDataIds = configMeasurements.ToList().ConvertAll(rec => rec.Id);
                        var configDynamicDataIds = configWaveforms.ToList().ConvertAll(rec => rec.Id);
                        
                        //Data Collection order
                        //1. Static Data (no status points)
                        //2. Dynamic Data (Waveforms)
                        //3. Events

                        //Start get static data and writing to cache
                        if ( ! cancelToken.IsCancellationRequested)
                        {
                            // Each step is skipped once cancelled. Steps already recorded in
                            // backfillProgressMap by an earlier attempt on this chunk skip their
                            // work.
                            GetSourceStaticData(curRange.Item1, configStaticDataIds);
                            Log.AtInfo("Backfill Range (Static Data): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        }

                        //Pre-process dynamic data and writing to cache

                        if ( ! cancelToken.IsCancellationRequested)
                        {
                            GetSourceDynamicData(curRange.Item1, configDynamicDataIds);
                            Log.AtInfo("Backfill Range (Dynamic Data): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        }

                        //Get Event data
                        if ( ! cancelToken.IsCancellationRequested)
                        {
                            GetSourceEventData(curRange.Item1);
                            Log.AtInfo("Backfill Range (Event Data): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        }

                        if ( ! cancelToken.IsCancellationRequested)
                        {
                            Log.AtInfo("Backfill update destination range queued to range: " + curRange.Item1.Start + " to " + curRange.Item1.End);
                            // Runs last so the heartbeat marking this chunk is written after the
                            // chunk's data.
                            WriteRangeData(curRange, rackRecord);
                        }
                    }
                    else
                    {
                        Log.AtInfo("Still Processing Backfill Range: " + curRange.Item1.Start + " - " + curRange.Item1.End  + " Count: " + backfillRanges.Count);
                    }
                }
                else if (hasMoreIntervals)
                {                    
                    // The queue is drained but the last chunking was capped, so more missing time
                    // may remain; ENABLED is reported instead of COMPLETE.
                    SetState(RackConfigurationState.ENABLED, false, "");
                }
                else
                { 
                    //No more ranges and no more that it doesn't have 
                    //The backfill is done here
                    SetState(RackConfigurationState.COMPLETE, false, "AF Backfill is complete");
                    //Check if any configuration changed or if other ranges are found
                    DateTime now = DateTime.Now;
                    // Example: interval 10, last check 09:00 and now 09:11 give 11 > 10, so the
                    // callback runs and the stamp moves to 09:11.
                    if ((now - lastCheckDataRangeTime).TotalMinutes > CheckBackfillRangesIntervalInMinutes)
                    {
                        //call backfillRanger.getbackfill again
                        if (CheckRackRanges.IsNotNull())
                        {
                            CheckRackRanges();
                        }
                        lastCheckDataRangeTime = now;
                    }
                }
                           
            }
            catch (PIException ex)
            {
                ex.Log("Failed to process backfill data");
                SetState(RackConfigurationState.ERROR, false, ex.Message);
            }
            catch (PIConnectionException ex)
            {
                ex.Log("Failed to process backfill data");
                SetState(RackConfigurationState.ERROR, false, ex.Message);
            }
        }

        /// <summary>
        /// Runs the heartbeat write and PI confirmation for the head chunk. The head is dequeued
        /// and backfillProgressMap cleared only when confirmation succeeded and no write in this
        /// attempt set isInError; otherwise it stays queued. Every path returns rangeBeingProcessed
        /// to the sentinel, so the next ProcessDataInner call treats the head as new.
        /// </summary>
        private void WriteRangeData(Tuple<Range<DateTime>, bool> curRange, SystemRecord systemRecord)
        {
            var isProcessorComplete = false;
            try
            {
                //There are two cases where AF is flatlined.  For a successful backfill:
                //1) BufferedDataRetrieval says there is data in the source
                //2) Src StartTime >= AF Null Eval Time
                //For all other situations, BufferedDataRetrieval says there is no more
                //expected data in the source...mark the range as complete.

                isProcessorComplete = UpdateDestinationRange(curRange, systemRecord);
                Log.AtInfo("Backfill update destination range written to range: " + curRange.Item1.Start + " to " + curRange.Item1.End);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update destination range: " + curRange.Item1.Start + " - " + curRange.Item1.End + " End range: " + curRange.Item2);
                errorMessage = ex.Message;
                // Records the failure instead of rethrowing, so the finally block still resets
                // state and reports ERROR.
                isInError = true;
            }
            finally
            {
                if (isProcessorComplete && !isInError)
                {
                    Log.AtInfo("Backfill Range (Complete): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                    backfillRanges.Dequeue();
                    // Progress belongs to the dequeued chunk; clearing it makes the next chunk
                    // fetch every data type again.
                    backfillProgressMap.Clear();
                    rangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);
                }
                else
                {
                    Log.AtInfo("Backfill Range (Try again): " + curRange.Item1.Start + " - " + curRange.Item1.End + " IsComplete: " + isProcessorComplete + " IsError: " + isInError);
                    rangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);
                }

                // isInError may also have been set by earlier data writes in this attempt, not
                // only by the exception above.
                if (isInError)
                {
                    SetState(RackConfigurationState.ERROR, false, errorMessage);
                    rangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);
                }
            }
        }

        /// <summary>
        /// While the rack is ARCHIVING or in ERROR the data is skipped and the call returns
        /// normally, so WriteBackfillData does not set isInError in that case.
        /// </summary>
        protected void WritePiData(IList<TimeSeriesData> backfillData)
        {
            var rackState = GetStatus().State;

            switch (rackState)
            {
                case RackConfigurationState.ARCHIVING:
                case RackConfigurationState.ERROR:
                    break;
                default:
                    //Not setting fast trends to dormant
                    WriteData(backfillData, false, true);
                    break;
            }
        }

        /// <summary>
        /// Writes a heartbeat series for the rack record: on at the chunk's start and end and, when
        /// Item2 is true, off 2 ms after the end. It then sets the AF rack's collection range to
        /// this chunk and waits for the last heartbeat point to appear in PI; the result of that
        /// wait is returned. A null rackRecord throws here, and WriteRangeData records it as an
        /// error.
        /// </summary>
        private bool UpdateDestinationRange(Tuple<Range<DateTime>, bool> curRange, SystemRecord rackRecord)
        {
            bool isComplete = false;
            var cacheRackId = new CacheId(rackRecord.Id, DataReference.HasHeartbeat);
            var data = new TimeSeriesData(cacheRackId, curRange.Item1, curRange.Item1.Start)
            {
                Points = new List<NormevexValue>()
            };

            //Since we should never run backfill off of a heartbeat point, we will push a value
            data.Points.Add(new NormevexValue(curRange.Item1.Start, 1, 2u, false));  //flag hearbeat is on 
            data.Points.Add(new NormevexValue(curRange.Item1.End, 1, 2u, false));  //flag hearbeat is on 

            //If this range is not the most current range, stop the heartbeat so the next backfill can start at T-n.
            //Why T-n?  T here is the Null eval time of the PI Tags.  If we continue backfilling and the heartbeat is on, 
            //we will just update the old range, but miss capturing the last known data 
            //(the data after the last time we flatlined).
            if (curRange.Item2)
            {
                // The 2 ms offset keeps the off point strictly after the on point at End, so the
                // last point checked in PI is the off value.
                data.Points.Add(new NormevexValue(curRange.Item1.End.AddMilliseconds(2), -1, 2u, false));  //flag hearbeat is off 
            }

            WriteBackfillData(new List<TimeSeriesData>() { data });
            //Update the AF Source Start Time to point at the new end of source/destination
            //Do not mind if any getsourcefiles, writepi, getsourceevent tasks were in progress.
            //When the backfilllist is empty, the backfill is done.
            afCollectionRangeService.SetCollectionRanges(afRackId, new List<Range<DateTime>>() { curRange.Item1 });

            Log.AtInfo("Backfill Range Processed: " + curRange.Item1.Start + " - " + curRange.Item1.End + " Count: " + backfillRanges.Count + " Last Range: " + rangeBeingProcessed.Item1.Start + " - " + rangeBeingProcessed.Item1.End);
            isComplete = TryWaitForDataToBeWrittenToPi(curRange.Item1, data);
            return isComplete;
        }

        /// <summary>
        /// Polls the Flatline PI tag mapped to data.Id every retryWaitTimeInMs for the value at or
        /// before the last point's time. It stops when the stored sample matches that point's exact
        /// timestamp and value, when maxBackfillRetryTimeSpan has elapsed, or when the token is
        /// cancelled. It returns false without waiting when no tag map or Flatline tag exists, and
        /// throws when time runs out without cancellation.
        /// </summary>
        private bool TryWaitForDataToBeWrittenToPi(Range<DateTime> curRange, TimeSeriesData data)
        {
            var isComplete = false;
            IDictionary<SetpointTagType, PIPoint> tags = null;

            if (data != null && piWriter.TagMap.TryGetValue(data.Id, out tags))
            {
                PIPoint pointToCheck;
                if (tags.TryGetValue(SetpointTagType.Flatline, out pointToCheck))
                {
                    // The last point is the one written last, and its arrival is taken as
                    // confirmation for the whole series.
                    var afTime = data.Points[data.Points.Count - 1].TimeValue;
                    var afValue = data.Points[data.Points.Count - 1].DataValue;

                    //Gate the update of the destination range record, but only if we have Heartbeat PI Tag
                    //(For situations where someone removes the Heartbeat from the template we have to bypass any checks)
                    TimeIt tt = new TimeIt();
                    tt.Reset();
                    DateTime stopTime = DateTime.Now;

                    while (!isComplete &&
                            (DateTime.Now - stopTime) < maxBackfillRetryTimeSpan &&
                            !cancelToken.IsCancellationRequested
                        )
                    {
                        try
                        {
                            // AtOrBefore can return an older sample, so the timestamp and value
                            // check below rejects anything but this exact point.
                            var backfillCheckFlatline = pointToCheck.RecordedValue(afTime, AFRetrievalMode.AtOrBefore);
                            if (backfillCheckFlatline.IsNotNull())
                            {
                                //Make sure that we have the backfill and not some ungated future results.
                                if (backfillCheckFlatline.Timestamp.UtcTime == afTime &&
                                    backfillCheckFlatline.ValueAsDouble() == afValue)
                                {
                                    isComplete = true;
                                    break;
                                }
                            }
                            //Do not rely on sdk resolution for waiting.  Wait 3 seconds then retry
                            Thread.Sleep(retryWaitTimeInMs);
                        }
                        catch (Exception ex)
                        {
                            // An exception skips the sleep above, so the next attempt follows at
                            // once; the deadline still bounds the loop.
                            Log.AtWarning("Failed to get last recorded value for " + pointToCheck.Name + " (" + data.Id + ") at time: " + afTime + " Reason: " + ex.Message + " Will continue to retry until: " + (stopTime + maxBackfillRetryTimeSpan));
                        }
                    }

                    // Records how long validation took, whether it succeeded or not.
                    Diagnostics.AppendMinMaxAverage(DisplayName + " ValidatingBackfillRangeInSeconds", tt.Lap().TotalSeconds, true);

                    if (!isComplete && !cancelToken.IsCancellationRequested)
                    {
                        // Not thrown after cancellation, so a cancelled wait just returns false
                        // and the chunk is retried.
                        throw new SetpointPiException(pointToCheck.Server, "Failed to backfill data in range: " + curRange.Start + " - " + curRange.End, 0);
                    }
                }
            }
            return isComplete;
        }
        
        /// <summary>
        /// Handles each configured waveform id not yet finished in this chunk. It resolves the id
        /// to write under and widens the query start back to that id's last flatline sample. It
        /// writes interestingness data, then waveform data file by file, marks the id finished and
        /// waits for its last waveform series to reach PI. A fetch failure sets ERROR and returns,
        /// leaving the later ids for the next attempt.
        /// </summary>
        protected void GetSourceDynamicData(Range<DateTime> curRange, IList<Guid> configuredWfIds)
        {
            if (null != fileRetrieval)
            {
                var counter = 0;
                var total = configuredWfIds.Count;

                foreach (var wfId in configuredWfIds)
                {
                    counter++;
                    //Use the progress map to determine if an Id needs to be fetched 
                    //from the source rack
                    IList<Guid> staticIds = null;
                    // Uses the list stored in the map, so ids added below persist across attempts
                    // on the same chunk.
                    if (!backfillProgressMap.TryGetValue(CrashFileTypes.WaveformFile, out staticIds))
                    {
                        staticIds = new List<Guid>();
                        backfillProgressMap[CrashFileTypes.WaveformFile] = staticIds;
                    }

                    if (!staticIds.Contains(wfId))
                    {
                        if (cancelToken.IsCancellationRequested)
                            break;

                        // Files are fetched by the waveform id, but the data is written under the
                        // linked measurement id when one exists.
                        var idToUse = GetWaveformIdToUse(wfId);

                        //Start get dynamic data and writing to cache
                        var queryStart = GetQueryStartTime(idToUse, curRange.Start);
                        var wfQueryRange = new Range<DateTime>(queryStart, curRange.End);

                        var allBackfillData = new List<TimeSeriesData>();
                        try
                        {
                            //Get Interesting data
                            var interestingFilesForId = fileRetrieval.GetFiles(CrashFileTypes.Interestingness, wfId, wfQueryRange.Start, wfQueryRange.End);
                            foreach (var file in interestingFilesForId)
                            {
                                if (cancelToken.IsCancellationRequested)
                                    break;

                                allBackfillData.Append(GetWaveformInessDataFromFile(wfId, idToUse, wfQueryRange, file));
                            }
                        }
                        catch (Exception ex)
                        {
                            var errorMsg = "Failed to get iness files from remote rack: " + ex.Message;
                            ex.Log(errorMsg, DisplayName);
                            SetState(RackConfigurationState.ERROR, false, errorMsg);
                            return;
                        }

                        //Write to cache
                        if (!cancelToken.IsCancellationRequested)
                        {
                            var count = allBackfillData.Sum(tsd => tsd.Points.Count);
                            Log.AtInfo("Backfill waveform iness data queued for range: " + wfQueryRange.Start + " to " + curRange.End + " Id: " + idToUse + " " + counter + " of " + total + " Data Count: " + count);
                            WriteBackfillData(allBackfillData);
                            Log.AtInfo("Backfill waveform iness data written for range: " + wfQueryRange.Start + " to " + curRange.End + " Id: " + idToUse + " " + counter + " of " + total + " Data Count: " + count);
                        }

                        TimeSeriesData lastBfData = null;
                        try
                        {
                            //Get waveform data from the rack for this component
                            var waveFormFilesForWfId = fileRetrieval.GetFiles(CrashFileTypes.WaveformFile, wfId, wfQueryRange.Start, wfQueryRange.End);
                            foreach (var file in waveFormFilesForWfId)
                            {
                                // A fresh list per file, so each file is written separately and
                                // lastBfData comes from the last file that produced any series.
                                var allBackfillWfData = new List<TimeSeriesData>();
                                if (cancelToken.IsCancellationRequested)
                                    break;
                                //Get the backfill data for each file
                                allBackfillWfData.Append(GetWaveformDataFromFile(wfId, idToUse, wfQueryRange, file));

                                if (!cancelToken.IsCancellationRequested)
                                {
                                    var count = allBackfillWfData.Sum(tsd => tsd.Points.Count);
                                    Log.AtInfo("Backfill waveform data queued for range: " + wfQueryRange.Start + " to " + curRange.End + " Id: " + idToUse + " " + counter + " of " + total + " Data Count: " + count + " File: " + file.RelativeFileName);
                                    WriteBackfillData(allBackfillWfData);
                                    Log.AtInfo("Backfill waveform data written for range: " + wfQueryRange.Start + " to " + curRange.End + " Id: " + idToUse + " " + counter + " of " + total + " Data Count: " + count + " File: " + file.RelativeFileName);
                                }

                                if (allBackfillWfData.Count > 0)
                                {
                                    lastBfData = allBackfillWfData.LastOrDefault((tsd) => { return tsd.RelationshipTypeID == DataReference.HasWaveformData; });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            var errorMsg = "Failed to get waveform files from remote rack: " + ex.Message;
                            ex.Log(errorMsg, DisplayName);
                            SetState(RackConfigurationState.ERROR, false, errorMsg);
                            return;
                        }

                        // isInError can also come from an earlier step of this chunk; the id is
                        // then left unmarked and refetched on the next attempt.
                        if (!cancelToken.IsCancellationRequested && !isInError)
                        {
                            staticIds.Add(wfId);
                        }

                        //Wait for flatline to update
                        if (null != lastBfData)
                        {
                            // The wait result is ignored, but a timeout without cancellation
                            // throws from here, and this method does not catch it.
                            TryWaitForDataToBeWrittenToPi(curRange, lastBfData);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Times and writes the series. Any failure is turned into isInError and errorMessage
        /// rather than rethrown, so callers check isInError after the call.
        /// </summary>
        private void WriteBackfillData(IList<TimeSeriesData> backfillWaveformData)
        {
            try
            {
                TimeIt tt = new TimeIt();
                tt.Reset();
                var count = backfillWaveformData.Sum(tsd => tsd.Points.Count);
                Log.It("Writing Backfill Data: " + count, () => WritePiData(backfillWaveformData));
                Diagnostics.AppendMinMaxAverage(DisplayName + " WritingBackfillDataInSeconds", tt.Lap().TotalSeconds, true);
            }
            catch (Exception ex)
            {
                ex.Log("Error while writing backfill data");
                errorMessage = ex.Message;
                isInError = true;
            }
        }

        /// <summary>
        /// Reads interestingness records for wfId from the in-memory archive content and keeps only
        /// non-empty series, each written under idToUse with HasInterestingness.
        /// </summary>
        private IList<TimeSeriesData> GetWaveformInessDataFromFile(Guid wfId, Guid idToUse, Range<DateTime> wfQueryRange, CMSFileContent file)
        {            
            var allBackfillData = new List<TimeSeriesData>();
            var archiveReader = new ArchiveReader(file.RelativeFileName,
                        (s) =>
                        {
                            // Rewinds the stream every time the reader asks for it, so the content
                            // is read from its start each time.
                            file.FileContent.Position = 0;
                            return file.FileContent;
                        }, "");

            var wfIds = new List<Guid>();
            wfIds.Add(wfId);
            foreach (var fileData in archiveReader.GetRecords(wfIds, wfQueryRange.Start, wfQueryRange.End))
            {
                if (cancelToken.IsCancellationRequested)
                    break;

                foreach (var record in fileData)
                {
                    // Records are cast to IFastTrend; a record of another type throws, and the
                    // caller's catch reports it as a fetch failure.
                    var ifdatastore = (IFastTrend)record;

                    NormevexValue error = null;
                    // The error value is not read afterwards; Int32.MaxValue lets GetRange return
                    // every recorded point in the range.
                    var pointsFromFile = ifdatastore.GetRange(wfQueryRange.Start, 
                                wfQueryRange.End,
                                DataRetrievalAlgorithm.Recorded, ref error, Int32.MaxValue);

                    var tsdata = new TimeSeriesData(new CacheId(idToUse, DataReference.HasInterestingness), wfQueryRange, wfQueryRange.Start)
                    {
                        Points = new List<NormevexValue>(),
                    };

                    foreach (var point in pointsFromFile)
                    {
                        tsdata.Points.Add(point);
                    }

                    if (tsdata.Points.Any())
                    {
                        allBackfillData.Add(tsdata);
                    }
                }
            }
            return allBackfillData;
        }

        /// <summary>
        /// Uses the same archive reading as the interestingness path, but casts records to
        /// WaveformData and turns each into up to two series via FillBackfillData.
        /// </summary>
        private IList<TimeSeriesData> GetWaveformDataFromFile(Guid wfId, Guid idToUse, Range<DateTime> wfQueryRange, CMSFileContent file)
        {
            var allBackfillData = new List<TimeSeriesData>();
            var archiveReader = new ArchiveReader(file.RelativeFileName,
                        (s) =>
                        {
                            file.FileContent.Position = 0;
                            return file.FileContent;
                        }, "");

            var wfIds = new List<Guid>();
            wfIds.Add(wfId);
            foreach (var fileData in archiveReader.GetRecords(wfIds, wfQueryRange.Start, wfQueryRange.End))
            {
                if (cancelToken.IsCancellationRequested)
                    break;

                foreach (WaveformData wf in fileData)
                {
                    allBackfillData.Append(FillBackfillData(idToUse, wf, wfQueryRange));
                }                    
            }

            return allBackfillData;
        }

        /// <summary>
        /// Keeps a waveform record only if its first timestamp, converted from firmware time, lies
        /// inside the query range (inclusive). All its values go to a waveform series, and a status
        /// series gets a point only where the status differs from the previous value. Example:
        /// statuses 0, 0, 4, 4, 0 give status points at the first, third and fifth values. Empty
        /// series are dropped.
        /// </summary>
        private static IList<TimeSeriesData> FillBackfillData(Guid idToUse, WaveformData wf, Range<DateTime> wfQueryRange)
        {
            var tsdList = new List<TimeSeriesData>();
            
            // A null record throws NullReferenceException with this message; the caller's catch
            // turns it into an ERROR state.
            PreconditionExtensions.Throws<NullReferenceException>(wf == null, "Record in Waveform file is NULL");
            var wfTime = FastTrendData.FromFirmwareTime(wf.TimeStamps[0]);
            
            if (wfTime >= wfQueryRange.Start && wfTime <= wfQueryRange.End)
            {
                var values = wf.ToNormevexValues();
                //Add the TSD for the waveform data
                var wfTsd = new TimeSeriesData(new CacheId(idToUse, DataReference.HasWaveformData), wfQueryRange, wfQueryRange.Start)
                {
                    Points = new List<NormevexValue>()
                };

                //Add the TSD for the status data
                var statusTsd = new TimeSeriesData(new CacheId(idToUse, DataReference.HasStatus), wfQueryRange, wfQueryRange.Start)
                {
                    Points = new List<NormevexValue>()
                };

                // Starting at uint.MaxValue makes the first point record its status unless that
                // status is itself uint.MaxValue.
                var lastStatus = uint.MaxValue;
                foreach (var point in values)
                {
                    wfTsd.Points.Add(point);
                    if (point.Status != lastStatus)
                    {
                        statusTsd.Points.Add(new NormevexValue(point.TimeValue
                            , (uint) point.Status
                            , 2u
                            , false));
                    }
                    lastStatus = point.Status;
                }

                if (wfTsd.Points.Any())
                {
                    tsdList.Add(wfTsd);
                }
                if (statusTsd.Points.Any())
                {
                    tsdList.Add(statusTsd);
                }
            }
            return tsdList;
        }

        /// <summary>
        /// Returns the id of the Measurement that the configured Waveform record names in
        /// MeasurementId. If either record is absent, wfId is returned unchanged.
        /// </summary>
        private Guid GetWaveformIdToUse(Guid wfId)
        {
            var idToUse = wfId; 
            {
                var myWfRec = configRecords.FirstOrDefault((rec) => { return rec is Waveform && rec.Id == wfId; }) as Waveform;
                if (null != myWfRec)
                {
                    var measurement = configRecords.FirstOrDefault((rec) => { return rec is Measurement && myWfRec.MeasurementId == rec.Id; }) as Measurement;
                    if (null != measurement)
                    {
                        idToUse = measurement.Id;
                    }
                }
            }
            return idToUse;
        }

        /// <summary>
        /// Returns the earlier of defaultTime and the timestamp of the id's Flatline tag sample at
        /// or before defaultTime, so a query can start at the last flatline boundary. A missing tag
        /// map, a missing tag, an empty result or an exception falls back to defaultTime with a log
        /// entry.
        /// </summary>
        private DateTime GetQueryStartTime(Guid idToUse, DateTime defaultTime)
        {
            var timeToUse = defaultTime;
            
            PIPoint tagToCheck = null;
            IDictionary<SetpointTagType, PIPoint> tags = new Dictionary<SetpointTagType, PIPoint>();
            if (piWriter.TagMap.TryGetValue(idToUse, out tags))
            {
                if (tags.TryGetValue(SetpointTagType.Flatline, out tagToCheck))
                {
                    try
                    {
                        var backFillBoundary = tagToCheck.RecordedValue(new AFTime(defaultTime), AFRetrievalMode.AtOrBefore);   //Ensure we stay only within the boundary of this time again
                        if (backFillBoundary.IsNotNull())
                        {
                            // The comparison keeps the start from ever moving later than
                            // defaultTime.
                            timeToUse = (backFillBoundary.Timestamp.UtcTime < defaultTime) ? backFillBoundary.Timestamp.UtcTime : defaultTime;
                        }
                        else
                        {
                            Log.AtWarning("Could not find previous sample for " + tagToCheck.Name + " from time: " + defaultTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to get query start time for " + tagToCheck.Name + " (" + idToUse + ") at time: " + defaultTime);
                    }
                }
                else
                {
                    Log.AtWarning("Could not find " + SetpointTagType.Flatline + " pi tag for " + idToUse + " Tag map contains: " + tags.Count);
                }
            }
            else
            {
                Log.AtWarning("Could not find tag map for " + idToUse);
            }
            return timeToUse;
        }

        /// <summary>
        /// Fetches Config archive files for the chunk at most once per chunk and reads recorded
        /// points for every configured measurement id. It writes one data series and one
        /// status-change series per record. Completion is stored as a new list holding Guid.Empty,
        /// and only when the write set no error.
        /// </summary>
        protected void GetSourceStaticData(Range<DateTime> curRange, IList<Guid> configuredIds)
        {
            if (null != fileRetrieval)
            {
                var sourceWaveformData = new List<TimeSeriesData>();

                try
                {
                    //One time fetch since configrecords are no longer changing significantly 
                    IList<Guid> staticIds = null;
                    // Runs when no Config entry exists or the entry lacks Guid.Empty, that is,
                    // when this chunk's static data has not been written yet.
                    if (!backfillProgressMap.TryGetValue(CrashFileTypes.Config, out staticIds) || !staticIds.Contains(Guid.Empty))
                    {
                        var statistFiles = fileRetrieval.GetFiles(CrashFileTypes.Config, Guid.Empty, curRange.Start, curRange.End);
                        foreach (var file in statistFiles)
                        {
                            if (cancelToken.IsCancellationRequested)
                                break;

                            var archiveReader = new ArchiveReader(file.RelativeFileName,
                                (s) =>
                                {
                                    file.FileContent.Position = 0;
                                    return file.FileContent;
                                }, "");


                            foreach (var fileData in archiveReader.GetRecords(configuredIds,
                                        curRange.Start,
                                        curRange.End))
                            {
                                if (cancelToken.IsCancellationRequested)
                                    break;

                                foreach (var record in fileData)
                                {
                                    var ifdatastore = (IFastTrend)record;

                                    NormevexValue error = null;
                                    var pointsFromFile = ifdatastore.GetRange(curRange.Start, 
                                        curRange.End, 
                                        DataRetrievalAlgorithm.Recorded,
                                        ref error, Int32.MaxValue);

                                    var tsid = new TimeSeriesData(new CacheId(ifdatastore.Id, DataReference.HasData),
                                        curRange, curRange.Start)
                                    {
                                        Points = new List<NormevexValue>()
                                    };

                                    var tsstatus = new TimeSeriesData(new CacheId(ifdatastore.Id, DataReference.HasStatus),
                                        curRange, curRange.Start)
                                    {
                                        Points = new List<NormevexValue>()
                                    };

                                    var lastStatus = uint.MaxValue;
                                    foreach (var point in pointsFromFile)
                                    {
                                        tsid.Points.Add(point);
                                        
                                        //Write only status changes
                                        if (point.Status != lastStatus)
                                        {
                                            tsstatus.Points.Add(new NormevexValue(point.TimeValue
                                                , (uint) point.Status
                                                , 2u
                                                , false));
                                            // lastStatus is updated only on a change, so only
                                            // transitions are written as status points.
                                            lastStatus = point.Status;
                                        }
                                    }

                                    if (tsid.Points.Any())
                                    {
                                        sourceWaveformData.Add(tsid);
                                    }
                                    if (tsstatus.Points.Any())
                                    {
                                        sourceWaveformData.Add(tsstatus);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    var errorMsg = "Failed to get static data files from remote rack: " + ex.Message;
                    ex.Log(errorMsg, DisplayName);
                    SetState(RackConfigurationState.ERROR, false, errorMsg);
                    // Returning skips the write, so data gathered before the failure is not sent
                    // and the step stays unmarked for the next attempt.
                    return;
                }
                //Write to cache
                if (!cancelToken.IsCancellationRequested)
                {
                    var count = sourceWaveformData.Sum(tsd => tsd.Points.Count);
                    Log.AtInfo("Backfill static data queued for range: " + curRange.Start + " to " + curRange.End + " Data count: " + count);
                    WriteBackfillData(sourceWaveformData);
                    Log.AtInfo("Backfill static data written for range: " + curRange.Start + " to " + curRange.End + " Data count: " + count);
                    if (!isInError)
                    {
                        backfillProgressMap[CrashFileTypes.Config] = new List<Guid> { Guid.Empty };
                    }
                }
            }
        }

        /// <summary>
        /// Fetches event archive files for the chunk at most once per chunk. Each file's EventView
        /// records become one series under an empty id with HasEvent, and the series are written
        /// together.
        /// </summary>
        protected void GetSourceEventData(Range<DateTime> curRange)
        {
            if (null != fileRetrieval)
            {
                IList<Guid> allIds = null;
                if (!backfillProgressMap.TryGetValue(CrashFileTypes.EventFile, out allIds))
                {
                    allIds = new List<Guid>();
                    // Stored in the map so that the Guid.Empty marker added below survives retries
                    // of the same chunk.
                    backfillProgressMap[CrashFileTypes.EventFile] = allIds;
                }
                if (!allIds.Contains(Guid.Empty))
                {
                    var allBackfillData = new List<TimeSeriesData>();

                    try
                    {
                        var eventFiles = fileRetrieval.GetFiles(CrashFileTypes.EventFile, Guid.Empty, curRange.Start, curRange.End);
                        foreach (var file in eventFiles)
                        {
                            if (cancelToken.IsCancellationRequested)
                                break;

                            //Get the backfill data for each file
                            var archiveReader = new ArchiveReader(file.RelativeFileName,
                                (s) =>
                                {
                                    file.FileContent.Position = 0;
                                    return file.FileContent;
                                }, "");


                            var wfIds = new List<Guid>();
                            wfIds.Add(Guid.Empty);
                            foreach (var fileData in archiveReader.GetRecords(wfIds, curRange.Start, curRange.End))
                            {
                                if (cancelToken.IsCancellationRequested)
                                    break;

                                var eventsTsd = new TimeSeriesData(new CacheId(Guid.Empty, DataReference.HasEvent),
                                    curRange, curRange.Start)
                                {
                                    Points = new List<NormevexValue>()
                                };

                                foreach (EventView ev in fileData)
                                {
                                    // The value is a fixed 0; the event itself is carried in
                                    // Description.
                                    eventsTsd.Points.Add(new NormevexValue(ev.TimeStamp, 0, 2u, false) { Description = ev });
                                }

                                if (eventsTsd.Points.Any())
                                {
                                    allBackfillData.Add(eventsTsd);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var errorMsg = "Failed to get event files from remote rack: " + ex.Message;
                        ex.Log(errorMsg, DisplayName);
                        SetState(RackConfigurationState.ERROR, false, errorMsg);
                        return;
                    }
                    //Write to cache
                    if (!cancelToken.IsCancellationRequested)
                    {
                        var count = allBackfillData.Sum(tsd => tsd.Points.Count);
                        Log.AtInfo("Backfill event data queued for range: " + curRange.Start + " to " + curRange.End + " Data count: " + count);
                        WriteBackfillData(allBackfillData);
                        Log.AtInfo("Backfill event data written for range: " + curRange.Start + " to " + curRange.End + " Data count: " + count);
                    }

                    // Marked done only when the write went through, so a later attempt at this
                    // same range fetches events again otherwise.
                    if (!cancelToken.IsCancellationRequested && !isInError && GetStatus().State != RackConfigurationState.ERROR)
                    {
                        allIds.Add(Guid.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Empty override; a reset leaves the queue, progress map and error flags unchanged.
        /// </summary>
        protected override void ResetInner()
        {
        }
        #endregion
    }
}
