using System;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;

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

        /// <summary>
        /// The point at x on the line through previous and next.
        /// </summary>
        public static System.Windows.Point InterpolatedPoint(System.Windows.Point previous, System.Windows.Point next, double x)
        {
            return new System.Windows.Point(x, Interpolate(previous.X, previous.Y, next.X, next.Y, x));
        }

        /// <summary>
        /// A copy of previous moved along the line to next by where target lies between
        /// previousPosition and nextPosition (0 gives previous, 1 gives next); the time, value, Y,
        /// offset, speed and frequency are interpolated, the rest is previous's.
        /// </summary>
        public static DataSample InterpolateSampleByRatio(DataSample previous, DataSample next, double previousPosition, double nextPosition, double target)
        {
            double span = nextPosition - previousPosition;
            return InterpolateSample(previous, next, span == 0 ? 0 : (target - previousPosition) / span);
        }

        /// <summary>
        /// The sample at time on the line from previous to next; equal times give previous.
        /// </summary>
        public static DataSample InterpolateBaseOnTime(DataSample previous, DataSample next, DateTime time)
        {
            double span = (next.DateTime - previous.DateTime).Ticks;
            return InterpolateSample(previous, next, span == 0 ? 0 : (time - previous.DateTime).Ticks / span);
        }

        private static DataSample InterpolateSample(DataSample previous, DataSample next, double fraction)
        {
            double Along(double a, double b) => a + (b - a) * fraction;
            var sample = previous.Clone();
            sample.DateTime = previous.DateTime.AddTicks((long)((next.DateTime - previous.DateTime).Ticks * fraction));
            sample.Double = Along(previous.Double, next.Double);
            sample.RawDouble = Along(previous.RawDouble, next.RawDouble);
            sample.Y = Along(previous.Y, next.Y);
            sample.RawY = Along(previous.RawY, next.RawY);
            sample.TimeOffset = Along(previous.TimeOffset, next.TimeOffset);
            sample.Speed = Along(previous.Speed, next.Speed);
            sample.Frequency = Along(previous.Frequency, next.Frequency);
            return sample;
        }
    }
}
