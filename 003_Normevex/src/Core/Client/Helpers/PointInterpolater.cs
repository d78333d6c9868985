using System;
using Normevex.Core.Domain;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Straight-line interpolation between two trend points.
    /// </summary>
    public static class PointInterpolater
    {
        /// <summary>
        /// The value at time on the line from previous to next; the status is the previous point's.
        /// Equal times give the previous value.
        /// </summary>
        public static NormevexValue Interpolate(NormevexValue previous, NormevexValue next, DateTime time)
        {
            double span = (next.TimeValue - previous.TimeValue).Ticks;
            double fraction = span == 0 ? 0 : (time - previous.TimeValue).Ticks / span;
            double value = previous.DataValue + (next.DataValue - previous.DataValue) * fraction;
            return new NormevexValue(time, value, previous.Status);
        }
    }
}
