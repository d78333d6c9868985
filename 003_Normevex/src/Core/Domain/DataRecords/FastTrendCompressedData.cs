/*
 * Keeps a run of timestamped samples in compact form and serves them back as NormevexValue points.
 * Add is the way values come in. It fixes TimestampBase from the first value and stores each later
 * time as a tick offset from it. It drops exact repeats and out-of-order times, and it records a
 * status only where the status changes, together with the sample index where that status begins.
 * With a file time helper, values past the current file interval go to a new record with the same
 * Id. GetAll, GetRecordedValues and GetPlotValues replay the status runs alongside the samples,
 * and GetValueAtTime finds a query time's neighbours through FastTrendData.FindPreviousNext over
 * GetAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using PointInterpolater = Normevex.Core.Client.Helpers.PointInterpolater;

namespace Normevex.Core.Domain.DataRecords
{
    /// <summary>
    /// DataList and TickOffsetList run in parallel, one offset per sample; StatusList and
    /// StatusIndexList run in parallel too, each status paired with the ascending DataList index
    /// where it takes effect, so every reader walks both with a single cursor.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class FastTrendCompressedData : Record, IFastTrend, IRecordTime
    {
        /// <summary>
        /// GetValueAtTime adds one second to this, so the default neighbour window is 3601 seconds.
        /// </summary>
        public const int DefaultInterpolationToleranceSeconds = 3600;

        /// <summary>
        /// Stores the status field in the firmware implementation of "Run Length Encoding"
        /// </summary>
        [DataMember]
        [ProtoMember(1, IsPacked = true)]
        public IList<uint> StatusList { get; set; } = new List<uint>();

        /// <summary>
        /// Stores the sample list
        /// </summary>
        [DataMember]
        [ProtoMember(2, IsPacked = true)]
        public IList<float> DataList { get; set; } = new List<float>();

        /// <summary>
        /// Stores the timestamp basis, which starts a chain of timestamp offsets
        /// </summary>
        [DataMember]
        [ProtoMember(3, IsPacked = true)]
        public long TimestampBase { get; set; }

        /// <summary>
        /// List of timestamp offsets based on the timestamp base
        /// </summary>
        [DataMember]
        [ProtoMember(4, IsPacked = true)]
        public IList<long> TickOffsetList { get; set; } = new List<long>();

        /// <summary>
        /// An index tracking changes to the status of the data list
        /// </summary>
        [DataMember]
        [ProtoMember(5, IsPacked = true)]
        public IList<int> StatusIndexList { get; set; } = new List<int>();

        /// <summary>
        /// TimestampBase starts at 0 here, so the first Add call takes the base from its first
        /// value.
        /// </summary>
        public FastTrendCompressedData()
        {
        }

        public FastTrendCompressedData(Guid id, IList<NormevexValue> orderedValues, IFileTimeHelper fileTimeHelper)
        {
            Id = id;
            // The list Add returns is not kept, so values past the file interval limit do not end
            // up in this instance.
            Add(orderedValues, fileTimeHelper);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<FastTrendCompressedData>(this);
        }

        public override string ToString()
        {
            return this.Id.ToString() + ", Count: " + this.DataList.Count.ToString();
        }

        public IList<IFastTrend> Add(IList<NormevexValue> orderedValues, IFileTimeHelper fileTimeHelper)
        {
            return Add(orderedValues, 0, fileTimeHelper);
        }

        /// <summary>
        /// Appends orderedValues from startIndex on. maximumTimeDeltaTicks is an absolute limit in
        /// ticks since FastTrendData.BaseTime, not an offset; the first value above it ends the
        /// loop and hands the rest to a fresh record, whose own call sets its base from that value
        /// and asks the helper for its own limit, so a long input can chain through several
        /// records.
        /// </summary>
        private IList<IFastTrend> Add(IList<NormevexValue> orderedValues, int startIndex, IFileTimeHelper fileTimeHelper)
        {
            // With no file time helper this stays at long.MaxValue, and no tick count can
            // exceed it, so every value goes into this record and none is split off.
            long maximumTimeDeltaTicks = long.MaxValue;

            // short circuit processing if there is nothing new
            if (orderedValues.Count <= startIndex)
            {
                return new List<IFastTrend>() { this };
            }

            // A base of 0 or less is treated as unset, so the first value's UTC ticks since
            // BaseTime become the base and that value's offset is 0.
            if (TimestampBase <= 0)
            {
                // create a base timestamp from the first record
                TimestampBase = orderedValues[startIndex].TimeValue.ToUniversalTime().Subtract(FastTrendData.BaseTime).Ticks;
            }

            if (fileTimeHelper.IsNotNull())
            {
                // The limit comes from the interval holding TimestampBase, not from the incoming
                // value, so this record is cut at the end of the interval it began in.
                IFileTimeId timeId = fileTimeHelper.GetFileTime(FastTrendData.BaseTime.AddTicks(this.TimestampBase));
                maximumTimeDeltaTicks = fileTimeHelper.GetMaxTimeForInterval(timeId).Subtract(FastTrendData.BaseTime).Ticks;
            }

            var results = new List<IFastTrend>() { this };

            int outOfOrderSkips = 0;
            for (int ii = startIndex; ii < orderedValues.Count; ii++)
            {
                var value = orderedValues[ii];
                // Example: with a base at 10:00 and an interval limit at 11:00, a value at exactly
                // 11:00 is still kept, since the test is strictly greater, and a value at 11:00:01
                // starts the new record.
                if (value.TimeValue.ToUniversalTime().Subtract(FastTrendData.BaseTime).Ticks > maximumTimeDeltaTicks)
                {
                    var newFastTrend = new FastTrendCompressedData { Id = Id };
                    results.Append(newFastTrend.Add(orderedValues, ii, fileTimeHelper));
                    break;
                }

                // False means the time fell before the last stored offset; such values are counted
                // and dropped, never inserted.
                bool valueAdded = AddValueAndStatus(value);
                if (!valueAdded)
                {
                    outOfOrderSkips++;
                }
            }

            if (outOfOrderSkips > 0)
            {
                Log.AtWarning($"FastTrend data must be progressing. Skipped {outOfOrderSkips} out of order samples on {ToString()}");
            }

            return results;
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public int Count
        {
            get { return this.DataList.Count; }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public long Duration
        {
            // Offsets are measured from TimestampBase, so this is the span from the base to the
            // last sample, and 0 for an empty record.
            get
            {
                Int64 result = 0;
                if (TickOffsetList.IsNotNull() && TickOffsetList.Count > 0)
                {
                    result = this.TickOffsetList.Last();
                }
                return result;
            }
        }

        /// <summary>
        /// Allows construction of a single NormevexValue from the compressed data
        /// </summary>
        /// <returns></returns>
        public NormevexValue GetFirst()
        {
            // Takes its time from TimestampBase rather than TickOffsetList[0], and returns null
            // unless both DataList and StatusList hold entries.
            NormevexValue first = null;
            if (DataList.Count > 0 && StatusList.Count > 0)
            {
                DateTime timeValue = FastTrendData.BaseTime.AddTicks(TimestampBase);
                first = new NormevexValue(timeValue, DataList[0], StatusList[0]);
            }

            return first;
        }

        /// <summary>
        /// Allows construction of a single NormevexValue from the compressed data
        /// </summary>
        /// <returns></returns>
        public NormevexValue GetLast()
        {
            NormevexValue last = null;
            if (DataList.Count > 0)
            {
                // StatusList grows only when the status changes, so its last entry is the status
                // in force at the last sample, while data and offset come from the last sample
                // index.
                int lastIndex = DataList.Count - 1, 
                    lastStatus = StatusList.Count - 1;
                last = new NormevexValue(FastTrendData.BaseTime.AddTicks(TimestampBase + TickOffsetList[lastIndex]), DataList[lastIndex], StatusList[lastStatus]);
            }

            return last;
        }

        /// <summary>
        /// Retrieves a specific NormevexValue from the compressed FastTrendData, using the interpolation tolerance to decide whether to interpolate.
        /// </summary>
        /// <param name="queryTime">The time for which data is to be retrieved</param>
        /// <param name="interpolationToleranceSeconds">The duration That data may be interpolated from neighbouring values; defaults to 3600 seconds.</param>
        /// <returns>A valid NormevexValue, or null</returns>
        public NormevexValue GetValueAtTime(DateTime queryTime, int interpolationToleranceSeconds = DefaultInterpolationToleranceSeconds)
        {
            // Worked case with the default window of 3601 s: a query 600 s before the first sample
            // passes the range test, since -600 s is above -3601 s, finds no previous point and a
            // next point 600 s away, and so returns the first sample's data and status stamped at
            // the query time. A query 1 ms or more after the last sample fails the range test and
            // gets null.
            NormevexValue result = null;
            var utcValue = queryTime.ToUniversalTime();
            var offsetTime = this.ToOffsetTime(utcValue);
            TimeSpan window = new TimeSpan(0, 0, interpolationToleranceSeconds + 1);
            if (TickOffsetList.Count > 0 && offsetTime > TickOffsetList[0] - window.Ticks
                && offsetTime < TickOffsetList[TickOffsetList.Count - 1] + TimeSpan.TicksPerMillisecond)
            {
                // Item2 is the last point before utcValue and Item3 the first point at or after
                // it, both found by scanning GetAll from the start.
                var previousNext = FastTrendData.FindPreviousNext(utcValue, this);
                var previous = previousNext.Item2;
                var next = previousNext.Item3;

                // Interpolation needs both neighbours no more than the window apart; a query
                // landing exactly on a sample gets that sample as next and is interpolated with
                // the one before it when that one is close enough.
                if (next != null && previous != null && next.TimeValue - previous.TimeValue <= window)
                {
                    result = PointInterpolater.Interpolate(previous, next, utcValue);
                }

                if (result == null)
                {
                    // Failing that, the next point is preferred when it lies within the window of
                    // the query and is copied to the query time; the previous point is returned as
                    // stored, with its own timestamp.
                    if (next != null && next.TimeValue - utcValue <= window)
                    {
                        result = new NormevexValue(utcValue, next.DataValue, next.Status);
                    }
                    else if (previous != null)
                    {
                        result = previous;
                    }
                }
            }
            return result;
        }

        public IEnumerable<NormevexValue> GetAll()
        {
            // Status 2 covers any samples before the first status index; since AddValueAndStatus
            // records a status together with the first stored sample, it normally covers none.
            uint lastStatus = 2u;
            int statusIndex = 0;
            DateTime baseTime = FastTrendData.BaseTime.AddTicks(TimestampBase);
            for (int ii = 0; ii < DataList.Count; ii++)
            {
                DateTime time = baseTime.AddTicks(TickOffsetList[ii]);

                // Example: StatusList [0, 5] with StatusIndexList [0, 3] gives status 0 to samples
                // 0 to 2 and status 5 from sample 3 on.
                if (statusIndex < StatusIndexList.Count && StatusIndexList[statusIndex] == ii)
                {
                    lastStatus = StatusList[statusIndex++];
                }
                yield return new NormevexValue(time, DataList[ii], lastStatus);
            }
        }

        public IList<NormevexValue> GetRange(DateTime startTime, DateTime endTime, DataRetrievalAlgorithm algorithm, float excDev, ref NormevexValue lastSample, int maxSamples = 1024)
        {
            // Every algorithm other than PlotValues returns the raw samples in the range.
            if (algorithm != DataRetrievalAlgorithm.PlotValues)
            {
                return GetRecordedValues(startTime, endTime, ref lastSample);
            }
            return GetPlotValues(startTime, endTime, excDev, ref lastSample, maxSamples);
        }

        private IList<NormevexValue> GetPlotValues(DateTime startTime, DateTime endTime, float excDev, ref NormevexValue lastSample, int maxSamples)
        {
            int samplesToReturn = maxSamples;
            // Bucket width is the requested span split into maxSamples, so maxSamples must not be
            // zero; a one hour span with 1024 gives 36,000,000,000 / 1024 = 35,156,250 ticks,
            // about 3.5 s. The span is taken before the UTC conversion below.
            PlotValues plotValues = new PlotValues((endTime - startTime).Ticks / samplesToReturn, TimestampBase);

            uint status = 2u;
            startTime = startTime.ToUniversalTime();
            endTime = endTime.ToUniversalTime();
            long offsetBegan = ToOffsetTime(startTime);
            long offsetEnded = ToOffsetTime(endTime);

            // Both ends before TimestampBase means the range ends before this record begins, so
            // nothing is returned.
            if (offsetBegan < 0 && offsetEnded < 0)
            {
                return new List<NormevexValue>();
            }

            var result = new List<NormevexValue>();
            // A lastSample from an earlier call carries its status into this scan; without one,
            // the value GetValueAtTime finds at startTime, interpolated or taken from a neighbour,
            // leads the result.
            if (lastSample.IsNotNull())
            {
                status = lastSample.Status;
            }
            else
            {
                NormevexValue firstInRange = GetValueAtTime(startTime);
                if (firstInRange != null)
                {
                    result.Add(firstInRange);
                }
            }

            // begin scanning
            int statusIndex = 0;
            // gapIndicator stays true while samples precede the window, so the last such sample is
            // picked once the first in-window sample is reached, unless the result already holds a
            // point at or after its time.
            bool gapIndicator = false;
            // An empty StatusList falls back to the current status, as the record may hold no
            // samples.
            uint oldStatus = StatusList.Count > 0 ? StatusList[0] : status;
            float oldValue = 0;
            long oldOffsetTime = 0;

            for (int ii = 0; ii < DataList.Count; ii++)
            {
                // update status
                if (statusIndex < StatusIndexList.Count && StatusIndexList[statusIndex] == ii)
                {
                    status = StatusList[statusIndex++];
                }

                // after window started, handle the first out-of-window value
                if (TickOffsetList[ii] >= offsetBegan)
                {
                    if (gapIndicator)
                    {
                        // note that if we got good data, the last sample set was good
                        if (result.Count == 0 || result[result.Count - 1].TimeValue < FastTrendData.BaseTime.AddTicks(TimestampBase + oldOffsetTime))
                        {
                            plotValues.Pick(oldStatus, oldValue, oldOffsetTime, excDev, oldStatus, oldValue, oldOffsetTime, result, false);
                        }
                        gapIndicator = false;
                    }

                    // check for the end of the list
                    if (TickOffsetList[ii] >= offsetBegan && TickOffsetList[ii] <= offsetEnded)
                    {
                        // When ii is 0 the sample is passed as its own predecessor.
                        plotValues.Pick(status, DataList[ii], TickOffsetList[ii], excDev, oldStatus, ii > 0 ? DataList[ii - 1] : DataList[ii], ii > 0 ? TickOffsetList[ii - 1] : TickOffsetList[ii], result, false);
                    }
                    else
                    {
                        if (TickOffsetList[ii] > offsetEnded)
                        {
                            // and break
                            break;
                        }
                    }
                }
                else
                {
                    gapIndicator = true;
                }

                // These old values describe the sample just processed, whether it lay inside or
                // before the window.
                oldStatus = status;
                oldValue = DataList[ii];
                oldOffsetTime = TickOffsetList[ii];
            }

            // note that any sample that we pick from will reset the interval
            plotValues.Flush(result);

            // store the last sample
            lastSample = result.LastOrDefault();

            // lastSample was taken from the picked points before this final Select, which thins
            // the list with a fixed 1024 rather than maxSamples.
            result = PlotValues.Select(result, 1024, excDev, false).ToList();

            return result;
        }

        /// <summary>
        /// Returns samples whose offsets lie in [startTime, endTime] inclusive and stops at the
        /// first one past endTime. The status walk still starts from index 0, so samples before the
        /// window set the status of the first one inside it. lastSample becomes the last returned
        /// sample, or null when none fall in range.
        /// </summary>
        private IList<NormevexValue> GetRecordedValues(DateTime startTime, DateTime endTime, ref NormevexValue lastSample)
        {
            var result = new List<NormevexValue>();
            uint status = 2u;
            if (lastSample.IsNotNull())
            {
                status = lastSample.Status;
            }

            startTime = startTime.ToUniversalTime();
            endTime = endTime.ToUniversalTime();

            int statusIndex = 0;

            long offsetBegan = ToOffsetTime(startTime);
            long offsetEnded = ToOffsetTime(endTime);

            for (int index = 0; index < DataList.Count; index++)
            {
                if (statusIndex < StatusIndexList.Count && StatusIndexList[statusIndex] == index)
                {
                    status = StatusList[statusIndex++];
                }

                if (TickOffsetList[index] >= offsetBegan && TickOffsetList[index] <= offsetEnded)
                {
                    DateTime timestamp = FromOffsetTime(TickOffsetList[index]);
                    result.Add(new NormevexValue(timestamp, DataList[index], status));
                }
                else if (TickOffsetList[index] > offsetEnded)
                {
                    break;
                }
            }

            // store the last sample
            lastSample = result.LastOrDefault();

            return result;
        }

        private DateTime FromOffsetTime(long offset)
        {
            return FastTrendData.BaseTime.AddTicks(TimestampBase + offset);
        }

        /// <summary>
        /// Expects a UTC time, and each caller converts first; a time 5 s after TimestampBase gives
        /// 50,000,000.
        /// </summary>
        private long ToOffsetTime(DateTime time)
        {
            return time.Ticks - FastTrendData.BaseTime.Ticks - TimestampBase;
        }

        /// <summary>
        /// Appends a timestamp, value an status to trend data. This method assumes time order sequence.
        /// </summary>
        /// <param name="value"></param>
        private bool AddValueAndStatus(NormevexValue value)
        {
            // float.MinValue and offset 0 serve as the previous sample for an empty record, so a
            // first value earlier than TimestampBase has a negative offset and is rejected.
            float oldSample = float.MinValue;
            long oldTimestamp = 0;
            uint oldStatus = 2u;

            if (DataList.Count > 0)
            {
                oldSample = DataList[DataList.Count - 1];
                oldTimestamp = TickOffsetList[TickOffsetList.Count - 1];
            }

            float newSample = (float)value.DataValue;
            long newTimestamp = value.TimeValue.ToUniversalTime().Ticks - FastTrendData.BaseTime.Ticks - TimestampBase;
            uint newStatus = value.Status;

            if (newTimestamp < oldTimestamp)
            {
                // Out of order samples are not allowed.
                // Skip them.
                return false;
            }

            if (StatusList.Count > 0)
            {
                oldStatus = StatusList[StatusList.Count - 1];
            }

            // add new a new timestamp and value on a change to the data or timestamp
            if ((oldSample != newSample) || (oldTimestamp != newTimestamp) || (oldStatus != newStatus))
            {
                DataList.Add(newSample);
                TickOffsetList.Add(newTimestamp);
            }

            // add a new status value when the value changes
            if (StatusList.Count == 0 || StatusList[StatusList.Count - 1] != newStatus)
            {
                StatusList.Add(newStatus);
                StatusIndexList.Add(this.DataList.Count - 1);
            }

            return true;
        }

        public DateTime GetRecordTime(bool isLatest)
        {
            // With no samples the offset stays 0, so the result is the TimestampBase time itself,
            // or BaseTime for a record that never received a value.
            long offsetTime = 0;

            if (isLatest)
            {
                if (TickOffsetList.Any())
                {
                    offsetTime = TickOffsetList.Last();
                }
            }
            else
            {
                if (TickOffsetList.Any())
                {
                    offsetTime = TickOffsetList.First();
                }
            }

            return FastTrendData.BaseTime.AddTicks(TimestampBase + offsetTime);
        }
    }
}
