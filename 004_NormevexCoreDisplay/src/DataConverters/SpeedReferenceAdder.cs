/*
 * Inserts interpolated reference points into a trace's sample list wherever speed crosses a
 * multiple of RPMInterval between two valid neighbouring samples. Convert picks the pending
 * samples and derives a minimum X spacing from the data or the trace scale, then hands both to
 * AddReferences. AddReferences walks adjacent pairs and calls InsertSpeed, which inserts points in
 * place and returns the advanced index so the walk skips what it added. A last_sample reference
 * shared by these calls drops points that land too close to the last one kept.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.DataConverters
{
    public class SpeedReferenceAdder : IDataConverter
    {
        public int RPMInterval
        {
            get;
            set;
        }

        public int RangeDivisor
        {
            get;
            set;
        }

        public float PhaseInterval
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults: a reference every 10 speed units, X spacing of one seventh of the range, and a
        /// 15 unit Y change that can still keep a point closer than that spacing.
        /// </summary>
        public SpeedReferenceAdder()
        {
            RangeDivisor = 7;
            RPMInterval = 10; 
            PhaseInterval = 15.0f;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // NextSamples wins when it has entries; otherwise AddSamples is used, which may itself
            // be null.
            var samples = trace.NextSamples == null || trace.NextSamples.Count == 0 ? trace.AddSamples : trace.NextSamples;
            
            if(samples != null && samples.Any())
            {
                // Example: with auto-scaling and a largest Double of 70, AddReferences gets 70 / 7
                // = 10; if every sample is null, or there is no Scale without auto-scaling, 0.1 /
                // 7 is used.
                var minimum_double = container.AutoScalingX ? (samples.Any(x => x != null) ? samples.Where(x => x != null).Max(x => x.Double) : 0.1) : (trace.Scale == null) ? 0.1 : trace.Scale.Maximum;
                AddReferences(samples, minimum_double / RangeDivisor);
            }
        }

        private void AddReferences(List<DataSample> samples, double minimum_double)
        {
            // last_sample starts as the first entry, which may be null; in that case InsertSpeed
            // keeps its first point whatever its spacing.
            var last_sample = samples.First();
            for (int i = 1; i < samples.Count; i++)
            {
                var previous = samples[i - 1];
                var current = samples[i];
                if (previous == null || current == null)
                {
                    continue;
                }
                if(current.Status.HasFlag(DataStatus.Valid) && previous.Status.HasFlag(DataStatus.Valid))
                {
                    // Integer division buckets speed: with RPMInterval 10, speeds 1495 and 1512
                    // give steps 149 and 151, so a crossing is found.
                    var previous_step = (long)previous.Speed / RPMInterval;
                    var current_step = (long)current.Speed / RPMInterval;
                    if(previous_step != current_step)
                    {
                        // The returned index points at the original current sample again, so the
                        // next pair starts after the inserted points.
                        i = InsertSpeed(samples, i, ref last_sample, minimum_double);
                    }
                    
                }
            }
        }

        private int InsertSpeed(List<DataSample> samples, int i, ref DataSample last_sample, double minimum_double)
        {
            var previous = samples[i - 1];
            var current = samples[i];

            var speed_difference_i = previous.Speed - current.Speed;
            // Boundaries to fill, truncated toward zero: previous 1495 and current 1512 give
            // (int)-17 / 10 = -1, made positive below.
            int speed_difference = (int)speed_difference_i / RPMInterval;

            // sign is the step added to next: minus RPMInterval while speed falls, plus
            // RPMInterval while it rises or stays equal.
            int sign = speed_difference_i > 0.0f ? -1 * RPMInterval : RPMInterval;

            speed_difference = Math.Abs(speed_difference);

            // next is previous speed rounded down to a multiple of RPMInterval; when speed rises
            // the boundary above is used, so 1495 gives 1490 and then 1500.
            double next = (int)previous.Speed / RPMInterval * RPMInterval;
            if (speed_difference_i <= 0.0f)
            {
                next = next + sign;
            }

            //no half points, thanks
            {
                long remainder = 0;
                Math.DivRem((long)current.Speed, RPMInterval, out remainder);
                // A current speed exactly on a boundary is enlarged itself and one point fewer is
                // interpolated; a previous speed on a boundary is only enlarged.
                if ((long)current.Speed == current.Speed && remainder == 0)
                {
                    current.Size = 6.0d;
                    speed_difference--;
                }

                Math.DivRem((long)previous.Speed, RPMInterval, out remainder);
                if ((long)previous.Speed == previous.Speed && remainder == 0)
                {
                    previous.Size = 6.0d;
                }
            }

            // The body runs once even when speed_difference is already zero or negative.
            do
            {
                var new_point = PointInterpolater.InterpolateSampleByRatio(previous, current, previous.Speed, current.Speed, next);
                // A point is kept with no last point, when it is more than minimum_double from the
                // last kept point in X, or, once current X exceeds twice that spacing, when its Y
                // differs by more than PhaseInterval.
                if (last_sample == null || Math.Abs(last_sample.Double - new_point.Double) > minimum_double || (current.Double > minimum_double * 2.0d && Math.Abs(last_sample.Y - new_point.Y) > PhaseInterval))
                {
                    new_point.Size = 6.0d;
                    new_point.RawY = new_point.Y.ToUnitPhase();
                    // Inserting at i places the point before current; the increment keeps current
                    // at samples[i] for the next insertion.
                    samples.Insert(i, new_point);
                    i++;
                    last_sample = new_point;
                }
                speed_difference--;
                next += sign;
            } while (speed_difference > 0);

            return i;
        }
    }
}
