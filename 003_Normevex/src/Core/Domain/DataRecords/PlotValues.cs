/*
 * Thins a time series for plotting while keeping its shape. Select divides the span into
 * intervalCount equal intervals and feeds each sample to one PlotValues instance through Pick.
 * Pick queues interval boundaries, status changes and jumps larger than twice the allowed
 * deviation, and it tracks the lowest and highest valid samples. Flush adds those extremes, sorts
 * by time and emits the queue. Null inputs become null outputs that mark gaps, and when far too
 * many points remain, Select reruns on its own output with a larger deviation and status changes
 * ignored.
 */
namespace Normevex.Core.Domain.DataRecords
{
    using Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public class PlotValues
    {
		/// <summary>
		/// A queued value equal to this marks a gap and comes out of Flush as a null entry.
		/// </summary>
		public const double NullPlaceHolder = double.MaxValue;

        internal readonly struct DataTuple : IComparable<DataTuple>
        {
            internal readonly uint Status;
            internal readonly double Value;
            internal readonly long Time;

            public DataTuple(uint status, double value, long time)
            {
                this.Status = status;
                this.Value = value;
                this.Time = time;
            }

            /// <summary>
            /// Ordering uses only Time, so Sort puts the queue in time order. List.Sort is
            /// unstable, so tuples with equal times may come out in any order.
            /// </summary>
            public int CompareTo(DataTuple other)
            {
                return this.Time.CompareTo(other.Time);
            }
        }

        /// <summary>
        /// These are the extreme valid samples seen since the last Flush; each is null until one is
        /// seen.
        /// </summary>
        private DataTuple? minimum;
        private DataTuple? maximum;
        /// <summary>
        /// End of the current interval on the sample time scale; 0 means Pick has not opened one
        /// yet.
        /// </summary>
        private long nextInterval;
        private readonly List<DataTuple> flushQueue;
        private readonly long interval;
        private readonly DateTime baseTime;

        public PlotValues(long interval, long baseOffset)
        {
            this.interval = interval;
            this.baseTime = FastTrendData.BaseTime.AddTicks(baseOffset);
            this.flushQueue = new List<DataTuple>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private DateTime ToTime(long offset)
        {
            return this.baseTime.AddTicks(offset);
        }

        private void AppendNull(DateTime previousTime)
        {
			// The gap marker takes the time of the last non-null sample, so sorting keeps it
			// beside that sample.
			flushQueue.Add(new DataTuple(0, NullPlaceHolder, FastTrendData.ToFirmwareTime(previousTime)));
        }
		public void Pick(uint status, double val, long time, double excDev, uint prevStatus, double prevVal, long prevTime, IList<NormevexValue> results, bool ignoreStatus = false)
        {
            if (this.nextInterval == 0)
                this.nextInterval = time + this.interval;
            if (status.HasFlag(DataStatus.Valid))
            {
                if (!this.minimum.HasValue || val < this.minimum.Value.Value)
                    this.minimum = new DataTuple(status, val, time);
                if (!this.maximum.HasValue || val > this.maximum.Value.Value)
                    this.maximum = new DataTuple(status, val, time);
            }
            double range = 2 * excDev;
            // A sample past the interval end closes the interval, and so does a status change
            // unless status is ignored. The sample is queued, everything is flushed, and the next
            // interval starts at this sample's time.
            if (time > this.nextInterval)
            {
                this.flushQueue.Add(new DataTuple(status, val, time));
                this.Flush(results);
                this.nextInterval = time + this.interval;
            }
            else if (!ignoreStatus && status != prevStatus)
            {
                this.flushQueue.Add(new DataTuple(status, val, time));
                this.Flush(results);
                this.nextInterval = time + this.interval;
            }
            else if (this.flushQueue.Count == 0)
            {
                this.flushQueue.Add(new DataTuple(status, val, time));
            }
            else if (!ignoreStatus || status.HasFlag(DataStatus.Valid))
            {
                // The jump is measured against the last queued sample, not the previous one. Both
                // edges are kept: with excDev 0.5 the range is 1, so a last queued 10 followed by
                // 11.2 is kept.
                if (Math.Abs(this.flushQueue[this.flushQueue.Count - 1].Value - val) > range)
                {
                    this.flushQueue.Add(new DataTuple(prevStatus, prevVal, prevTime));
                    this.flushQueue.Add(new DataTuple(status, val, time));
                }
            }
        }

		public void Flush(IList<NormevexValue> results)
        {
            // Starting at -1 means the first tuple is never treated as a repeat.
            long time = -1;
            if (this.minimum.HasValue)
                this.flushQueue.Add(this.minimum.Value);
            if (this.maximum.HasValue)
                this.flushQueue.Add(this.maximum.Value);
            this.flushQueue.Sort();
            // A tuple sharing its time with the one before is dropped, which removes the minimum
            // or maximum when it is also a queued sample.
            foreach (var mz in this.flushQueue)
            {
				if (mz.Value == NullPlaceHolder)
				{
					results.Add(null);
				}
				else if (mz.Time != time)
                    results.Add(new NormevexValue(this.ToTime(mz.Time), mz.Value, mz.Status));
                time = mz.Time;
            }
            this.flushQueue.Clear();
            this.minimum = null;
            this.maximum = null;
        }

        public static IList<NormevexValue> Select(IList<NormevexValue> values, int intervalCount, float excDev, bool ignoreStatus = false)
        {
            // When there are no more points than intervals, the input is returned through
            // ConvertTime with Utc.
            if (intervalCount >= values.Count)
                return values.ConvertTime(DateTimeKind.Utc);
            var filteredValues = values.Where(x => x != null).ToList();
            if (filteredValues.IsEmptyList())
                return filteredValues;
			// A 10-minute span (6,000,000,000 ticks) over 600 intervals gives 10,000,000 ticks,
			// which is one second.
			long interval = (filteredValues.Last().TimeValue - filteredValues.First().TimeValue).Ticks / intervalCount;
            // A span shorter than intervalCount ticks returns the input unchanged.
            if (interval == 0)
                return values;
            var pv = new PlotValues(interval, 0);
            IList<NormevexValue> results = new List<NormevexValue>();
            NormevexValue prevValue = filteredValues.First();
            results.Add(new NormevexValue(prevValue.TimeValue.ToUniversalTime(), prevValue.DataValue, prevValue.Status));
            var intervalRange = filteredValues.GetValueRange(mv => mv.DataValue);
            long prevTime = FastTrendData.ToFirmwareTime(prevValue.TimeValue);
            // Walking the original list, nulls included, lets each null become a gap marker, while
            // prevValue keeps the last non-null sample.
            for (int i = 1; i < values.Count; ++i)
            {
                var value = values[i];
                if (value == null)
                {
					pv.AppendNull(prevValue.IsNotNull() ? prevValue.TimeValue : DateTime.MinValue);
                    continue;
                }
                long time = FastTrendData.ToFirmwareTime(value.TimeValue);
                pv.Pick(value.Status, value.DataValue, time, excDev, prevValue.Status, prevValue.DataValue, prevTime, results, ignoreStatus);
                prevValue = value;
                prevTime = time;
            }
            pv.Flush(results);
			// With intervalCount 200 the first test needs more than 2000 points; the second fires
			// above 5000 whatever the count.
			bool resultsHaveClearlyMore = results.Count > intervalCount * 10 && results.Count > 1024;
			bool resultsHaveReasonableMore = results.Count > 5000;

			// finally, if there are many more rendered points than requested, and they're not vitally important (which is defined by audible deviation), call again with more deviation
			if (excDev <= intervalRange.Length && (resultsHaveClearlyMore || resultsHaveReasonableMore))
			{
				// A deviation of zero or less is raised to 1 so that the 1.5 factor can grow it.
				// Later calls then use 1.5, 2.25 and so on, until excDev exceeds the value range
				// or the output is small enough.
				if (excDev <= 0)
				{
					excDev = 1;
				}
				results = Select(results, intervalCount, excDev * 1.5f, true);
			}

			return results;
        }
    }
}
