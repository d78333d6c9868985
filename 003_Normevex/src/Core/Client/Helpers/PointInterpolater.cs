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
        /// Equal times give the previous value. A modifier, when given, adjusts the previous and
        /// next values before the line is drawn.
        /// </summary>
        public static NormevexValue Interpolate(NormevexValue previous, NormevexValue next, DateTime time, Func<double, double, Tuple<double, double>> modifier = null)
        {
            var values = modifier == null ? Tuple.Create(previous.DataValue, next.DataValue) : modifier(previous.DataValue, next.DataValue);
            double span = (next.TimeValue - previous.TimeValue).Ticks;
            double fraction = span == 0 ? 0 : (time - previous.TimeValue).Ticks / span;
            double value = values.Item1 + (values.Item2 - values.Item1) * fraction;
            return new NormevexValue(time, value, previous.Status);
        }

        /// <summary>
        /// The y at x on the line through (x1, y1) and (x2, y2). Equal x1 and x2 give y1.
        /// </summary>
        public static double Interpolate(double x1, double y1, double x2, double y2, double x)
        {
            double span = x2 - x1;
            return span == 0 ? y1 : y1 + (y2 - y1) * (x - x1) / span;
        }
    }
}
