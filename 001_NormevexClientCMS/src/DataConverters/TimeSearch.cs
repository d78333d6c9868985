/*
 * Walks a time-ordered list of values with a persistent cursor, returning an interpolated value
 * for each requested time and the next source time to ask for. Find moves the index forward to the
 * first point at or after the requested time and interpolates between it and the point before it,
 * or the seed at the start. NextTime then uses that index and the last searched time to report the
 * next distinct source time. IsComplete reports when the list is empty or a search reached the
 * last point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;

namespace Normevex.Client.CMS.DataConverters
{
    public class TimeSearch
    {
        /// <summary>
        /// -1 means no source point has been examined yet, so the seed serves as the previous point
        /// for the first search.
        /// </summary>
        private int index = -1;
        private int duplicateCount;
        private int outOfOrderCount;
        private DateTime lastSearch = DateTime.MinValue;
        private bool isComplete = false;
        private NormevexValue previous;
        private readonly IList<NormevexValue> source;
        private readonly Func<double, double, Tuple<double, double>> modifier;

        public TimeSearch(IList<NormevexValue> source, NormevexValue seed, Func<double, double, Tuple<double, double>> modifier = null)
        {
            this.previous = seed;
            this.source = source;
            this.modifier = modifier;
        }

        public NormevexValue Find(DateTime time)
        {
            this.lastSearch = time;
            // Searching at or past the last point's time marks the walk complete and logs how many
            // out-of-order points NextTime skipped.
            if(!this.source.Any() || time >= this.source.Last().TimeValue)
            {
                this.isComplete = true;
                if(this.outOfOrderCount > 0)
                {
                    Log.AtError("Time Series Data Out Of Order Count: " + this.outOfOrderCount);
                }
            }

            var seek = false;

            var current = this.index > 0 ? this.source[this.index - 1] : this.previous;
            
            while(!seek && this.index < this.source.Count)
            {
                if(this.index >= 0)
                {
                    this.previous = current;
                    current = this.source[this.index];
                }

                if(current != null && current.TimeValue >= time)
                {
                    seek = true;
                    // Steps back one so the next search restarts just before the match. Example:
                    // with times 10, 20, 30 and an earlier seed, Find(15) stops at 20, sets the
                    // index to 0 and interpolates between 10 and 20; a later Find(25) walks on to
                    // 30 and interpolates between 20 and 30.
                    this.index = this.index > 0 ? this.index - 1 : this.index;
                }
                else
                {
                    this.index++;
                }
            }
            NormevexValue result;
            if(current != null && previous != null)
            {
                // When no point lies at or after the time, previous and current are the last two
                // points examined and the time lies outside them.
                if (previous.TimeValue > time || current.TimeValue < time)
                {
                    Log.AtWarning("interoplating out of range data");
                }
                result = PointInterpolater.Interpolate(this.previous, current, time, this.modifier);
            }
            else if(current != null)
            {
                // Only one neighbor is available here or in the next branch, so its value and
                // status are reused at the requested time.
                result = new NormevexValue(time, current.DataValue, current.Status);
            }
            else if (previous != null)
            {
                result = new NormevexValue(time, previous.DataValue, previous.Status);
            }
            else
            {
                Log.AtWarning("Failed to interpolate based on time");
                var last = this.source.LastOrDefault(s => s != null);

                if (last != null)
                {
                    result = new NormevexValue(time, last.DataValue, last.Status);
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
            while(true)
            {
                if(!this.source.Any())
                {
                    Log.AtInfo("Value list is empty");
                    this.isComplete = true;
                    return DateTime.MaxValue;
                }

                if(index > this.source.Count - 1)
                {
                    Log.AtError("Searched past end of time series");
                    this.isComplete = true;
                    return DateTime.MaxValue;
                }

                // The point after the cursor, or the last point when the cursor is already on it.
                var next = index + 1 < this.source.Count ? this.source[this.index + 1].TimeValue : this.source.Last().TimeValue;

                // Points earlier than the last searched time are skipped and counted as out of
                // order.
                while(next < this.lastSearch && (this.index + 1) < source.Count)
                {
                    this.outOfOrderCount++;
                    this.index++;
                    next = this.index + 1 < this.source.Count ? this.source[this.index + 1].TimeValue : this.source.Last().TimeValue;
                }

                // A time equal to the last search is skipped as a duplicate unless it belongs to
                // the final point.
                if(next != this.lastSearch || (this.index + 1) >= this.source.Count)
                {
                    return next;
                }

                this.duplicateCount++;
                this.index++;
            }
        }

        public bool IsComplete()
        {
            return !this.source.Any() || this.isComplete;
        }
    }
}
