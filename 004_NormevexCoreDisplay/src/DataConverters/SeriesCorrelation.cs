/*
 * Lines up several time-ordered value series on shared timestamps, producing one value per series
 * at each step. Each TimeSearch is a forward-only cursor: Find interpolates a value at a requested
 * time and leaves the cursor at the lower bracketing element, and NextTime reports the next sample
 * time after that search. TimeSeriesCorrelation moves its cursors in step, calling Find with one
 * common time and then moving to the earliest next time of any series. Cursors keep their
 * position, so enumerating again continues rather than restarting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Searches a time based collection to find the closest time. NOTE: assumes time based collection is time ordered.
    /// </summary>
    public class TimeSearch
    {
        /// <summary>
        /// Lower bracket position from the last Find; -1 means before the first element, where the
        /// seed acts as the lower bracket.
        /// </summary>
        private int index = -1;

        private int duplicateCount;

        /// <summary>
        /// Counted by NextTime and logged once Find reaches the end of the list.
        /// </summary>
        private int outOfOrderCount;

        private bool isComplete;

        private DateTime lastSearch = DateTime.MinValue;

        /// <summary>
        /// Left neighbour for interpolation; starts as the seed so a time before the first element
        /// still has one.
        /// </summary>
        private NormevexValue previous;

        private readonly IList<NormevexValue> source;

        private readonly Func<double, double, Tuple<double, double>> modifier;

        /// <summary>
        /// NOTE: assumes time based collection is time ordered.
        /// </summary>
        /// <param name="source">Target collection to search</param>
        /// <param name="seed">first value</param>
        /// <param name="modifier">Function to perform at a parameter point. Function takes Y and Value, outputs adjusted Y and adjusted Value</param>
        public TimeSearch(IList<NormevexValue> source, NormevexValue seed, Func<double, double, Tuple<double, double>> modifier = null)
        {
            this.previous = seed;

            this.source = source;

            this.modifier = modifier;
        }

        public NormevexValue Find(DateTime time)
        {
            this.lastSearch = time;

            // Reaching the final timestamp ends the correlation, but a value is still computed
            // below for this last step.
            if (!this.source.Any() || time >= this.source.Last().TimeValue)
            {
                this.isComplete = true;

                if (this.outOfOrderCount > 0)
                {
                    Log.AtError("Time Series Data Out Of Order Count: " + this.outOfOrderCount);
                }
            }

            bool searchFound = false;

            // Starts one element below the cursor because the loop shifts it into previous before
            // loading source[index].
            NormevexValue currentValue = this.index > 0 ? this.source[this.index - 1] : this.previous;

            while (!searchFound && this.index < this.source.Count)
            {
                if (this.index >= 0)
                {
                    this.previous = currentValue;

                    currentValue = this.source[this.index];
                }

                // Example with times 10, 20, 30, seed at 0 and index -1: Find(15) checks the seed,
                // 10, then 20, stops with previous 10 and index 0, so the next call rescans from
                // 10.
                if (currentValue != null && currentValue.TimeValue >= time)
                {
                    searchFound = true;

                    // roll backwards one to interpolate, unless we are the first
                    this.index = (this.index > 0) ? this.index - 1 : this.index;
                }
                else
                {
                    this.index++;
                }
            }

            NormevexValue result;

            // Running off the end leaves the last two elements as brackets, so a later time still
            // interpolates but logs the warning.
            if ((currentValue != null) && (this.previous != null))
            {
                if (this.previous.TimeValue > time || currentValue.TimeValue < time)
                {
                    Log.AtWarning("interoplating out of range data");
                }

                result = PointInterpolater.Interpolate(this.previous, currentValue, time, this.modifier);
            }
            else if (currentValue != null)
            {
                // A null entry leaves one side missing; the present side's value is held at the
                // requested time.
                result = new NormevexValue(time, currentValue.DataValue, currentValue.Status);
            }
            else if (this.previous != null)
            {
                result = new NormevexValue(time, this.previous.DataValue, this.previous.Status);
            }
            else
            {
                Log.AtWarning("Failed to interpolate based on time");

                // With neither bracket usable, the last non-null element is used, or null if there
                // is none.
                var lastValue = this.source.LastOrDefault(s => s != null);
                if (lastValue != null)
                {
                    result = new NormevexValue(time, lastValue.DataValue, lastValue.Status);
                }
                else
                {
                    return null;
                }
            }
            
            return result;
        }

        public DateTime NextTime()
        {
            while (true)
            {
                // short circuit if no data, do not iterate anything, this is complete
                if (!this.source.Any())
                {
                    Log.AtInfo("Value list is empty");

                    this.isComplete = true;

                    return DateTime.MaxValue;
                }

                // fix for Yosemite-1554 - Rare Index Out of Range Exception
                if (this.index > this.source.Count - 1)
                {
                    // Find searched past the final time; MaxValue ends the correlation.
                    Log.AtError("Searched past end of time series");

                    this.isComplete = true;

                    return DateTime.MaxValue;
                }

                var nextTime = this.index + 1 < this.source.Count ? this.source[this.index + 1].TimeValue : this.source.Last().TimeValue;
                // In time-ordered data the next element is not before the last search, so each
                // skip counts as out of order.
                while (nextTime < this.lastSearch && this.index + 1 < this.source.Count)
                {
                    this.outOfOrderCount++;

                    this.index++;

                    nextTime = this.index + 1 < this.source.Count ? this.source[this.index + 1].TimeValue : this.source.Last().TimeValue;
                }

                // if we are at the same time, don't return it, try to advance to next
                if (nextTime == this.lastSearch && this.index + 1 < this.source.Count)
                {
                    // Example: after Find(20) on 10, 20, 30 the next time equals the search, so
                    // the cursor advances and 30 is returned.
                    this.duplicateCount++;

                    this.index++;

                    continue;
                }

                return nextTime;
            }
        }

        public bool IsComplete()
        {
            return !this.source.Any() || this.isComplete;
        }
    }

    /// <summary>
    /// Each row lists the series' values in the order of the searches list.
    /// </summary>
    public class TimeSeriesCorrelation : IEnumerable<IList<NormevexValue>>
    {
        private readonly IList<TimeSearch> searches;

        public TimeSeriesCorrelation(IList<TimeSearch> searches)
        {
            this.searches = searches;
        }

        public IEnumerator<IList<NormevexValue>> GetEnumerator()
        {
            // Starts at the latest first timestamp so every series has begun; an empty series
            // returns MaxValue and is already complete, so no rows appear.
            var maxTime = this.searches.Max(s => s.NextTime());

            while (this.searches.All(s => !s.IsComplete()))
            {
                // Every search runs Find even if one completes here, so the last row still has a
                // value per series.
                var correlation = this.searches.Select(s => s.Find(maxTime)).ToList();

                yield return correlation;

                // The earliest next sample across series becomes the next step, so rows follow
                // each series' sample times.
                var minTime = this.searches.Min(s => s.NextTime());

                // A next time not after the current one means nothing can advance, so enumeration
                // stops instead of repeating a row.
                if (minTime <= maxTime)
                {
                    yield break;
                }

                maxTime = minTime;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
