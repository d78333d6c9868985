/*
 * Computes a rounded axis interval for a plot from a data range and a major-tick count. Scale
 * calls CalculateScale, which takes a rounding step from the decade of the span
 * (GetDesiredTickRounding) and sizes the axis to a whole number of steps per tick. It then places
 * that length in one of four ways: symmetric about zero, the input unchanged for negative data,
 * widened around a zero-width range, or starting at the floored first value. Scale falls back to
 * the widened input when the result is under 1e-3 long.
 */
using Setpoint.Core.Client.Helpers;
using System;
namespace Normevex.Core.Domain.CMS
{
    public static class AutoScale
    {
        public static Interval Scale(in Interval range, int numberOfMajorTicks, PlotTypes plotTypes)
        {
            var scale = CalculateScale(in range, numberOfMajorTicks, plotTypes);

            // Results shorter than 1e-3 are replaced by the input range passed through
            // Expand(1.5e-3). The three-decimal rounding in CalculateScale can produce such a
            // result from a tiny range.
            if (scale.Length < 1e-3)
            {
                return range.Expand(1.5e-3);
            }

            return scale;
        }

        private static double GetDesiredTickRounding(double span)
        {
            if (span < 1e-1) return 0.001;
            else if (span < 1e0) return 0.01;
            else if (span < 1e1) return 0.1;
            else if (span < 1e2) return 1;
            else return 10;
        }

        private static Interval CalculateScale(in Interval range, int numberOfMajorTicks, PlotTypes plotTypes)
        {
            // Trend, Magnified and Timeline plots never get the zero-centred axis.
            var symmetricAllowed = !plotTypes.HasFlag(PlotTypes.Trend)
                && !plotTypes.HasFlag(PlotTypes.Magnified)
                && !plotTypes.HasFlag(PlotTypes.Timeline);

            double span = range.Length;
            double roundingDigits = GetDesiredTickRounding(span);
            double base_unit = roundingDigits;
            span += base_unit;
            // Worked example: for range 0.2..3.7 with 5 ticks, the span is 3.5, the step is 0.1
            // and the padded span is 3.6. Then 3.6/5/0.1 = 7.2 rounds up to 8, so newMax = 0.8*5 =
            // 4.0, and the last branch yields 0.2..4.2.
            double newMax = Math.Ceiling(span / numberOfMajorTicks / roundingDigits) * roundingDigits * numberOfMajorTicks;

            Interval result;
            if ((range.Start < 0 && range.End > 0) && symmetricAllowed)
            {
                var absMax = Math.Max(-range.Start, range.End);
                var maxAxisRange = newMax / 2;

                // The loop only runs for finite ends. Each pass grows the span by one step, or by
                // the shortfall when that is larger, until half the axis covers absMax.
                if (!double.IsInfinity(range.End) &&
                    !double.IsInfinity(range.Start) &&
                    maxAxisRange < absMax)
                {
                    do
                    {
                        // Worked example: for -3..1 with 4 ticks, newMax starts at 4.4, whose half
                        // (2.2) is below 3. One pass adds max(0.1, 1.6), giving span 5.7 and
                        // newMax 6.0, so the axis becomes -3..3.
                        span += Math.Max(base_unit, 2 * absMax - newMax);
                        newMax = Math.Ceiling(span / numberOfMajorTicks / roundingDigits) * roundingDigits * numberOfMajorTicks;
                        maxAxisRange = newMax / 2;
                    }
                    while (maxAxisRange < absMax);
                }

                result = new Interval(-maxAxisRange, maxAxisRange);
            }
            else if (range.End <= 0 && range.Start < 0)
            {
                // Data with a negative start and an end at or below zero keeps its own ends; only
                // the final three-decimal round applies.
                result = new Interval(range.Start, range.End);
            }
            else if (range.Length == 0)
            {
                result = range.Expand(0.5 * newMax);
            }
            else
            {
                var startTick = Math.Floor(range.Start / roundingDigits) * roundingDigits;
                result = new Interval(startTick, startTick + newMax);

            }

            return new Interval(Math.Round(result.Start, 3), Math.Round(result.End, 3));
        }
    }
}
