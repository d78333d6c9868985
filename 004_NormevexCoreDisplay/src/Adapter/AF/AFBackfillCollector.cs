/*
 * Fills gaps in a destination PI/AF system with data read from a remote rack's archive files.
 * GetBackFillRanges compares the rack's own file intervals with the intervals already present on
 * the AF side, cuts the uncovered time into short chunks and queues them. ProcessDataInner then
 * starts a poller that runs BackFillStateMachine. On each poll it takes the head chunk, reads
 * static, waveform and event files for it, writes them to PI, and finally writes heartbeat range
 * points before dequeuing the chunk. BackFillRanges, RangeBeingProcessed, BackFillProgressMap and
 * IsInError carry state between polls, so a failed chunk can be retried without redoing the file
 * types already written. StopBackFilling cancels the shared token and ends the poller, and Reset,
 * Start, Stop and Configure all call it before handing off to the base class.
 */
using Normevex.Core.Threading;
using Exocortex.DSP;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Service.Adapter.File;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using Setpoint.Core;
using Setpoint.Core.Client;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Collector whose ProcessInner is empty and whose CanSetTimeInner returns false; its work
    /// starts in ProcessDataInner and then runs on BackFillPoller.
    /// </summary>
    public class AFBackFillCollector : AFCollector
    {
        #region Base methods

        /// <summary>
        /// Destination side: queried in GetBackFillRanges for the file intervals already present
        /// under AFRackId.
        /// </summary>
        protected IBufferedDataRetrieval AFDataConnector;
       
        protected IAFPIWrapper AFPiWrapper;

        /// <summary>
        /// Work queue of (chunk, flag) pairs. The head is the chunk in progress and is removed only
        /// by WriteRangeData after its range points are written. The flag decides whether
        /// UpdateDestinationRange adds the -1 marker point.
        /// </summary>
        protected Queue<Tuple<Range<DateTime>, bool>> BackFillRanges = new Queue<Tuple<Range<DateTime>, bool>>();

        /// <summary>
        /// Queue size right after the last GetBackFillRanges call. It is the denominator of the
        /// progress percentage, so it stays fixed while the queue drains.
        /// </summary>
        protected int BackFillRangeCount;

        /// <summary>
        /// AF element id of the rack whose ConfiguredName matches the rack name; stays Guid.Empty
        /// when no element matches.
        /// </summary>
        protected Guid AFRackId = Guid.Empty;

        /// <summary>
        /// Created fresh in ProcessDataInner for each poller and cancelled by StopBackFilling or
        /// DisposeInner; every read and write loop checks it between steps.
        /// </summary>
        protected CancellationTokenSource CancellationToken;

        /// <summary>
        /// Set when a data write or range update fails. It is cleared only when
        /// BackFillStateMachine starts a chunk that differs from RangeBeingProcessed. While it is
        /// set, no progress marker is recorded in BackFillProgressMap and the head chunk is not
        /// dequeued.
        /// </summary>
        protected volatile bool IsInError;

        /// <summary>
        /// Message of the last exception caught in WriteBackFillData.
        /// </summary>
        protected string ErrorMessage;

        /// <summary>
        /// Chunk whose processing has started; the MinValue–MaxValue pair means none.
        /// WriteRangeData resets it to that pair after each attempt. If it still equals the head on
        /// the next poll, the previous attempt ended early (an exception, a cancel or a skipped
        /// range write), and the state machine reports an error instead of retrying.
        /// </summary>
        protected Tuple<Range<DateTime>, bool> RangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);

        /// <summary>
        /// Local time of the last successful range calculation or recheck, compared against
        /// CheckBackFillRangesIntervalInMinutes before CheckRackRanges runs again.
        /// </summary>
        protected DateTime LastCheckDataRangeTime = DateTime.MinValue;

        /// <summary>
        /// True when the last calculation reached MaxBackFillIntervals chunks, meaning missing time
        /// may remain beyond what was queued.
        /// </summary>
        protected bool HasMoreIntervals;

        /// <summary>
        /// Called once backfilling is complete, at most every CheckBackFillRangesIntervalInMinutes;
        /// skipped when null.
        /// </summary>
        protected Action CheckRackRanges;

        /// <summary>
        /// Runs BackFillStateMachine at BackFillPollRate. Null means no poller is running, which
        /// lets ProcessDataInner create a new one.
        /// </summary>
        protected IPoller BackFillPoller;

        protected string BackFillName;

        protected int BackFillPollRate;

        /// <summary>
        /// Reset for AFRackId in GetBackFillRanges before the destination intervals are read.
        /// </summary>
        protected ICollectionRangeService AFCollectionRangeService;

        /// <summary>
        /// Source of the rack's own file intervals. When null, GetBackFillRanges calls
        /// RecheckCollectionRange instead of building a queue.
        /// </summary>
        protected IBufferedDataRetrieval DataRetrieval;

        /// <summary>
        /// Reads remote archive files. When null, the static, waveform and event reads and
        /// WriteRangeData do nothing, so the head chunk is never dequeued.
        /// </summary>
        protected IBulkFileDataRetrieval FileDataRetrieval;

        /// <summary>
        /// Progress inside the head chunk, per file type. It holds the waveform ids already
        /// written, or Guid.Empty as a marker that all static or all event data is written. It
        /// survives a failed attempt, so a retry skips finished parts, and is cleared when the
        /// chunk completes.
        /// </summary>
        protected IDictionary<CrashFileTypes, IList<Guid>> BackFillProgressMap = new Dictionary<CrashFileTypes, IList<Guid>>();

        /// <summary>
        /// Upper bound on how long HasDataWrittenToPi keeps polling PI for a written value before
        /// throwing.
        /// </summary>
        protected TimeSpan MaxBackFillRetryTimeSpan = new TimeSpan(24,0,0);//Set it to 24 hours

        /// <summary>
        /// Pause after each failed PI check, after a failed PI read in HasLastValue, and after a
        /// repeated chunk is reported as an error.
        /// </summary>
        protected int RetryWaitTimeInMs = 3000; //three seconds

        /// <summary>
        /// Passes snapshotBufferCount 0 and the backfill collector type to the base. Name and
        /// pollRate are also kept in BackFillName and BackFillPollRate for the backfill poller.
        /// </summary>
        public AFBackFillCollector(Guid rackConfigId, RackConfigurationState initialState, SetpointPiAFManager piAfManager, int pollRate, string name, IBufferedDataRetrieval afDataRetrieval, IAFPIWrapper piWrapper, ICollectionRangeService afCollectionRange, ISetpointRackRecord rackService, ISetpointRackRecordEvents rackEvents, IExceptionDeviationHelper excDevHelper, ITransientDetection transientDetector, ITagResolver resolver = null) :
            base(rackConfigId, rackService, rackEvents, null, excDevHelper, transHelper: transientDetector, snapshotBufferCount: 0, initialState: initialState, piAfManager: piAfManager, pollRate: pollRate, resolver: resolver, name: name, type: Strings.AFBackfillCollector)
        {
            AFDataConnector = afDataRetrieval;
            AFPiWrapper = piWrapper;
            AFCollectionRangeService = afCollectionRange;
            // With these defaults one calculation queues roughly 1000 chunks of at most 30 minutes
            // each, about 500 hours of missing data, before HasMoreIntervals forces another round.
            MaxNumberOfMinutesToQuery = 30; //Default of half an hour to retrieve
            MaxBackFillIntervals = 1000; //The max number of intervals to query at a time to backfill, doing more than this at a time can cause performance issues due to the number of queries that can run on the server
            CheckBackFillRangesIntervalInMinutes = 10; //re-evaluate the back fill ranges to stop backfilling when a gap in data is created meaning we are live
            BackFillName = name;
            BackFillPollRate = pollRate;
        }

        protected override bool CanSetTimeInner() => false;

        /// <summary>
        /// Chunk length in minutes used by FillRangeQueueInMinuteIncrements.
        /// </summary>
        public int MaxNumberOfMinutesToQuery { get; set; }

        /// <summary>
        /// Cap on chunks per calculation; reaching it sets HasMoreIntervals.
        /// </summary>
        public int MaxBackFillIntervals { get; set; }

        /// <summary>
        /// Minutes between CheckRackRanges calls once the queue is empty and no more intervals are
        /// pending.
        /// </summary>
        public int CheckBackFillRangesIntervalInMinutes { get; set; }

        /// <summary>
        /// When true, NeedsBackfilling always answers yes, so unforced writes go ahead even if PI
        /// already holds the values.
        /// </summary>
        public bool IsAdministrator { get; set; }

        /// <summary>
        /// Clears the queue, cancels the token and ends the poller loop before base disposal.
        /// </summary>
        protected override void DisposeInner()
        {
            BackFillRanges.Clear();
            // The token exists only after ProcessDataInner has started a poller.
            if (CancellationToken.IsNotNull())
            {
                CancellationToken.Cancel();
            }

            if (BackFillPoller.IsNotNull())
            {
                BackFillPoller.EndLoop(BackFillStateMachine);
            }
            base.DisposeInner();
        }

        /// <summary>
        /// Builds the work queue. It reads source and destination intervals, converts both to UTC
        /// lists keyed by start, computes the uncovered time with GetMissingRanges and cuts it into
        /// chunks. New chunks are appended to whatever BackFillRanges already holds. Any exception
        /// empties the queue and leaves LastCheckDataRangeTime unchanged.
        /// </summary>
        protected void GetBackFillRanges(Guid rackId, string rackName, bool includePrePiRanges)
        {
            try
            {
                Log.AtInfo("Getting back fill ranges: " + (DataRetrieval.IsNotNull()), Name);
                if (DataRetrieval.IsNotNull())
                {
                    var sourceDataRanges = DataRetrieval.GetFileIntervals((Guid<IAsset>)rackId);
                    var sourceUtcRanges = new SortedList<DateTime, Range<DateTime>>();

                    sourceDataRanges.Each(rng => 
                        { 
                            // Assigning through the indexer means two intervals with the same UTC
                            // start keep only the later one instead of throwing.
                            sourceUtcRanges[rng.Start.ToUniversalTime()] = new Range<DateTime>(
                                rng.Start.ToUniversalTime(),
                                rng.End.ToUniversalTime());
                        }
                    );

                    //Get the ids of the child components (assets) that exist in this master pi system at the path the rack config is set to monitor
                    var afServerUuids = Provider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.RackAssetType);

                    // Picks the first rack-type element whose ConfiguredName attribute, read at
                    // the server's current time, equals rackName ignoring case. It is Guid.Empty
                    // when none matches or the attribute is missing.
                    AFRackId = afServerUuids.FirstOrDefault(
                        id =>
                        {
                            var success = false;
                            var configuredName = Provider.GetAttributeValue(id, "ConfiguredName", Provider.GetServerTime());
                            if (configuredName.IsNotNull())
                            {
                                success = 0 == String.Compare(configuredName.ToString(), rackName, true, System.Globalization.CultureInfo.CurrentCulture);
                            }

                            return success;
                        });

                    //Reset the collection ranges to make sure it is going to query the backfill pi system correctly
                    AFCollectionRangeService.Reset((Guid<IAsset>)AFRackId);

                    // Destination intervals are read for the matched AF element, not for the
                    // rackId argument.
                    var destDataRange = AFDataConnector.GetFileIntervals((Guid<IAsset>)AFRackId);

                    var destUtcRanges = new SortedList<DateTime, Range<DateTime>>();
                    destDataRange.Each(rng =>
                        {
                            destUtcRanges[rng.Start.ToUniversalTime()] = new Range<DateTime>(
                                rng.Start.ToUniversalTime(),
                                rng.End.ToUniversalTime());
                        }
                    );

                    #region Logging Purposes Only...

                    Log.AtInfo("Source File Range Count: " + sourceUtcRanges.Count, "", "");
                    foreach (var kv in sourceUtcRanges)
                    {
                        Log.AtInfo("   SRC: " + kv.Value.Start + " - " + kv.Value.End, "", "");
                    }

                    Log.AtInfo("Destination File Range Count: " + destUtcRanges.Count, "", "");
                    foreach (var kv in destUtcRanges)
                    {
                        Log.AtInfo("   DEST: " + kv.Value.Start + " - " + kv.Value.End, "", "");
                    }

                    #endregion

                    var missingRanges = GetMissingRanges(sourceUtcRanges, destUtcRanges, includePrePiRanges);
                    var minutelyRanges = FillRangeQueueInMinuteIncrements(missingRanges, MaxNumberOfMinutesToQuery, MaxBackFillIntervals);
                    // FillRangeQueueInMinuteIncrements stops once it passes the cap, so a count at
                    // or above it means missing time may have been dropped. The state machine then
                    // asks for a new calculation after the queue drains.
                    HasMoreIntervals = (minutelyRanges.Count >= MaxBackFillIntervals);

                    Log.AtInfo("Back fill ranges determined: " + minutelyRanges.Count + " Has more: " + HasMoreIntervals, "", "");
                    foreach (var rng in minutelyRanges)
                    {
                        Log.AtInfo("   Back Fill: " + rng.Item1.Start + " - " + rng.Item1.End + " More data in range: " + rng.Item2, "", "");
                    }

                    minutelyRanges.Each(rng => BackFillRanges.Enqueue(rng));
                    // Taken after enqueueing, so chunks left from an earlier call are counted too.
                    BackFillRangeCount = BackFillRanges.Count;
                }
                else
                {
                    // Without a source interval reader no queue is built; the collector is stopped
                    // and set to Initializing instead, if RecheckCollectionRange's conditions
                    // allow.
                    RecheckCollectionRange((Guid<IAsset>)RackId);
                }
                
                // Recorded only on success, so the recheck interval counts from the last
                // calculation that did not throw.
                LastCheckDataRangeTime = DateTime.Now;
            }
            catch(Exception ex)
            {
                ex.Log("Failed to get back fill ranges...");
                // A failure leaves an empty queue, so the state machine goes straight to its
                // HasMoreIntervals or completion branch.
                BackFillRanges.Clear();
                BackFillRangeCount = 0;
            }
        }

        /// <summary>
        /// Restarts backfilling for this collector's own rack by stopping it and setting
        /// Initializing. Calls for another rack id, or while the collector is in
        /// DestinationConnectionFailed or CollectorError, do nothing.
        /// </summary>
        protected void RecheckCollectionRange(Guid<IAsset> rackId)
        {
            if (rackId == RackId && //check to make sure this is the correct rack before doing anything
                GetStatus().State != RackConfigurationState.DestinationConnectionFailed && //if we lost connection to the Pi we will be restarted, not reset
                GetStatus().State != RackConfigurationState.CollectorError) //if an error the collector will be restarted
            {//If these conditions are met, try to recheck the collection ranges to determine what needs to be backfilled
                StopInner();  //stop the existing data collection loop
                Log.AtInfo("Recheck collection ranges.  Restart collector", "", "");
                SetState(RackConfigurationState.Initializing, false); //Set in initializing state so the collector restarts the back fill routine
            }
        }

        /// <summary>
        /// Returns the source time not covered by destination intervals, in source order, each with
        /// a flag. A gap ending at the next destination interval is flagged true. The tail of a
        /// source range is flagged true only when that source range is open-ended (End is
        /// DateTime.MaxValue). Each source range is first clamped to preDestTime and postDestTime,
        /// then walked across the destination intervals that touch it, with suggestedStartTime
        /// advancing to the end of each one.
        /// </summary>
        public IList<Tuple<Range<DateTime>, bool>> GetMissingRanges(SortedList<DateTime, Range<DateTime>> sourceRanges, SortedList<DateTime, Range<DateTime>> destRanges, bool includePrePostDestRanges)
        {
            IList<Tuple<Range<DateTime>, bool>> missingRanges = new List<Tuple<Range<DateTime>, bool>>();

            //We don't want to backfill any ranges which are before destination or after destination range times
            var preDestTime = DateTime.MinValue;
            // By default only time between the first destination interval's end and the last
            // destination interval's start is considered. With includePrePostDestRanges the span
            // runs from DateTime.MinValue to the server's current UTC time.
            if (!includePrePostDestRanges)
            {
                // If the first destination entry has no value, preDestTime stays MaxValue. Every
                // start is then pushed past its source range, so nothing is returned.
                preDestTime = DateTime.MaxValue;
                var firstDestRange = destRanges.OrderBy(rng => rng.Key).FirstOrDefault();
                if (firstDestRange.IsNotNull() && firstDestRange.Value.IsNotNull())
                {
                    preDestTime = firstDestRange.Value.End;
                }
            }


            // Without includePrePostDestRanges this is the start key of the last destination
            // interval, not its end; with no destination intervals it falls back to server time.
            var postDestTime = includePrePostDestRanges ? Provider.GetServerTimeUniversal() :
                                destRanges.Any() ? destRanges.Last().Key : Provider.GetServerTimeUniversal();

            foreach (var sourceRange in sourceRanges.OrderBy(rng => rng.Key))
            {
                IList<Range<DateTime>> destIntersections = new List<Range<DateTime>>();
                // The last destination interval starting before the source range may still overlap
                // its beginning, so it is taken first.
                var lastDestRangeBeforeSrc = destRanges.OrderBy(rng => rng.Key).LastOrDefault(rng => rng.Key < sourceRange.Key);
                if (lastDestRangeBeforeSrc.IsNotNull() && lastDestRangeBeforeSrc.Value.IsNotNull())
                {
                    destIntersections.Add(lastDestRangeBeforeSrc.Value);
                }
                
                destIntersections.Append(destRanges.Where(rng => rng.Key >= sourceRange.Key && rng.Key <= sourceRange.Value.End).OrderBy(rng => rng.Key).ToList().ConvertAll(rng => rng.Value));
                 
                // Example with includePrePostDestRanges true and server time 12:00. Source
                // 08:00–11:00 and destination 07:00–08:30 give suggestedEndTime 11:00 and
                // suggestedStartTime 08:00. That interval ends after 08:00, so the start moves to
                // 08:30, and the tail 08:30–11:00 is returned flagged false because the source end
                // is not MaxValue.
                var suggestedEndTime = (postDestTime < sourceRange.Value.End) ? postDestTime : sourceRange.Value.End;
                var suggestedStartTime = (preDestTime > sourceRange.Value.Start) ? preDestTime : sourceRange.Value.Start;
                // endTime is never before suggestedStartTime, so a source range clamped away
                // entirely yields no tail.
                var endTime = suggestedStartTime > suggestedEndTime ? suggestedStartTime : suggestedEndTime;
                {
                    if (destIntersections.Count > 0)
                    {
                        Log.AtInfo(DisplayName + " Current Time: " + postDestTime + " Source Range: " + sourceRange.Value.Start + "-" + sourceRange.Value.End + " Min available data time: " + preDestTime + " Next Available Data Time: " + suggestedStartTime + " Next Available Data End Time: " + suggestedStartTime + " End available Data Time: " + endTime);
                    }

                    foreach (var destIntersect in destIntersections)
                    {
                        var rangeStart = destIntersect.Start;
                        var rangeEnd = destIntersect.End;

                        // Destination intervals that end before the current start are already
                        // covered and are skipped.
                        if (rangeEnd >= suggestedStartTime)
                        {
                            // A destination interval starting beyond endTime is cut to endTime, so
                            // the gap before it stays inside the clamped source range.
                            if (rangeStart > endTime)
                            {
                                rangeStart = endTime;
                            }

                            if (suggestedStartTime < rangeStart)
                            {
                                // Gap up to the next destination interval, flagged true.
                                missingRanges.Add(Tuple.Create(new Range<DateTime>(suggestedStartTime, rangeStart), true));
                            }

                            // The next gap can start no earlier than the end of this destination
                            // interval.
                            suggestedStartTime = rangeEnd;
                        }
                    }

                    if (suggestedStartTime < endTime)
                    {
                        // Tail after the last destination interval that was walked.
                        missingRanges.Add(Tuple.Create(new Range<DateTime>(suggestedStartTime, endTime), sourceRange.Value.End == DateTime.MaxValue));
                    }
                }
            }

            return missingRanges;
        }


        /// <summary>
        /// Splits each range into pieces of exactly `minutes`, flagged true, followed by a
        /// remainder no longer than `minutes` whose flag is the inverse of the range's flag.
        /// Splitting stops once the count exceeds maxBackFillIntervals. Example with 30 minutes:
        /// 10:00–11:10 flagged false gives 10:00–10:30 true, 10:30–11:00 true and 11:00–11:10 true.
        /// </summary>
        protected IList<Tuple<Range<DateTime>, bool>> FillRangeQueueInMinuteIncrements(IList<Tuple<Range<DateTime>, bool>> rangeList, int minutes, int maxBackFillIntervals)
        {
            IList<Tuple<Range<DateTime>, bool>> minuteRangeList = new List<Tuple<Range<DateTime>, bool>>();
            var queryCount = 0;
            foreach (var range in rangeList)
            {
                var start = range.Item1.Start;
                while (start.AddMinutes(minutes) < range.Item1.End)
                {
                    var end = start.AddMinutes(minutes);
                    minuteRangeList.Add(Tuple.Create(new Range<DateTime>(start, end), true));
                    queryCount++;
                    start = end;

                    if (queryCount > maxBackFillIntervals) //If we have queued up to the max backfill intervals, stop add to the queue for back filling
                    {
                        break;
                    }
                }

                // Leaves the outer loop too, so a range that hit the cap inside the while loop
                // gets no remainder piece.
                if (queryCount > maxBackFillIntervals) 
                {
                    break;
                }

                // The inverted flag means a range flagged true ends in a piece flagged false, and
                // the other way round.
                minuteRangeList.Add(Tuple.Create(new Range<DateTime>(start, range.Item1.End), !range.Item2));
                queryCount++;
            }
            return minuteRangeList;
        }

       

        /// <summary>
        /// Builds a net.tcp address from the configured rack IP, with all spaces removed, and the
        /// default port of RemoteDataServer.
        /// </summary>
        protected string GetConnectionString()
        {
            var ipAddress = RackConfiguration.IPAddress.Replace(" ", "").Trim();
            return String.Format("net.tcp://{0}:{1}/SetpointDataSource", ipAddress, RemoteDataServer.DefaultPort);
        }

        /// <summary>
        /// Same as GetConnectionString but for the file data source and the default port of
        /// RemoteFileTransferServer.
        /// </summary>
        protected string GetFileTransferConnectionString()
        {
            var ipAddress = RackConfiguration.IPAddress.Replace(" ", "").Trim();
            return String.Format("net.tcp://{0}:{1}/SetpointFileDataSource", ipAddress, RemoteFileTransferServer.DefaultPort);
        }

        protected override void ProcessInner()
        {
            //Do not cycle on the polling interval meaning the peer may not be ready for data reads
            //In the case of multiple remote rack configs on the same pi system client, this was causing the non-cycling rack to starve the other racks periodically
        }

        /// <summary>
        /// Besides logging and setting CollectorError with the exception message, this stops the
        /// poller and cancels its token, so no further chunk is processed.
        /// </summary>
        protected override void SetErrorState(Exception ex)
        {
            ex.Log("Stopping back filling");
            SetState(RackConfigurationState.CollectorError, false, ex.Message);
            StopBackFilling();
        }

        /// <summary>
        /// Runs once per poll and handles exactly one case. It processes the head chunk, or asks
        /// for a recalculation when the queue is empty but HasMoreIntervals is set, or reports
        /// Running and periodically rechecks ranges. Exceptions are logged and set CollectorError,
        /// which CheckBackFillingState treats as a reason to stop backfilling.
        /// </summary>
        private void BackFillStateMachine()
        {
            try
            {
                //Check if we need to get out of a back fill state due to user interaction
                CheckBackFillingState();

                if (BackFillRanges.Any())
                { //If there are ranges remaining in the queue, queue the next range for back filling

                    // Peek, not Dequeue: the chunk stays queued until WriteRangeData confirms its
                    // range points.
                    var curRange = BackFillRanges.Peek();
                    // The chunk is processed only when both its start and end differ from
                    // RangeBeingProcessed. A chunk equal to it means the previous attempt on it
                    // never reached the reset in WriteRangeData.
                    if (curRange.Item1.Start != RangeBeingProcessed.Item1.Start && curRange.Item1.End != RangeBeingProcessed.Item1.End)
                    {
                        // After a failed write WriteRangeData resets RangeBeingProcessed, so the
                        // retry passes the check above and starts with IsInError cleared.
                        IsInError = false;

                    Log.AtInfo("Processing Back fill Range: " + curRange.Item1.Start + " - " + curRange.Item1.End +
                               " Count: " + BackFillRanges.Count + " Last Range: " + RangeBeingProcessed.Item1.Start + " - " + RangeBeingProcessed.Item1.End);
                        RangeBeingProcessed = curRange;
                        var configRecs = MyConfigRecords;
                        // Measurement ids are read as static data and waveform ids as dynamic
                        // data. The SystemRecord with a rack name supplies the id for the range
                        // heartbeat.
                        var configuredMeasurements = configRecs.Where(rec => rec is Measurement).ToList().ConvertAll(rec => rec as Measurement);
                      
                        var configuredWaveforms = configRecs.Where(rec => rec is Waveform).ToList().ConvertAll(rec => rec as Waveform);
                     
                        var systemRecord = configRecs.OfType<SystemRecord>().FirstOrDefault(rec => rec.RackName.IsNotNullOrEmpty());

                        var configuredIds = configuredMeasurements.ToList().ConvertAll(rec => rec.Id);
                        var configuredWfIds = configuredWaveforms.ToList().ConvertAll(rec => rec.Id);

                        // Each chunk counts one unit per measurement, one per waveform and one for
                        // events. Example: 10 measurements, 4 waveforms and 20 queued chunks give
                        // 15 × 20 = 300 units; with 15 chunks left, progressSoFar is 15 × 5 = 75,
                        // or 25.00%. The callbacks add 10 after static data, up to 4 for waveforms
                        // and 1 for events, reaching 90, the next chunk's start.
                        double progressCount = (configuredIds.Count + configuredWfIds.Count + 1) * BackFillRangeCount;
                        double progressSoFar = (configuredIds.Count + configuredWfIds.Count + 1) * (BackFillRangeCount - BackFillRanges.Count);
                        var progressValue = UpdateProgress(progressSoFar, progressCount);

                        var progressInfo = progressValue + " Start: " + RangeBeingProcessed.Item1.Start + " End: " + RangeBeingProcessed.Item1.End + " Count: " + progressSoFar + " of " + progressCount;
                        Log.AtInfo(progressInfo);

                        // Each step checks the token, because UpdateProgress or SetErrorState may
                        // have cancelled it during the previous step.
                        if (!CancellationToken.IsCancellationRequested)
                        {
                            GetSourceStaticData(curRange.Item1, configuredIds, (i => UpdateProgress(progressSoFar + i, progressCount)));
                        Log.AtInfo("Back fill Range (Static Data): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        }

                       

                        if (!CancellationToken.IsCancellationRequested)
                        {
                            GetSourceDynamicData(curRange.Item1, configuredWfIds, i => UpdateProgress(progressSoFar + configuredIds.Count + i, progressCount));
                        Log.AtInfo("Back fill Range (Dynamic Data): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        }

                        if (!CancellationToken.IsCancellationRequested)
                        {
                        GetSourceEventData(curRange.Item1, i => UpdateProgress(progressSoFar + configuredIds.Count + configuredWfIds.Count + i, progressCount));
                        Log.AtInfo("Back fill Range (Event Data): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        }
                        

                        // If the collector is in CollectorError here, the range points are not
                        // written. RangeBeingProcessed then still equals the head, so the next
                        // poll reports this chunk as failed.
                        if (!CancellationToken.IsCancellationRequested && GetStatus().State != RackConfigurationState.CollectorError)
                        {
                        Log.AtInfo("Back fill update destination range queued to range: " + curRange.Item1.Start + " to " + curRange.Item1.End);
                            WriteRangeData(curRange, systemRecord);
                        }
                        
                        
                    } else
                    {//It got here more than once, need to reinit backfilling
                        // Entering CollectorError makes the next CheckBackFillingState stop the
                        // poller; the sleep delays this poll by RetryWaitTimeInMs.
                        SetState(RackConfigurationState.CollectorError, false,
                            "Backfill of range: " + curRange.Item1.Start + " - " + curRange.Item1.End + " did not complete successfully.  Restarting backfilling.");
                        Thread.Sleep(RetryWaitTimeInMs);
                    }
                    
                }
                else if (HasMoreIntervals)
                { //If we were unable to determine the entire range to fill in one set, restart the collector to determine the next round of stuff to back fill
                    Log.AtInfo("Back Fill has more intervals to process.  Restart collector");
                    // Initializing is neither BackFilling nor Running, so the next poll's
                    // CheckBackFillingState stops this poller.
                    SetState(RackConfigurationState.Initializing, false); //Set in initializing state so the collector restarts the back fill routine
                }
                else
                { //Otherwise set it to running so it will pick up new live stuff as well
                    // Set on every poll while the queue is empty and no more intervals are
                    // pending.
                    SetState(RackConfigurationState.Running, false, "AF Back fill is complete");

                    //Loop back around and check for any gaps
                    var currentTime = DateTime.Now;
                    // Rechecks only once CheckBackFillRangesIntervalInMinutes have passed since
                    // the last calculation or recheck.
                    if ((currentTime - LastCheckDataRangeTime).TotalMinutes > CheckBackFillRangesIntervalInMinutes)
                    {
                        if (CheckRackRanges.IsNotNull())
                        {
                            Log.AtInfo("Rechecking ranges");
                            CheckRackRanges();
                        }
                        LastCheckDataRangeTime = currentTime; // Must set the last check time even if the check ranges action is null
                    }
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to process back fill data");
                SetState(RackConfigurationState.CollectorError, false, ex.Message);
            }
        }

        /// <summary>
        /// Checks first whether backfilling should stop, then sets BackFilling with the percentage
        /// as its message. The percentage has two decimals; for example, 75 of 300 gives 25.00%.
        /// </summary>
        private string UpdateProgress(double progressSoFar, double progressCount)
        {
            CheckBackFillingState();
            var percentComplete = String.Format("{0:0.00}%", progressSoFar / progressCount * 100);
            SetState(RackConfigurationState.BackFilling, false, percentComplete);
            return percentComplete;
        }

        /// <summary>
        /// Any state other than BackFilling or Running stops the poller and cancels its token,
        /// including the Initializing and CollectorError states this class sets itself.
        /// </summary>
        private void CheckBackFillingState()
        {
            var state = GetStatus().State;
            if (state != RackConfigurationState.BackFilling && state != RackConfigurationState.Running)
            { //If the state is somehow set to paused, stop, disable, etc.  Stop backfilling !!!
                StopBackFilling();
            }
        }

        /// <summary>
        /// Starts backfilling once. When no poller exists, it sets BackFilling, creates a fresh
        /// cancellation token and starts a Poller that runs BackFillStateMachine at
        /// BackFillPollRate. Later calls do nothing until StopBackFilling has cleared
        /// BackFillPoller.
        /// </summary>
        protected override void ProcessDataInner()
        { 
            if (BackFillPoller.IsNull())
            { //We are just now starting... spin up the polling mechanism
                var backFillPollerTaskName = "Back fill State Machine: " + BackFillName;
                Log.AtInfo("Starting " + backFillPollerTaskName);
                SetState(RackConfigurationState.BackFilling,false);

                // A new token is needed because StopBackFilling leaves the previous one cancelled.
                CancellationToken = new CancellationTokenSource();
                
                BackFillPoller = new Poller(BackFillStateMachine, BackFillPollRate, backFillPollerTaskName);
                BackFillPoller.Start();
            }
             
        }

        /// <summary>
        /// Writes the head chunk's range points and decides what happens to the chunk. It is
        /// dequeued, with its progress cleared, when the write returns true and no error was set
        /// during the chunk; otherwise it is kept for another try. RangeBeingProcessed is reset in
        /// both cases, so the next poll retries the same chunk instead of reporting it as repeated.
        /// </summary>
        private void WriteRangeData(Tuple<Range<DateTime>, bool> curRange, SystemRecord systemRecord)
        {
            var isComplete = false;
            if (FileDataRetrieval.IsNotNull())
            {
                try
                {
                    isComplete = UpdateDestinationRange(curRange, systemRecord);
                    Log.AtInfo("Back fill update destination range written to range: " + curRange.Item1.Start + 
                        " to " + curRange.Item1.End);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to update destination range: " + curRange.Item1.Start + " - " + curRange.Item1.End + " End range: " + curRange.Item2);
                    IsInError = true;
                    // The exception still reaches BackFillStateMachine, which sets CollectorError,
                    // after the finally block has reset RangeBeingProcessed.
                    throw ;
                }
                finally
                {
                    // IsInError may also come from an earlier static, waveform or event write in
                    // this chunk, so any failed write keeps the chunk queued.
                    if (isComplete && !IsInError)
                    { //Only if we succesfully made it through will this get removed from the queue
                        Log.AtInfo("Back fill Range (Complete): " + curRange.Item1.Start + " - " + curRange.Item1.End);
                        BackFillRanges.Dequeue();
                        // Progress markers belong to the dequeued chunk only; the next chunk
                        // starts with none.
                        BackFillProgressMap.Clear();
                        RangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);
                    }
                    else
                    {
                        Log.AtInfo("Back fill Range (Try again): " + curRange.Item1.Start + " - " + curRange.Item1.End
                            + " IsComplete: " + isComplete + " IsError: " + IsInError);
                        RangeBeingProcessed = Tuple.Create(new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue), false);
                    }
                }
            }
        }

        /// <summary>
        /// Writes through the base WriteData and returns its duration. While the state is
        /// DestinationConnectionFailed or CollectorError, it returns 0 without writing.
        /// </summary>
        protected double WritePiData(IList<TimeSeriesData> backFillData)
        {
            var duration = 0d;
            switch (GetStatus().State)
            {
                case RackConfigurationState.DestinationConnectionFailed:
                    //Complete...
                    break;
                case RackConfigurationState.CollectorError:
                    // Complete...
                    break;
                default:
                    duration = WriteData(backFillData, false, true);
                    break;
            }

            return duration;
        }

        /// <summary>
        /// Writes a heartbeat series for the rack's system record: value 1 at the chunk's start and
        /// end, plus -1 two milliseconds after the end when the chunk's flag is true. The write is
        /// forced, so it skips NeedsBackfilling. Only the three-point series passes
        /// HasDataWrittenToPi's more-than-two-points filter, so only then is the write waited on
        /// and verified in PI.
        /// </summary>
        private bool UpdateDestinationRange(Tuple<Range<DateTime>, bool> curRange, SystemRecord rackRecord)
        {
            //Update the end range into PI as well...we need to know that it has gotten to its destination
            var hasHeartbeatCacheId = new CacheId(rackRecord.Id, Normevex.Core.Domain.CMS.DataReference.HasHeartbeat);
            var dynTsd = new TimeSeriesData(hasHeartbeatCacheId, curRange.Item1, curRange.Item1.Start) { Points = new List<NormevexValue>() };

            dynTsd.Points.Add(new NormevexValue(curRange.Item1.Start, 1, (uint)DataStatus.Valid));
            dynTsd.Points.Add(new NormevexValue(curRange.Item1.End, 1, (uint)DataStatus.Valid));

            if (curRange.Item2) //False means this is the last piece of the range
            {//Just to let the pi system know there is no gap in the data
                dynTsd.Points.Add(new NormevexValue(curRange.Item1.End.AddMilliseconds(2), -1, (uint)DataStatus.Valid));
            }

            var successfulWrite = WriteBackFillData(curRange.Item1, new List<TimeSeriesData>() { dynTsd }, "range data", true);
            
            return successfulWrite;
        }

        #region Update Destination Range

        /// <summary>
        /// Checks PI for the last series in data that carries data, waveform or heartbeat values
        /// and has more than two points. Its Snapshot PI point must hold, at or before the last
        /// point's time, either the last or the second-to-last point exactly. Returns false without
        /// querying when no such series or tag exists. With wait set, it polls until the value is
        /// found, the token is cancelled or MaxBackFillRetryTimeSpan passes, and throws if the
        /// value is still missing without a cancel.
        /// </summary>
        private bool HasDataWrittenToPi(Range<DateTime> curRange, IList<TimeSeriesData> data, bool wait)
        {
            var hasData = false;

            //Get the last data point...try to find a dynamic or static data point or heartbeat...whatever is there
            var lastData = data.LastOrDefault(tsd => (tsd.RelationshipTypeID == DataReference.HasData ||
                                                      tsd.RelationshipTypeID == DataReference.HasWaveformData ||
                                                      tsd.RelationshipTypeID == DataReference.HasHeartbeat)
                                                     && tsd.Points.Count > 2);

            IDictionary<SetpointTagType, PIPoint> piPointMap;
            PIPoint piPoint;
            if (lastData != null && AFManager.GetTagMap(RackId).TryGetValue(lastData.Id, out piPointMap)
                && piPointMap.TryGetValue(SetpointTagType.Snapshot, out piPoint) && lastData.Points.Count > 1)
            {
                var matchTime1 = lastData.Points[lastData.Points.Count - 1].TimeValue;
                var matchTime2 = lastData.Points[lastData.Points.Count - 2].TimeValue;
                var matchValue1 = lastData.Points[lastData.Points.Count - 1].DataValue;
                var matchValue2 = lastData.Points[lastData.Points.Count - 2].DataValue;
                
                TimeIt timer = new TimeIt();
                timer.Reset();
                hasData = HasLastValue(piPoint, matchTime1, matchTime2, matchValue1, matchValue2);
                if (wait)
                {
                    var startTime = DateTime.Now;
                    var counter = 0;
                    var maxAttempts = 20; //Only log every 20 attempts to validate, to cut down on the epic amounts of logging this can cause

                    while (!hasData && DateTime.Now - startTime < MaxBackFillRetryTimeSpan && !CancellationToken.IsCancellationRequested)
                    {
                        counter++;
                        hasData = HasLastValue(piPoint, matchTime1, matchTime2, matchValue1, matchValue2);
                        if(!hasData)
                        {
                            Thread.Sleep(RetryWaitTimeInMs);

                            // With the 3000 ms pause, 20 failed attempts take at least a minute,
                            // so this logs at most about once per minute while waiting.
                            if (counter % maxAttempts == 0) //Only log out every x number of attempts
                            {
                                //Try again after the retry waiting time
                                Log.AtError("The backfill data (" + data.Sum(tsd => tsd.Points.Count) + ") for tag: " + piPoint.Name + " written at time: " + startTime + " counter: " + counter + " could not be validated in range: " +
                                            curRange.Start + " - " + curRange.End + " waiting for value at: " +
                                            matchTime1 + " to be written.  This is usually due to Pi Event Queue being filled instead of Pi Archive Files.  The backfilling operation will continue to retry until: " + (startTime + MaxBackFillRetryTimeSpan)
                                    );
                            }
                        }
                    }

                    // Records the validation time only for waiting calls.
                    Diagnostics.AppendMinMaxAverage(DisplayName + " ValidatingBackFillRangeInSeconds", timer.Lap().TotalSeconds, true);

                    //If the continue checking call is triggered and still not back filled, save progress and bail out
                    if (!hasData && !CancellationToken.IsCancellationRequested)
                    {
                        throw new SetpointPiException(piPoint.Server, "Failed to back fill data in range: " + curRange.Start + " - " + curRange.End + " This may be due to Pi Event Queue being filled instead of Pi Archive Files");
                    }
                }
            }

            return hasData;
        }

        /// <summary>
        /// Reads the recorded value at or before matchTime1 and matches its UTC timestamp and value
        /// exactly against either point. Any exception is logged as a warning, followed by a
        /// RetryWaitTimeInMs pause, and counts as not found.
        /// </summary>
        private bool HasLastValue(PIPoint piPoint, DateTime matchTime1, DateTime matchTime2, double matchValue1, double matchValue2)
        {
            var success = false;
            try
            {
                var piValue = piPoint.RecordedValue(matchTime1, AFRetrievalMode.AtOrBefore);
                if (piValue.IsNotNull())
                {
                    if (((piValue.Timestamp.UtcTime == matchTime1 && (piValue.ValueAsDouble() == matchValue1))) ||
                       ((piValue.Timestamp.UtcTime == matchTime2 && (piValue.ValueAsDouble() == matchValue2))))
                    {
                        success = true;
                    }
                }
            }
            catch(Exception exception)
            {
                Log.AtWarning("Failed to get last recorded value for " + piPoint.Name + " at time: " + matchTime1 + " Reason: " + exception.Message);
                Thread.Sleep(RetryWaitTimeInMs);
            }
            return success;
        }

        #endregion


        /// <summary>
        /// Backfills each waveform id not yet marked in BackFillProgressMap. It reads the rack's
        /// waveform files for that id, from the id's previous recorded PI sample up to the chunk
        /// end, and converts records with ProcessSnapshot. Each file's data is written unforced
        /// under the id from GetWaveformIdToUse, so it is skipped when NeedsBackfilling finds it
        /// already in PI. Read failures are logged and rethrown to the state machine.
        /// </summary>
        protected void GetSourceDynamicData(Range<DateTime> curRange, IList<Guid> configuredWfIds, Action<int> updateProgress)
        {

            if (FileDataRetrieval.IsNotNull())
            {
                var startIndex = 0;
                var currentProgress = 0;
                foreach (var id in configuredWfIds)
                {
                    currentProgress++;

                    // startIndex rises once per id and once per record, so the index passed to
                    // ProcessSnapshot keeps growing across all waveforms of the chunk.
                    startIndex++;

                    IList<Guid> backFilledWaveformIds;
                    if (!BackFillProgressMap.TryGetValue(CrashFileTypes.Waveform, out backFilledWaveformIds))
                    {
                        backFilledWaveformIds = new List<Guid>();
                        BackFillProgressMap[CrashFileTypes.Waveform] = backFilledWaveformIds;
                    }

                    if (!backFilledWaveformIds.Contains(id))
                    {
                        if (CancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        //Flat lines in the data may not be captured in the file download, so start the query
                        //at the previous sample of this point in pi to get the state at the beginning of the range

                        var idToUse = GetWaveformIdToUse(id);
                        var queryStartTime = GetQueryStartTime(idToUse, curRange.Start);
                        var backFillRange = new Range<DateTime>(queryStartTime, curRange.End);

                        try
                        {
                            foreach (var file in FileDataRetrieval.GetFiles(CrashFileTypes.Waveform, id, backFillRange.Start, backFillRange.End))
                            {
                                if (CancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                // Each file's data is written on its own, so no file is written twice.
                                var backFillData = new List<TimeSeriesData>();
                                var lastSnapShotData = new List<TimeSeriesData>();

                                IArchiveReader testReader = new ArchiveReaderCreator().Create(file.RelativeFileName, s =>
                                {
                                    // The stream is rewound each time the reader asks for it, so
                                    // every read starts at the file's beginning.
                                    file.FileContent.Position = 0;
                                    return file.FileContent;
                                }, String.Empty);

                                var wfIdList = new List<Guid>() { id };

                                foreach (var recordSeq in testReader.GetRecords(wfIdList, backFillRange.Start, backFillRange.End, false))
                                {
                                    if (CancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    ProcessSnapshot(recordSeq, DateTime.Now, curRange.End, startIndex++, lastSnapShotData, backFillData);
                                }

                                // Every produced series is relabelled with idToUse, so waveform
                                // data lands on the measurement's tags when the waveform belongs
                                // to a configured measurement.
                                lastSnapShotData.Each(tsd => tsd.Id = idToUse);
                                backFillData.Each(tsd => tsd.Id = idToUse);

                                if (!CancellationToken.IsCancellationRequested)
                                {
                                    var allBackFillData = backFillData.Append(lastSnapShotData);
                                    WriteBackFillData(curRange, allBackFillData, "waveform data", false);
                                    updateProgress(currentProgress);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.Log("Failed to get waveform files from remote rack");
                            throw;
                        }

                        // Recorded only after every file has been written. A throw, a cancel or a
                        // failed write leaves the id to be retried.
                        if (!CancellationToken.IsCancellationRequested && !IsInError)
                        {
                            backFilledWaveformIds.Add(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without IsAdministrator, a non-waiting PI check decides, and data whose last values are
        /// already in PI is skipped. When no verifiable series or tag exists the check returns
        /// false, so the data is written.
        /// </summary>
        private bool NeedsBackfilling(Range<DateTime> curRange, IList<TimeSeriesData> backFillData)
        {
            return IsAdministrator || !HasDataWrittenToPi(curRange, backFillData, false);
        }

        /// <summary>
        /// Writes data in batches, each followed by a waiting HasDataWrittenToPi check. Returns
        /// true whenever no exception escapes, including for empty input or a skipped write. An
        /// exception, such as the timeout from HasDataWrittenToPi, is logged and stored in
        /// ErrorMessage; it also sets IsInError and makes the method return false.
        /// </summary>
        private bool WriteBackFillData(Range<DateTime> curRange, IList<TimeSeriesData> backFillData, string dataType, bool force)
        {
            var success = false;
            try
            {
                if (backFillData.Any()) //If there is actually any data to write
                {
                    if (force || NeedsBackfilling(curRange, backFillData))
                    {
                        var batchSize = 100;
                        var totalCount = backFillData.Count;
                        // Example: 250 series need 3 calls of 100, 100 and 50. 200 series also
                        // give 3 calls, and the empty third batch is skipped.
                        var numCalls = (totalCount / batchSize) + 1;
                        for (var i = 0; i < numCalls; i++)
                        {
                            var start = i * batchSize;
                            var subData = backFillData.Skip(start).Take(batchSize).ToList();
                            if (subData.Any())
                            {
                                var duration = WritePiData(subData);
                                Diagnostics.AppendMinMaxAverage(DisplayName + " WritingBackFillDataInSeconds::" + dataType, duration, true);
                                success = HasDataWrittenToPi(curRange, subData, true);
                            }
                        }
                    }
                }

                success = true;

            }
            catch (Exception ex)
            {
                ex.Log("Error while writing back fill data");
                ErrorMessage = ex.Message;
                IsInError = true;
            }

            return success;
        }

        /// <summary>
        /// Returns the id of the configured Measurement named by the waveform's MeasurementId, or
        /// the waveform id itself when either record is not among the configured records.
        /// </summary>
        private Guid GetWaveformIdToUse(Guid wfId)
        {
            var idToUse = wfId;
            var myWfRec = (Waveform)MyConfigRecords.FirstOrDefault(rec => rec is Waveform && rec.Id == wfId);
            if (myWfRec.IsNotNull())
            {
                var myMeasRec =
                    (Measurement)
                        MyConfigRecords.FirstOrDefault(
                            rec => rec is Measurement && myWfRec.MeasurementId == rec.Id);
                if (myMeasRec.IsNotNull())
                {
                    idToUse = myMeasRec.Id;
                }
            }
            return idToUse;
        }

        /// <summary>
        /// Looks up the Snapshot PI point for idToUse and returns the timestamp of its recorded
        /// value at or before defaultTime when that is earlier. Otherwise, or when the tag map, tag
        /// or value is missing or the query throws, it returns defaultTime. Example: a chunk
        /// starting 10:00 on a point last recorded at 09:42 yields 09:42.
        /// </summary>
        private DateTime GetQueryStartTime(Guid idToUse, DateTime defaultTime)
        {
            var result = defaultTime;
            IDictionary<SetpointTagType, PIPoint> piPointMap;

            if (AFManager.GetTagMap(RackId).TryGetValue(idToUse, out piPointMap)) 
            {
                PIPoint snapshotPoint;
                if (piPointMap.TryGetValue(SetpointTagType.Snapshot, out snapshotPoint)) {
                    try
                    {
                        var afValue = snapshotPoint.RecordedValue(new AFTime(defaultTime), AFRetrievalMode.AtOrBefore);

                        if (afValue.IsNotNull())
                        {
                            result = afValue.Timestamp.UtcTime < defaultTime ? afValue.Timestamp.UtcTime : defaultTime;
                        }
                        else
                        {
                            Log.AtWarning("Could not find previous sample for " + snapshotPoint.Name + " from time: " + defaultTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to get query start time for " + snapshotPoint.Name + " (" + idToUse + ") at time: " + defaultTime);
                    }
                } else {
                    Log.AtWarning("Could not find " + SetpointTagType.Snapshot  + " pi tag for " + idToUse + " Tag map contains: " + piPointMap.Count);
                }
            } else {
                Log.AtWarning("Could not find tag map for " + idToUse);
            }

            return result;
        }



        /*
         * This a little knarly but works.  Basically what we need to do is create an archive reader on the remote rack using the FileTransfer service.
         * The file transfer service is not double threaded, so we just create a new one every time we want to query the remote files so we don't need to generate 
         * a whole bunch of instances just in case.  Once we get the remote file reader, we can enumerate over them
         * with GetFiles...this will enumerate through all files in the date range requested, pull the file into a stream, then close that stream and then
         * go on to the next file.  
         * 
         * Then, for each of those files, we read all of the records, which gives use an entire file at a time, which we 
         * snapshot and put into your list.... and then once all of the data is in you list, we write it to the connected collector Pi System.
         */
        protected void GetSourceStaticData(Range<DateTime> curRange, IList<Guid> configuredIds, Action<int> updateProgress)
        {
            // Reads every static file of the chunk once, for all measurement ids together, unless
            // BackFillProgressMap already holds the static marker. Series from each record are
            // matched against backFillData with ==. A new series has its points clipped to the
            // chunk and is added; for an existing one, the clipped points are passed to Append on
            // its points. Unlike waveforms, the query starts at the chunk start and the write is
            // forced.
            if (FileDataRetrieval.IsNotNull())
            {
                IList<TimeSeriesData> backFillData = new List<TimeSeriesData>();
                try
                {
                    IList<Guid> backFillIds;
                    // Guid.Empty in the Static list marks that all static data of this chunk has
                    // been written.
                    if (!BackFillProgressMap.TryGetValue(CrashFileTypes.Static, out backFillIds) || !backFillIds.Contains(Guid.Empty))
                    {
                        foreach (var file in FileDataRetrieval.GetFiles(CrashFileTypes.Static, Guid.Empty, curRange.Start, curRange.End))
                        {

                            if (CancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
                            //Use the static factory extension to create a reader from that file...
                            IArchiveReader testReader = new ArchiveReaderCreator().Create(file.RelativeFileName, s =>
                            {
                                file.FileContent.Position = 0;

                                return file.FileContent;
                            }, String.Empty);
                            var count = 0;
                            foreach (var recordSeq in testReader.GetRecords(configuredIds, curRange.Start, curRange.End,
                                false)) //This returns a series of snapshots which are one after the other in time.  This makes many of them, not just one
                            {
                                if (CancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                var dynamicData = new List<TimeSeriesData>();
                                var lastSnapShotData = new List<TimeSeriesData>();

                                // Fresh lists per record sequence, merged below into backFillData.
                                ProcessSnapshot(recordSeq, DateTime.Now, curRange.End, count++, dynamicData, lastSnapShotData);

                                foreach (var tsd in dynamicData)
                                {
                                    var originalTsd = backFillData.FirstOrDefault(x => x == tsd);
                                    if (originalTsd.IsNotNull())
                                    {
                                        var points = originalTsd.Points;
                                        var newPoints = tsd.Points;
                                        points.Append(newPoints.Where(pt => pt.TimeValue >= curRange.Start && pt.TimeValue <= curRange.End));
                                    }
                                    else
                                    {
                                        tsd.Points = tsd.Points.Where(pt => pt.TimeValue >= curRange.Start && pt.TimeValue <= curRange.End).ToList();
                                        backFillData.Add(tsd);
                                    }
                                }

                                foreach (var tsd in lastSnapShotData)
                                {
                                    var originalTsd = backFillData.FirstOrDefault(x => x == tsd);
                                    if (originalTsd.IsNotNull())
                                    {
                                        var points = originalTsd.Points;
                                        var newPoints = tsd.Points;
                                        points.Append(newPoints.Where(pt => pt.TimeValue >= curRange.Start && pt.TimeValue <= curRange.End));
                                    }
                                    else
                                    {
                                        tsd.Points = tsd.Points.Where(pt => pt.TimeValue >= curRange.Start && pt.TimeValue <= curRange.End).ToList();
                                        backFillData.Add(tsd);
                                    }
                                }
                            }

                        }


                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get static data files from remote rack");
                    // Read failures propagate to BackFillStateMachine, which sets CollectorError;
                    // nothing is marked done.
                    throw;
                }

                // On a retry where static data is already marked, backFillData stays empty,
                // WriteBackFillData writes nothing and progress still advances.
                if (!CancellationToken.IsCancellationRequested)
                {
                    WriteBackFillData(curRange, backFillData, "static data", true);
                    updateProgress(configuredIds.Count);
                    // Marked done only after the write went through, so a retry of this range
                    // reads the static data again otherwise.
                    if (!IsInError)
                    {
                        BackFillProgressMap[CrashFileTypes.Static] = new List<Guid>() { Guid.Empty };
                    }
                }

                
            }
        }

        /// <summary>
        /// Reads every event file of the chunk for the Guid.Empty id and collects all resulting
        /// series across files, then writes them once, unforced. Guid.Empty in the Event list of
        /// BackFillProgressMap marks this chunk's events as written. It is added only when no write
        /// error is set and nothing was cancelled.
        /// </summary>
        protected void GetSourceEventData(Range<DateTime> curRange, Action<int> updateProgress)
        {
            if (FileDataRetrieval.IsNotNull())
            {
                IList<Guid> backFilledEventIds;
                if (!BackFillProgressMap.TryGetValue(CrashFileTypes.Event, out backFilledEventIds))
                {
                    backFilledEventIds = new List<Guid>();
                    BackFillProgressMap[CrashFileTypes.Event] = backFilledEventIds;
                }

                if (!backFilledEventIds.Contains(Guid.Empty))
                {
                    var snapshotList = new List<TimeSeriesData>();
                    var datapointList = new List<TimeSeriesData>();
                    // count keeps rising across files, giving each record sequence its own index
                    // for ProcessSnapshot.
                    int count = 0;
                    try
                    {
                        foreach (var file in FileDataRetrieval.GetFiles(CrashFileTypes.Event, Guid.Empty, curRange.Start, curRange.End))
                        {
                            if (CancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            //Use the static factory extension to create a reader from that file...
                            IArchiveReader testReader = new ArchiveReaderCreator().Create(file.RelativeFileName, s =>
                            {
                                file.FileContent.Position = 0;
                                return file.FileContent;
                            }, String.Empty);
                            var guidList = new List<Guid> { Guid.Empty };
                            foreach (var recordSeq in testReader.GetRecords(guidList, curRange.Start, curRange.End,
                                false)) //This returns a series of snapshots 
                            {
                                if (CancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                ProcessSnapshot(recordSeq, DateTime.Now, curRange.End, count++, datapointList, snapshotList);
                            }

                           
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to get event files from remote rack");
                        throw;
                    }

                    if (!CancellationToken.IsCancellationRequested)
                    {
                        var allBackFillData = snapshotList.Append(datapointList);
                        WriteBackFillData(curRange, allBackFillData, "event data", false);
                        updateProgress(1);
                    }

                    // Marked done only when the write went through, so a retry of this range
                    // reads the events again otherwise.
                    if (!CancellationToken.IsCancellationRequested && !IsInError)
                    {
                        backFilledEventIds.Add(Guid.Empty);
                    }
                }
            }
        }


        #endregion

        #region Stop Back Filling


        /// <summary>
        /// Reset, Start, Stop and Configure each stop the backfill poller first and then run the
        /// base logic.
        /// </summary>
        protected override void ResetInner()
        {
            StopBackFilling();
            base.ResetInner();
        }

        protected override void StartInner()
        {
            StopBackFilling();
            base.StartInner();
        }

        protected override void StopInner()
        {
            StopBackFilling();
            base.StopInner();
        }

        protected override void ConfigureInner()
        {
            StopBackFilling();
            base.ConfigureInner();
        }

        /// <summary>
        /// Does nothing when no poller runs. Otherwise it cancels the token, which the read and
        /// write loops check between steps, ends the poller loop and clears BackFillPoller, so
        /// ProcessDataInner can start a new poller with a fresh token. The queue and progress map
        /// are left as they are.
        /// </summary>
        private void StopBackFilling()
        {
            if (BackFillPoller.IsNotNull())
            {
                Log.AtInfo("Stopping Back fill: " + BackFillName);
                CancellationToken.Cancel();

                BackFillPoller.EndLoop(BackFillStateMachine);
                BackFillPoller = null;
            }
        }

        #endregion
    }
}
