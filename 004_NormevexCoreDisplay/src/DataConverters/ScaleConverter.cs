/*
 * Sets a trace's display ranges from its effective samples: the speed ceiling, the amplitude
 * minimum and maximum, and, when Y is in use, the Y range and the largest magnitude. Convert first
 * drops nulls, fabricated samples and the two marker values 810000 and 810001.
 * AutoScaleMaximumSpeed and CalcAutoScale then work on what is left, and AmplitudePadding rounds
 * the speed ceiling. The constructor flags choose whether Y takes part and whether the amplitude
 * range is stretched to reach zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// This scales the amplitude and speed on a trace based on the data that has been loaded for it.
    /// </summary>
    public class ScaleConverter : IDataConverter
    {
        /// <summary>
        /// When true, each sample is treated as having two components, Y and Double, for the
        /// amplitude range and the magnitude.
        /// </summary>
        private readonly bool useDataSampleY;
        private readonly bool forceMinimumYToZeroWhenPositive;

        public ScaleConverter(bool useDataSampleY = false) : this(useDataSampleY, false) { }

        public ScaleConverter(bool useDataSampleY, bool forceMinimumYToZeroWhenPositive)
        {
            this.forceMinimumYToZeroWhenPositive = forceMinimumYToZeroWhenPositive;
            this.useDataSampleY = useDataSampleY;
        }

        private Tuple<double, double> CalcAutoScale(IList<DataSample> samples)
        {
            double minimum = Double.MaxValue;
            double maximum = Double.MinValue;
            if (samples.Any())
            {
                if (this.useDataSampleY)
                {
                    minimum = Math.Min(samples.Min(d => Math.Min(d.Y, d.Double)), minimum);
                    maximum = Math.Max(samples.Max(d => Math.Max(d.Y, d.Double)), maximum);

                    // Makes the range symmetric about zero. With values from -2 to 5, the minimum
                    // becomes min(-2, -5) = -5 and the maximum stays 5. With values from -8 to 3,
                    // the result is -8 to 8.
                    minimum = Math.Min(minimum, -1 * maximum);
                    maximum = Math.Max(maximum, Math.Abs(minimum));
                }
                else
                {
                    // Convert has already removed these values, so data is non-empty whenever
                    // samples is.
                    var data = samples.Where(s => s.Double != 810000 && s.Double != 810001).Select(d => d.Double).ToList();

                    minimum = Math.Min(data.Min(), minimum);
                    maximum = Math.Max(data.Max(), maximum);
                }
            }
            // The sentinels survive only when samples is empty. The range then becomes 0 to 0,
            // which Convert treats as no data and leaves the amplitude untouched.
            if (maximum == Double.MinValue)
            {
                maximum = 0;
            }
            if (minimum == Double.MaxValue)
            {
                minimum = 0;
            }

            return Tuple.Create(minimum, maximum);
        }

        private double AutoScaleMaximumSpeed(IList<DataSample> samples)
        {
            // The speed ceiling is never below 100.
            double minimumValue = 100;
            if (samples.Any())
            {
                return Math.Max(samples.Max(d => d.Speed), minimumValue);
            }
            return minimumValue;
        }


        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
        {
            var samples = trace.GetEffectiveSamples().Where(d => d != null && !d.IsFabricated && d.Double != 810000 && d.Double != 810001 ).ToList();

            // AmplitudePadding divides the value into thirds. It pads a third with step 1 when the
            // third is above 20 and up to 100, step 10 when it is above 100 and up to 1000, and
            // step 100 above 1000. A third of 20 or less is kept as it is.
            trace.MaximumSpeed = AmplitudePadding(AutoScaleMaximumSpeed(samples), 0);

            var amplitude = CalcAutoScale(samples);
            if (amplitude.Item1 != 0 || amplitude.Item2 != 0)
            {
                // With the flag set, a range that lies wholly above zero is stretched down to
                // zero, for example 3 to 9 becomes 0 to 9. A range wholly below zero is stretched
                // up to zero.
                double max = (this.forceMinimumYToZeroWhenPositive && amplitude.Item2 < 0) ? 0 : amplitude.Item2;
                double min = (this.forceMinimumYToZeroWhenPositive && amplitude.Item1 > 0) ? 0 : amplitude.Item1;

                trace.AmplitudeMinimum = min;
                trace.AmplitudeMaximum = max;
            }
            if (useDataSampleY && samples.Count > 0)
            {
                trace.YMinimum = samples.Min(d => d.Y);
                trace.YMaximum = samples.Max(d => d.Y);

                trace.MagnitudeMax = GetMagnitudeMax(samples); // sample magnitude.
            }
            else
            {
                // Without Y only YMinimum is reset; YMaximum keeps its previous value.
                trace.YMinimum = 0;
            }
        }

        private double AmplitudePadding(double val, double minimum)
        {
            val = (val - minimum) / 3;
            if (val > 20 && val <= 100)
            {
                val = val.Padding(1);
            }
            else if (val > 1000)
            {
                val = val.Padding(100);
            }
            else if (val > 100)
            {
                val = val.Padding(10);
            }
            return minimum + val * 3;
        }

        private double GetMagnitudeMax(IEnumerable<DataSample> samples)
        {
            double magnitudeMax = Double.MinValue;
            if (useDataSampleY)
            {
                // This gives the largest vector length sqrt(Y² + Double²), for example Y 3 and
                // Double 4 give 5. Convert calls it only with a non-empty list.
                double sumYRaw = (samples.Where(s => s != null).Max(s => s.Y * s.Y + s.Double * s.Double));
                magnitudeMax = Math.Sqrt(sumYRaw);
            }
            return magnitudeMax;
        }
    }
}
