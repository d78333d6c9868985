/*
 * Tracks, for each rack asset, the UTC time ranges in which the rack was collecting. The ranges
 * come from the recorded values of the rack's default AF attribute: a good value above zero opens
 * a range, and a bad or non-positive value closes it. LoadAllRanges fills the ranges in the
 * background over a 730-day window. After that, the poller started by Start keeps extending each
 * rack from its stored startup time to the server's current time. The three per-rack dictionaries
 * and the base class's ValidRackDataRanges are shared under _lock. GetCollectionRanges answers in
 * local time: it adds the open period of a collecting rack and intersects the result with job
 * ranges.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Stored ranges are kept in UTC. DateTime.MinValue and DateTime.MaxValue serve as unbounded
    /// ends and are never converted to local time.
    /// </summary>
    public class AFCollectionRangeService : CollectionRangeServiceBase
    {

        private readonly IAFPIWrapper piWrapper;
        /// <summary>
        /// May be null, in which case Start sets up no polling.
        /// </summary>
        private readonly IPoller rackStatusPoller;
        /// <summary>
        /// May be null; GetCollectionRanges then uses the whole requested range as the only job
        /// range.
        /// </summary>
        private readonly IJobService jobService;
        /// <summary>
        /// Holds the UTC start of each rack's current collecting period.
        /// UpdateCollectionRangesForRack polls only racks that have an entry here, querying from
        /// this time to the server's now.
        /// </summary>
        private readonly IDictionary<Guid, DateTime> rackCurrentStartupTime = new Dictionary<Guid, DateTime>();

        /// <summary>
        /// Holds the last recorded value per rack, or the -1 value built by GetIsStale once the
        /// rack's data has gone stale. IsCollecting reads only this map.
        /// </summary>
        private readonly IDictionary<Guid, AFValue> rackLastKnownValue = new Dictionary<Guid, AFValue>();
        /// <summary>
        /// Days of history queried by LoadAllRanges. UpdateRackValidRanges compares the first value
        /// against 729 days to tell whether the data reaches back to the start of this window.
        /// </summary>
        private const int QueryDurationInDays_Final = 730;
        /// <summary>
        /// Gates the poller. It is set only after the initial background load finishes and is
        /// cleared when a per-rack update throws, so polling pauses until LoadAllRanges sets it
        /// again.
        /// </summary>
        private bool initialRangesCompleted;
        
        public AFCollectionRangeService([NotNull] IAFProvider afAssetProvider, IProviderEvents afAssetProviderEvents, IAFPIWrapper piWrapper, IPoller poller, IJobService jobService)
            : base(afAssetProvider, afAssetProviderEvents)
        {
            this.piWrapper = piWrapper;
            rackStatusPoller = poller;
            this.jobService = jobService;
            initialRangesCompleted = false;
        }

        
        /// <summary>
        /// Runs the initial query off the calling thread, so this returns before any ranges exist;
        /// UpdateCollectionRanges does nothing until the background work sets
        /// initialRangesCompleted.
        /// </summary>
        protected override void LoadAllRanges()
        {
            var nowUtc = Provider.GetServerTimeUniversal();
            // The window uses the server's clock: if the server reports time T, the window runs
            // from T minus 730 days to T.
            var daysAgoUtc = nowUtc.Subtract(new TimeSpan(QueryDurationInDays_Final, 0, 0, 0));
            var currentTimeRangeUtc = new Range<DateTime>(daysAgoUtc, nowUtc);

            Task.Factory.StartAction(() =>
            {
                UpdateStartupDataForRacks(currentTimeRangeUtc);
                // This is set even when UpdateStartupDataForRacks caught an error and cleared the
                // maps. Later polls then find no startup times and do nothing.
                initialRangesCompleted = true;
            });
        }
        
        /// <summary>
        /// Poller callback; exceptions are logged here and do not propagate to the poller.
        /// </summary>
        private void UpdateCollectionRanges()
        {
            try
            {
                // Skips the whole pass while the provider is inactive, or while the initial load
                // has not finished or has been suppressed.
                if (!Provider.IsActive() || !initialRangesCompleted)
                    return;

                // The rack ids are taken as a list before any per-rack query runs.
                var rackElements = Provider.GetGuids(in Guid<IAsset>.Empty, NormevexAFElementType.Rack).ToList();
                rackElements.Each(UpdateCollectionRangesForRack);
            }
            catch (PIConnectionException e)
            {
                // The localized message format receives the server name and the status code from
                // the exception.
                var message = string.Format(StringTable.Get("PiConnectionError"), e.Server.Name, e.StatusCode);
                e.Log(message);
            }
            catch (Exception e)
            {
                e.Log("AFCollectionRangeService::UpdateCollectionRangesForRacks::Exception occurred");
            }
        }

        /// <summary>
        /// Extends one rack's ranges from its stored startup time to the current server time; racks
        /// with no startup time are skipped.
        /// </summary>
        private void UpdateCollectionRangesForRack(Guid<IAsset> rackElement)
        {
            try
            {
                // UpdateRackValidRanges takes _lock again while this lock is held. A C# lock is
                // reentrant on the same thread, so the nested lock succeeds, and the PI query runs
                // with the lock held.
                lock (_lock)
                {
                    DateTime rackStartupTime;
                    if (rackCurrentStartupTime.TryGetValue(rackElement, out rackStartupTime))
                    {
                        var endTimeUtc = Provider.GetServerTimeUniversal();

                        UpdateRackValidRanges(new Range<DateTime>(rackStartupTime, endTimeUtc), rackElement);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to get valid collection ranges");
                Log.AtError("Suppressing AF collection region service until next connection.");
                // One rack's failure disables every later polling pass for all racks until
                // initialRangesCompleted is set again.
                initialRangesCompleted = false;
            }
        }

        /// <summary>
        /// Initial load: for each rack it queries the full window, then raises
        /// CollectionRangeIntervalChanged, then marks the rack initialized, in that order.
        /// </summary>
        private void UpdateStartupDataForRacks([NotNull]Range<DateTime> currentTimeRangeUtc)
        {
            try
            {
                var rackElements = Provider.GetGuids(in Guid<IAsset>.Empty, NormevexAFElementType.Rack);
                rackElements.Each(rackElement =>
                {
                    UpdateRackValidRanges(currentTimeRangeUtc, rackElement);
                    // Listeners receive the window converted to local time, while the stored
                    // ranges stay in UTC.
                    CollectionRangeIntervalChanged(rackElement, Range<DateTime>.Create(currentTimeRangeUtc.Start.ToLocalTime(), currentTimeRangeUtc.End.ToLocalTime()));
                    Initialized(rackElement);
                });
            }
            catch (PIConnectionException e)
            {
                // A failure in any rack discards the state of every rack, including racks already
                // loaded earlier in this pass.
                lock (_lock)
                {
                    ValidRackDataRanges.Clear();
                    rackCurrentStartupTime.Clear();
                    rackLastKnownValue.Clear();
                }
                var message = string.Format(StringTable.Get("PiConnectionError"), e.Server.Name, e.StatusCode);
                e.Log(message);
            }
            catch (Exception e)
            {
                lock (_lock)
                {
                    ValidRackDataRanges.Clear();
                    rackCurrentStartupTime.Clear();
                    rackLastKnownValue.Clear();
                }
                e.Log("AFCollectionRangeService::GetStartupDataForRacks::Exception occurred");
            }
        }

        /// <summary>
        /// Returns a value of -1 stamped at the moment the last value became stale. It returns null
        /// when the element is missing, when the point has no compmax attribute, or when the value
        /// is recent enough. Data counts as stale when the last value is older than twice compmax
        /// seconds. Example: compmax 600 gives a 1200-second threshold, so a last value 30 minutes
        /// old is stale and the result is stamped 20 minutes after it.
        /// </summary>
        [CanBeNull]
        private AFValue GetIsStale(in Guid<IAsset> rackElementId, [NotNull] AFValue lastKnownValue)
        {
            var rack = ((IAFProvider)Provider).GetAFElement(rackElementId);
            if (rack == null)
                return null;

            // Loads compmax onto the point so that GetAttribute below can read it.
            rack.DefaultAttribute.PIPoint.LoadAttributes( new [] { "compmax" });
            var compMax = rack.DefaultAttribute.PIPoint.GetAttribute("compmax");
            AFValue result = null;
            
            if (compMax != null)
            {
                // Convert.ToInt32 throws for a value it cannot convert; the caller's outer catch
                // logs that.
                var timeSpan = new TimeSpan(0, 0, Convert.ToInt32(compMax) * 2);

                // Compares against the local machine's UTC clock, whereas the rest of the service
                // reads the server time.
                if (lastKnownValue.Timestamp.UtcTime < DateTime.UtcNow.Subtract(timeSpan))
                {
                    result = new AFValue(-1, new DateTime(lastKnownValue.Timestamp.Ticks() + timeSpan.Ticks, DateTimeKind.Utc));
                }
            }

            return result;
        }

        /// <summary>
        /// Refreshes one rack's stored ranges from recorded values over currentTimeRangeUtc and
        /// records its startup time. It queries PI only when the rack has no stored list or an
        /// empty list, or when the request reaches before the first stored start or past the last
        /// stored end. Example: with stored [1,5] and [10,12], a request of 3 to 20 needs an update
        /// because 20 is after 12, while 3 to 11 does not.
        /// </summary>
        private void UpdateRackValidRanges([NotNull] Range<DateTime> currentTimeRangeUtc, in Guid<IAsset> rackElement)
        {
            try
            {
                var requiresUpdate = false;

                lock (_lock)
                {
                    if (ValidRackDataRanges.TryGetValue(rackElement, out var ranges))
                    {
                        // A rack with an empty list is always re-queried.
                        requiresUpdate = ranges.Count == 0;
                        if (ranges.Count > 0)
                        {
                            var startTime = ranges[0].Start;
                            var endTime = ranges[ranges.Count - 1].End;
                            requiresUpdate = currentTimeRangeUtc.Start < startTime || currentTimeRangeUtc.End > endTime;
                        }
                    }
                    else
                    {
                        requiresUpdate = true;
                    }
                }
                
                if (!requiresUpdate)
                {
                    return;
                }

                // The startup time defaults to the request start and is replaced by any stored
                // one. It is written back at the end unless it is DateTime.MinValue.
                var rackCurrentStartupTimeUtc = currentTimeRangeUtc.Start;

                lock (_lock)
                {
                    if (rackCurrentStartupTime.TryGetValue(rackElement, out var value))
                    {
                        rackCurrentStartupTimeUtc = value;
                    }
                }
                
                // For a missing element nothing is stored, so an unknown rack gets no list and is
                // re-queried on every call.
                var rack = ((IAFProvider)Provider).GetAFElement(rackElement);
                if (rack == null)
                {
                    return;
                }

                IList<AFValue> rackStartupTimes = null;
                var newRanges = new List<Range<DateTime>>();
                // The query runs inside the callback passed to Log.It. A failure is logged and
                // leaves rackStartupTimes null, so no ranges are built, yet an empty list and the
                // startup time are still stored for a new rack.
                Log.It(LogAt.Debug, $"AFCollectionRangeService::PIWrapper::RecordedValues::{rack.DefaultAttribute.GetPath()}::Range ({currentTimeRangeUtc.Start} - {currentTimeRangeUtc.End})::MaxValues ({0})", () =>
                {
                    try
                    {
                        rackStartupTimes = piWrapper.RecordedValues(rack.DefaultAttribute, new OSIsoft.AF.Time.AFTimeRange(currentTimeRangeUtc.Start, currentTimeRangeUtc.End));
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to GetRackValidRanges (PiWrapper.RecordedValues)");
                    }
                });

                if (rackStartupTimes != null && rackStartupTimes.Count > 0)
                {
                    lock (_lock)
                    {
                        var largestPeriod = new TimeSpan(729, 0, 0, 0);
                        var nowUtc = Provider.GetServerTimeUniversal();

                        // True when the first value is more than 729 days older than now, meaning
                        // the query reached close to the start of the 730-day window; the earliest
                        // range then gets an open start further below.
                        var isFirstQueryTime = rackStartupTimes[0].Timestamp.UtcTime < nowUtc - largestPeriod;

                        // Despite its name, this holds the start time of the most recently opened
                        // period and keeps it after that period closes; DateTime.MaxValue means no
                        // period ever opened.
                        var endTimeUtc = DateTime.MaxValue;
                        var period = false;

                        foreach (var afValue in rackStartupTimes)
                        {
                            try
                            {
                                var time = afValue.Timestamp.UtcTime;

                                // Example: 0 at t1, 1 at t2, 1 at t3, 0 at t4 and 1 at t5 give the
                                // closed range t2 to t4 and leave a period open from t5. Repeated
                                // positive values do not restart an open period.
                                if (period == false)
                                {
                                    if (afValue.IsGood && afValue.ToDouble() > 0)
                                    {
                                        period = true;
                                        endTimeUtc = time;
                                    }
                                }
                                else if (!afValue.IsGood || afValue.ToDouble() <= 0)
                                {
                                    newRanges.Add(new Range<DateTime>(endTimeUtc, time));
                                    period = false;
                                }
                            }
                            catch (Exception e)
                            {
                                // A value that fails to convert is logged and skipped without
                                // changing whether a period is open.
                                e.Log("AFCollectionRangeService::Failed to convert data.");
                            }
                        }

                        //if last value is stale and value is 1 then add stale portion
                        var lastValue = rackStartupTimes[rackStartupTimes.Count - 1];
                        
                        // Stored before the stale check so that a fresh last value drives
                        // IsCollecting; a stale one is overwritten just below.
                        rackLastKnownValue[rackElement] = lastValue;

                        var newStaleValue = GetIsStale(rackElement, lastValue);
                        
                        if (newStaleValue != null)
                        {
                            //calculate new stale time
                            var isStaleTime = newStaleValue.Timestamp.ToUniversalTime();
                            // The stale tail is added only while a period is still open and began
                            // before the stale time. A collecting rack whose data stopped thus
                            // gets a range that ends where staleness began.
                            if (endTimeUtc < isStaleTime && period)
                            {
                                newRanges.Add(new Range<DateTime>(endTimeUtc, isStaleTime));
                            }

                            // The -1 marker makes IsCollecting false for this rack, and the
                            // startup time is left unchanged in this branch.
                            rackLastKnownValue[rackElement] = newStaleValue;
                        }
                        else
                        {
                            // When fresh, the start of the open period, or the last value's time if
                            // no period opened, becomes the startup time for the next poll.
                            rackCurrentStartupTimeUtc = endTimeUtc != DateTime.MaxValue ? endTimeUtc : lastValue.Timestamp.UtcTime;
                        }

                        // Widens the first range's start to DateTime.MinValue, so data from before
                        // the queried window counts as collected. Only closed and stale ranges are
                        // in newRanges; GetCollectionRanges supplies a fresh open period at query
                        // time from the startup time.
                        if (isFirstQueryTime && newRanges.Count > 0)
                        {
                            var first = newRanges.First();

                            var newFirstRange = new Range<DateTime>(DateTime.MinValue, first.End);
                            newRanges.RemoveAt(0);
                            newRanges.Insert(0, newFirstRange);

                        }
                    }
                }
                
                lock (_lock)
                {
                    // An existing list is only extended forward. A new range is appended only if
                    // it starts after the end of the last range kept, so the list stays in start
                    // order. Example: a list ending at 10 with new ranges [8,12] and [13,15] keeps
                    // only [13,15].
                    if (ValidRackDataRanges.TryGetValue(rackElement, out var validDataRanges))
                    {
                        DateTime endTime = validDataRanges.Count > 0 ? validDataRanges[ValidRackDataRanges[rackElement].Count - 1].End : DateTime.MinValue;

                        //add unique ranges in sorted order
                        foreach (var range in newRanges)
                        {
                            if (range.Start > endTime)
                            {
                                ValidRackDataRanges[rackElement].Add(range);
                                endTime = range.End;
                            }
                        }
                    }
                    else
                    {
                        // A rack seen for the first time takes the new ranges as its list. That
                        // list may be empty, which forces a re-query on the next call.
                        ValidRackDataRanges[rackElement] = newRanges.Distinct().ToList();
                    }

                    if (rackCurrentStartupTimeUtc != DateTime.MinValue)
                    {
                        rackCurrentStartupTime[rackElement] = rackCurrentStartupTimeUtc;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFCollectionRangeService::GetStartupDataForRacks failed for " + Provider.GetName(rackElement));
            }
        }
        
        
        /// <summary>
        /// The base start runs first, then UpdateCollectionRanges is handed to the poller. With no
        /// poller, ranges are loaded but not extended by polling.
        /// </summary>
        public override void Start()
        {
            base.Start();
            rackStatusPoller?.Loop(UpdateCollectionRanges);
        }
        

        /// <summary>
        /// Drops all cached state for one rack and rebuilds it from the last year of recorded
        /// values. Because the list is removed, UpdateRackValidRanges always queries, and the
        /// startup time falls back to the start of that year.
        /// </summary>
        public override void Reset(in Guid<IAsset> rackId)
        {
            rackLastKnownValue.Remove(rackId);
            rackCurrentStartupTime.Remove(rackId);
            ValidRackDataRanges.Remove(rackId);
            
            var endTimeUtc = Provider.GetServerTimeUniversal();
            UpdateRackValidRanges(new Range<DateTime>(endTimeUtc.AddYears(-1), endTimeUtc), rackId);
        }


        /// <summary>
        /// Merges externally supplied ranges, converted to UTC, into a rack's stored list one at a
        /// time; nothing happens for a rack with no stored list. Each range is compared with the
        /// first stored range that starts at or after it. The outcome is one of three: insert
        /// before it, absorb and merge, or extend to that range's end. Any other relation, such as
        /// the same start with an end inside the found range, leaves the list unchanged.
        /// </summary>
        public override void SetCollectionRanges(in Guid<IAsset> rackId, IList<Range<DateTime>> collectionRanges)
        {
            //Note this is a temp fix because the collection ranges that are claimed to be collecting and being updated 
            //aren't updating the valid ranges appropriately and thus when AF is queried it is not known what
            //data to take or not.
            lock (_lock)
            {
                if (ValidRackDataRanges.TryGetValue(rackId, out var validRackCollectionRangeList))
                {
                    foreach (var range in collectionRanges)
                    {
                        var curCollRangeStartUtc = range.Start.ToUniversalTime();
                        var curCollRangeEndUtc = range.End.ToUniversalTime();

                        // The index of this match becomes the insert position for the new range.
                        var validRange = validRackCollectionRangeList.FirstOrDefault(rng => rng.Start >= curCollRangeStartUtc);

                        if (validRange != null)
                        {
                            //compare the data sets to see if we have the repeat. If we do then do nothing.
                            var pos = validRackCollectionRangeList.IndexOf(validRange);
                            
                            if (curCollRangeEndUtc < validRange.Start)
                            {
                                //insert record because it happens before
                                validRackCollectionRangeList.Insert(pos,
                                    new Range<DateTime>(curCollRangeStartUtc, curCollRangeEndUtc));
                                Log.AtInfo("Update AF Collection range (insert) Position: " + pos + " of: " + validRackCollectionRangeList.Count + " Inserted range: " + curCollRangeStartUtc +  "-" + curCollRangeEndUtc + " Before range: " + validRange.Start + "-" + validRange.End);
                            }
                            else if (curCollRangeStartUtc <= validRange.Start && curCollRangeEndUtc > validRange.End)
                            {
                                //replace range because it subsumes the entire range
                                validRackCollectionRangeList.RemoveAt(pos);

                                // Example: stored [2,4], [5,7] and [9,12] with new [1,10]. [2,4]
                                // is found and removed, and [5,7] ends before 10 and is removed.
                                // [9,12] starts before 10 but reaches past it, so it is removed
                                // and the inserted range becomes [1,12].
                                var endingRange = curCollRangeEndUtc;

                                // Removes the later stored ranges that start before the new end,
                                // merging the last one that reaches past it.
                                while (pos < validRackCollectionRangeList.Count && validRackCollectionRangeList[pos].Start < curCollRangeEndUtc)
                                {
                                    if (validRackCollectionRangeList[pos].End < curCollRangeEndUtc)
                                    {
                                        validRackCollectionRangeList.RemoveAt(pos);
                                    }
                                    else
                                    {
                                        endingRange = validRackCollectionRangeList[pos].End;
                                        validRackCollectionRangeList.RemoveAt(pos);
                                        break;
                                    }
                                }


                                validRackCollectionRangeList.Insert(pos, new Range<DateTime>(curCollRangeStartUtc, endingRange));
                                Log.AtInfo("Update AF Collection range (replace)  Position: " + pos + " of: " + validRackCollectionRangeList.Count + " Inserted range: " + curCollRangeStartUtc + "-" + endingRange + " Removed range: " + validRange.Start + "-" + validRange.End);

                            }
                            else if (curCollRangeStartUtc < validRange.Start && curCollRangeEndUtc < validRange.End)
                            {
                                //replace overlapping portion with data that is already there
                                var newRange = new Range<DateTime>(curCollRangeStartUtc, validRange.End);
                                // Example: stored [5,9] with new [3,7] becomes [3,9].
                                validRackCollectionRangeList.RemoveAt(pos);
                                validRackCollectionRangeList.Insert(pos, newRange);
                                Log.AtInfo("Update AF Collection range (overlap)  Position: " + pos + " of: " + validRackCollectionRangeList.Count + " Inserted range: " + curCollRangeStartUtc + "-" + validRange.End + " Removed range: " + validRange.Start + "-" + validRange.End);
                            }
                        }
                        else
                        {
                            //if last record is before the collection range then append this data
                            var last = validRackCollectionRangeList.LastOrDefault();

                            // No stored range starts at or after the new start here. Example: last
                            // stored [5,9] with new [8,15] becomes [5,15], while new [11,15] is
                            // appended as a separate entry.
                            if (last != null && curCollRangeStartUtc <= last.End)
                            {
                                var newRange = new Range<DateTime>(last.Start, curCollRangeEndUtc);
                                validRackCollectionRangeList.RemoveAt(validRackCollectionRangeList.Count - 1);
                                validRackCollectionRangeList.Add(newRange);
                                Log.AtInfo("Update AF Collection range (append)  Count: " + validRackCollectionRangeList.Count + " Added range: " + newRange.Start + "-" + newRange.End);
                            }
                            else
                            {
                                validRackCollectionRangeList.Add(new Range<DateTime>(curCollRangeStartUtc, curCollRangeEndUtc));
                                Log.AtInfo("Update AF Collection range (adding)  Count: " + validRackCollectionRangeList.Count + " Added range: " + curCollRangeStartUtc + "-" + curCollRangeEndUtc);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns, in local time, the parts of the requested range in which the rack was
        /// collecting and a job of the element's parent applies. The whole requested range comes
        /// back when collection ranges are ignored or the rack has no stored list.
        /// </summary>
        public override IList<Range<DateTime>> GetCollectionRanges(in Guid<IAsset> rackId, in Guid<IAsset> elementId, Range<DateTime> collectionTimeRange)
        {
            //Convert the requested time to local
            var startTime = collectionTimeRange.Start == DateTime.MinValue ? DateTime.MinValue : collectionTimeRange.Start.ToLocalTime();
            var endTime = collectionTimeRange.End == DateTime.MaxValue ? DateTime.MaxValue : collectionTimeRange.End.ToLocalTime();

            // Default answer: the requested range itself, kept when no collection range exists for
            // the rack.
            var result = new List<Range<DateTime>>{new Range<DateTime>(startTime, endTime)};

            if (IgnoreCollectionRanges)
            {
                return result;
            }
            
            lock (_lock)
            {
                if (!ValidRackDataRanges.TryGetValue(rackId, out var errorRanges))
                {
                    return result;
                }
                try
                {
                    // ToList copies the stored list, so the edits below never change
                    // ValidRackDataRanges.
                    var collectionRangesLocal = errorRanges.ToList().ConvertAll(r =>
                    {
                        var s = r.Start == DateTime.MinValue ? DateTime.MinValue : r.Start.ToLocalTime();
                        var e = r.End == DateTime.MaxValue ? DateTime.MaxValue : r.End.ToLocalTime();
                        
                        return Range<DateTime>.Create(s, e);
                    });

                    // For a collecting rack, the open period is added as a range from its startup
                    // time to DateTime.MaxValue. Stored ranges starting at or after the startup
                    // time are dropped, and if the last remaining one reaches the startup time it
                    // is extended instead. Example: stored [1,4] and [6,8] with startup 3 become
                    // [1,MaxValue]; with startup 5, [6,8] is dropped and [5,MaxValue] is added.
                    if (IsCollecting(rackId))
                    {
                        //If currently collecting then we need to update for current period
                        var startupTimeLocal = GetStartupTime(rackId).ToLocalTime();
                        var endTimeLocal = DateTime.MaxValue;

                        if (startupTimeLocal < endTimeLocal)
                        {
                            var hotRanges = collectionRangesLocal.Where(rng => rng.Start >= startupTimeLocal).ToList();

                            if (hotRanges.Any())
                            {
                                hotRanges.Each(rng => collectionRangesLocal.Remove(rng));
                            }

                            //adjust end time
                            var lastRange = collectionRangesLocal.LastOrDefault();
                            if (lastRange != null && startupTimeLocal <= lastRange.End)
                            {
                                collectionRangesLocal.RemoveAt(collectionRangesLocal.Count - 1);
                                collectionRangesLocal.Add(Range<DateTime>.Create(lastRange.Start, endTimeLocal));
                                Log.AtDebug("Modifying collecting end range: " + lastRange.Start + " to " + endTimeLocal);

                            }
                            else
                            {
                                collectionRangesLocal.Add(Range<DateTime>.Create(startupTimeLocal, endTimeLocal));
                                Log.AtDebug("Adding collecting end range: " + startupTimeLocal + " to " + endTimeLocal);
                            }
                        }
                                                
                    }
                    else
                    {
                        if (rackLastKnownValue.TryGetValue(rackId, out var lastValue) &&
                            lastValue != null && lastValue.IsGood && lastValue.ToInt() > 0)
                        {
                            //If previously collecting, but the value is 1 then the record is stale.
                            var startupTimeUtc = GetStartupTime(rackId).ToUniversalTime();
                            var endTimeUtc = Provider.GetServerTimeUniversal();

                            if (startupTimeUtc < endTimeUtc)
                            {
                                var staleRange = Range<DateTime>.Create(startupTimeUtc.ToLocalTime(), endTimeUtc.ToLocalTime());
                                collectionRangesLocal.Add(staleRange);

                                Log.AtInfo("Adding end stale range");
                            }
                        }
                    }




                    // With no job service, or when it reports neither ranges nor jobs, the
                    // requested range is the only job range, so collection ranges are simply
                    // clipped to the request.
                    var validJobRanges = new List<Range<DateTime>>{new Range<DateTime>(startTime, endTime)};

                    if (jobService != null)
                    {
                        var jobParentContainerId = Provider.GetParent(elementId);

                        // The job service receives the original requested range, not the
                        // local-time copy.
                        var jobRanges = jobService.GetJobRanges(jobParentContainerId, collectionTimeRange);

                        // A container that has jobs but returns an empty range list yields no job
                        // ranges. Nothing is then appended, and the result is empty whenever
                        // collection ranges exist.
                        if (jobRanges != null && jobRanges.Count > 0 || jobService.HasJobs(jobParentContainerId))
                        {
                            validJobRanges = jobRanges.ToList().ConvertAll(rng =>
                            {
                                var s = rng.Start == DateTime.MinValue ? DateTime.MinValue : rng.Start.ToLocalTime();
                                var e = rng.End == DateTime.MaxValue ? DateTime.MaxValue : rng.End.ToLocalTime();

                                Log.AtInfo("Adding job range: " + s + " to " + e);

                                return new Range<DateTime>(s, e);
                            });
                        }
                    }

                    //If we have new ranges then remove anything in old list because requested period within data range.
                    if (collectionRangesLocal.Any())
                    {
                        // The default whole-range answer is dropped once any collection range
                        // exists, so the result holds only the intersections built below.
                        result.Clear();
                    }
                    
                    //cross match with the valid job ranges meaning find any valid collecting range that has a job range.
                    foreach (var validJobRangeLocal in validJobRanges)
                    {
                        // A collection range is kept when its start or end falls inside the job
                        // range or when it covers the job range, which together means the two
                        // overlap, touching ends included.
                        var validCollectionRanges = collectionRangesLocal.Where(cr => (cr.End >= validJobRangeLocal.Start && cr.End <= validJobRangeLocal.End)  
                                                    ||(cr.Start >= validJobRangeLocal.Start && cr.Start <= validJobRangeLocal.End)
                                                    || (cr.Start <= validJobRangeLocal.Start && cr.End >= validJobRangeLocal.End)).ToList();

                        // Only the first and last matches are clipped to the job range. Example:
                        // job 8 to 17 with collection ranges [6,9] and [12,20] gives [8,9] and
                        // [12,17].
                        if (validCollectionRanges.Count > 0)
                        {
                            //adjust first range if is before the start time
                            if (validCollectionRanges[0].Start < validJobRangeLocal.Start)
                            {
                                var updatedFirstRange = Range<DateTime>.Create(validJobRangeLocal.Start, validCollectionRanges[0].End);
                                validCollectionRanges[0] = updatedFirstRange;
                            }
                            //adjust last range if after the end time
                            if (validCollectionRanges[validCollectionRanges.Count-1].End > validJobRangeLocal.End)
                            {
                                var updatedLastRange = Range<DateTime>.Create(validCollectionRanges[validCollectionRanges.Count-1].Start, validJobRangeLocal.End);
                                validCollectionRanges[validCollectionRanges.Count - 1] = updatedLastRange;
                            }
                        }




                        result.Append(validCollectionRanges);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("AFCollectionRangeService::GetCollectionRanges::Exception occurred");
                }
            }
            return result;
        }
        
        /// <summary>
        /// Returns the stored startup time in local time only while the rack is collecting. When
        /// the rack is not collecting, has no stored time, or an error occurs, it returns
        /// DateTime.MaxValue.
        /// </summary>
        public override DateTime GetStartupTime(in Guid<IAsset> rackObject)
        {
            var startupTimeLocal = DateTime.MaxValue;
            
            try
            {
                if (IsCollecting(rackObject))
                {
                    lock (_lock)
                    {
                        if (rackCurrentStartupTime.TryGetValue(rackObject, out var value))
                        {
                            startupTimeLocal = value.ToLocalTime();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFCollectionRangeService::GetStartupTime::Exception occurred");
            }

            return startupTimeLocal;
        }
        
        /// <summary>
        /// Collecting means the last known value exists, is good and converts to an integer above
        /// zero. The -1 stale marker, a missing entry and a logged error all give false.
        /// </summary>
        public override bool IsCollecting(in Guid<IAsset> rackObject)
        {
            var isCollecting = false;
            try
            {
                lock (_lock)
                {
                    if (rackLastKnownValue.TryGetValue(rackObject, out var value))
                    {
                        isCollecting = value != null && value.IsGood && value.ToInt() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFCollectionRangeService::IsCollecting::Exception occurred");
            }
            
            return isCollecting;
        }
        
    }

}
