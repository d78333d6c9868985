/*
 * Inserts reference dots into a trace's pending samples wherever the speed between two adjacent
 * valid samples crosses a whole multiple of RPMInterval. Convert works on NextSamples when it has
 * entries and otherwise on AddSamples, and changes that list in place. The amplitude threshold for
 * keeping an inserted dot is the largest amplitude divided by RangeDivisor. AddReferences finds
 * the crossings, and InsertSpeed interpolates the dots and returns the index to resume from.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class PolarSpeedReferenceAdder : IDataConverter
    {
        /// <summary>
        /// Speed step between reference dots, divisor for the amplitude threshold, and the phase
        /// change that still admits a close dot; defaults 10, 7 and 15.
        /// </summary>
        public int RPMInterval { get; set; }
        public int RangeDivisor { get; set; }
        public float PhaseInterval { get; set; }

        public PolarSpeedReferenceAdder()
        {
            RangeDivisor = 7;
            RPMInterval = 10;
            PhaseInterval = 15;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var samples = trace.NextSamples.IsNullOrEmpty() ? trace.AddSamples : trace.NextSamples;
            if (!samples.IsNullOrEmpty())
            {
                // With only null samples the maximum falls back to 0.1; a peak of 0.7 with divisor
                // 7 gives a threshold of 0.1.
                var maxAmp = samples.Any(x => x != null) ? samples.Where(x => x != null).Max(x => x.Double) : .1;
                AddReferences(samples, maxAmp / RangeDivisor);
            }
        }

        private void AddReferences(List<DataSample> samples, double minimumDouble)
        {
            // lastSample is the dot new candidates are compared to; it starts as the first sample,
            // and if that is null the first candidate is inserted unconditionally.
            var lastSample = samples.First();

            for (var i = 1; i < samples.Count; i++)
            {
                var previous = samples[i - 1];
                var next = samples[i];

                if (previous != null && next != null && previous.Status.HasFlag(DataStatus.Valid) && next.Status.HasFlag(DataStatus.Valid))
                {
                    // Truncated speed divided by RPMInterval gives a band; differing bands between
                    // neighbours mean a multiple was crossed, as with 1003 and 1027 in bands 100
                    // and 102.
                    var differenceOfRPM = (long)previous.Speed/RPMInterval;
                    var otherDifference = (long)next.Speed/RPMInterval;

                    if (differenceOfRPM != otherDifference)
                    {
                        // InsertSpeed returns the index of next after its inserts, so the loop
                        // carries on past the new dots.
                        i = InsertSpeed(samples, i, ref lastSample, minimumDouble);
                    }
                }
            }
        }

        private int InsertSpeed(List<DataSample> samples, int i, ref DataSample lastSample, double minimumDouble)
        {
            var previous = samples[i - 1];
            var next = samples[i];
            // Example with RPMInterval 10, rising from 1003 to 1027: difference -24, step +10,
            // intervals 2, start 1010, giving dots at 1010 and 1020. Falling from 1027 to 1003:
            // step -10, start 1020, dots at 1020 and 1010.
            var difference = previous.Speed - next.Speed;
            var intervals = (int)((long)next.Speed/RPMInterval - (long)previous.Speed/RPMInterval);
            var interval = (difference <= 0) ? RPMInterval : -1*RPMInterval;
            intervals = System.Math.Abs(intervals);

            var newValue = ((int)previous.Speed/RPMInterval)*RPMInterval;
            if (difference <= 0)
            {
                newValue += interval;
            }
            long remainder;
            System.Math.DivRem((long)next.Speed, RPMInterval, out remainder);

            // A neighbour exactly on a multiple gets Size 6 and counts as one of the references
            // instead of getting a dot beside it; 1003 to 1030 gives 3 intervals, cut to 2, with
            // dots at 1010 and 1020.
            if ((long)next.Speed == next.Speed && remainder == 0)
            {
                next.Size = 6;
                intervals--;
            }
            System.Math.DivRem((long)previous.Speed, RPMInterval, out remainder);
            // A falling run that starts on a multiple also moves its start one step down: 1000 to
            // 983 gives a start of 990 and one dot.
            if ((long)previous.Speed == previous.Speed && remainder == 0)
            {
                previous.Size = 6;
                if (difference > 0)
                {
                    newValue += interval;
                    intervals--;
                }
            }

            while (intervals > 0)
            {
                var newSample = PointInterpolater.InterpolateSampleByRatio(previous, next, previous.Speed, next.Speed, newValue);
                // A dot is inserted when lastSample is null or when its amplitude differs from
                // lastSample by more than minimumDouble. It is also inserted when next's amplitude
                // exceeds twice minimumDouble and its phase Y differs by more than PhaseInterval.
                // Skipped values still advance newValue.
                if ((lastSample == null) || System.Math.Abs(lastSample.Double - newSample.Double) > minimumDouble || next.Double > minimumDouble * 2 && System.Math.Abs(lastSample.Y - newSample.Y) > PhaseInterval)
                {
                    newSample.Size = 6;
                    newSample.RawY = newSample.Y.ToUnitPhase();
                    // Inserting at i and then incrementing keeps next right after the new dot and
                    // the dots in speed order.
                    samples.Insert(i, newSample);
                    i++;
                    lastSample = newSample;
                }
                intervals--;
                newValue += interval;

            }

            return i;
        }
    }
}
