/*
 * Sets a trace's display limits from its effective samples: the maximum speed, the amplitude range
 * and, in Y mode, the Y range and the largest magnitude. Fabricated samples and samples holding
 * 810000 or 810001 are left out. For time-domain containers, only samples whose Frequency lies
 * within the container's X range count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

using Setpoint.Core.Client.Helpers;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Converter that scales the values produced by conversion
    /// and finishes up any shared conversion logic.
    /// </summary>
    public class ScaleConverter : IDataConverter
    {
        private readonly bool useDataSampleY;
        /// <summary>
        /// When set, a range lying entirely above or below zero is stretched to include zero.
        /// </summary>
        private readonly bool forceMinimumYToZeroWhenPositive;

        public ScaleConverter(bool useDataSampleY = false) : this(useDataSampleY, false)
        {
        }

        public ScaleConverter(bool useDataSampleY, bool forceMinimumYToZeroWhenPositive)
        {
            this.forceMinimumYToZeroWhenPositive = forceMinimumYToZeroWhenPositive;
            this.useDataSampleY = useDataSampleY;
        }

        /// <summary>
        /// With no samples, both limits come back as 0. In Y mode, the range covers both Y and
        /// Double and is made symmetric about zero; for example, min -2 and max 5 become -5 and 5.
        /// </summary>
        private Tuple<double, double> CalcAutoScale(IList<DataSample> samples)
        {
            var min = double.MaxValue;
            var max = double.MinValue;
            if (samples.Any())
            {
                if (useDataSampleY)
                {
                    var yRange = samples.GetValueRange(d => d.Y);
                    var valueRange = samples.GetValueRange(d => d.Double);

                    min = Math.Min(yRange.Start, valueRange.Start);
                    max = Math.Max(yRange.End, valueRange.End);

                    min = Math.Min(min, -1 * max);
                    max = Math.Max(max, Math.Abs(min));
                }
                else
                {
                    //Ignore chart end question marks
                    var validSamples = samples.Where(s => s.Double != 810000d && s.Double != 810001d);
                    var yRange = validSamples.GetValueRange(d => d.Double);
                    min = yRange.Start;
                    max = yRange.End;
                }
            }

            if (max == double.MinValue) max = 0;
            if (min == double.MaxValue) min = 0;

            return Tuple.Create(min, max);
        }

        /// <summary>
        /// The result is never below 100, so a trace whose top speed is 40 still scales to 100.
        /// </summary>
        private double AutoScaleMaximumSpeed(IList<DataSample> samples)
        {
            var defaultMax = 100;
            if (samples.Any())
            {
                var maxValue = samples.Max(d => d.Speed);

                return Math.Max(maxValue, defaultMax);
            }

            return defaultMax;
        }

        /// <summary>
        /// This is an autoscale for use by frequency domain data in typical normevex display spec
        /// </summary>
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var samples =
                trace.GetEffectiveSamples()
                .Where(d=> d != null && !d.IsFabricated //Chart end and missing response datasamples added to the end of the sample list
                    && d.Double != 810000d && d.Double != 810001d).ToList();

            if (container.Type.HasFlag(PlotTypes.TimeDomain))
            {
                samples =
                    samples
                    .Where(s => s != null && s.Frequency >= container.MinimumX && s.Frequency <= container.MaximumX)
                    .ToList();
            }

            trace.MaximumSpeed = AmplitudePadding(
                    AutoScaleMaximumSpeed(samples), 0); // don't pad up for trend high alarm levels
            var limits = CalcAutoScale(samples);

            // A (0, 0) result leaves the trace's previous amplitude limits in place.
            if (limits.Item1 != 0 || limits.Item2 != 0)
            {
                // For example, limits (3, 8) become (0, 8) and (-6, -2) become (-6, 0).
                double high = forceMinimumYToZeroWhenPositive && limits.Item2 < 0 ? 0 : limits.Item2;
                double low = forceMinimumYToZeroWhenPositive && limits.Item1 > 0 ? 0 : limits.Item1;

                trace.AmplitudeMinimum = low;
                trace.AmplitudeMaximum = high;
            }

            if (useDataSampleY && samples.Count > 0)
            {
                trace.YMinimum = samples.Min(d => d.Y);
                trace.YMaximum = samples.Max(d => d.Y);
                trace.MagnitudeMax = GetMagnitudeMax(samples);
            }
            else
            {
                // Outside Y mode, only YMinimum is reset; YMaximum and MagnitudeMax keep their
                // earlier values.
                trace.YMinimum = 0;
            }
        }

        /// <summary>
        /// Works on a third of the span above the minimum and chooses the Padding step by size. For
        /// example, a speed of 50 gives 16.7, which is not padded, so 50 comes back unchanged;
        /// values of 60 or below are never padded.
        /// </summary>
        private double AmplitudePadding(double val, double minimum)
        {
            val = (val - minimum) / 3;

            if (val > 20 && val <= 100)
                val = val.Padding(1);
            else if (val > 1000)
                val = val.Padding(100);
            else if (val > 100)
                val = val.Padding(10);

            return minimum + val * 3;
        }

        /// <summary>
        /// Returns the largest √(Y²+Double²) among the non-null samples, or double.MinValue when Y
        /// mode is off.
        /// </summary>
        private double GetMagnitudeMax(IEnumerable<DataSample> samples)
        {
            var max = double.MinValue;
            if (useDataSampleY)
            {
                var square = samples.Where(s => s != null).Max(s => s.Y * s.Y + s.Double * s.Double);
                max = Math.Sqrt(square);
            }
            return max;
        }
    }
}
