using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// This Enumerable interleaves 2 time-series without changing the sampling frequency.<br/>
    /// 
    /// For example, if the first series has data points at
    /// <code>[ 3, 6, 8 ]</code>
    /// ...and the second series has data points at
    /// <code>[ 2, 5 ]</code>
    /// ...then the correlation will return points at
    /// <code>[ [3, 2], [6, 5], [8, null] ]</code>
    /// </summary>
    public class TimeSeriesCorrelation : IEnumerable<IList<NormevexValue>>
    {
        private readonly IList<TimeSearch> searches;

        /// <summary>
        /// Create a new time series correlation using the specified searches.<br/>
        /// A list of the values found for each search will be returned for every point in the correlation.
        /// </summary>
        /// <param name="searches">A list of <see cref="TimeSearch"/> instances.</param>
        public TimeSeriesCorrelation(IList<TimeSearch> searches)
        {
            this.searches = searches;
        }

        /// <summary>
        /// Enumerate the time-series.
        /// </summary>
        public IEnumerator<IList<NormevexValue>> GetEnumerator()
        {
            // Enumeration starts at the latest first time among the series, so every series has
            // reached that point. It stops as soon as any series is complete.
            var time = searches.Max(s => s.NextTime());

            while (searches.All(s => !s.IsComplete()))
            {
                var found = searches.Select(s => s.Find(time)).ToList();
                yield return found;

                // The next time is the earliest upcoming point across all series. If it does not
                // advance, the loop ends, which prevents repeating the same time forever.
                var nextTime = searches.Min(s => s.NextTime());
                if (nextTime <= time)
                    break;

                time = nextTime;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
