/*
 * Places a crosshair cursor on each trace of the host where that trace matches one reference
 * sample, matching either by timestamp ticks or by the value GetValue returns (Speed unless a
 * subclass overrides it). When the host is a BaseTrackingElement with a SetCursorSample,
 * FindAllClosest matches every trace to that sample by time. Otherwise the base class picks the
 * intercept closest to the pointer, and the remaining traces are matched to that intercept's
 * sample by value. FindClosest does the search on one trace: it interpolates between neighbouring
 * samples and converts the winning sample to screen coordinates through Host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Normevex.Client.CMS.Controls;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System.Windows;
using Normevex.Client.CMS.Controls.Cursors;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class PolarCursor : SimpleCursor
    {
        public PolarCursor()
        {
            Template = "BodeCrossHair";
        }

        /// <summary>
        /// Overridable x value used when the other traces are matched to the pointer's sample; a
        /// null sample counts as 0.
        /// </summary>
        protected virtual double GetValue(DataSample sample)
        {
            return sample?.Speed ?? 0;
        }

        /// <summary>
        /// Time value in ticks, used when a fixed target sample drives the match; a null sample
        /// gives 0.
        /// </summary>
        protected static double GetTime(DataSample sample)
        {
            return sample?.DateTime.Ticks ?? 0;
        }

        /// <summary>
        /// Returns null unless Host is a BaseTrackingElement, and a null result sends
        /// FindAllClosest down its pointer-driven path.
        /// </summary>
        private DataSample GetTargetSample()
        {
            BaseTrackingElement s = Host as BaseTrackingElement;

            if (s == null)
            {
                return null;
            }

            return s.SetCursorSample;
        }

        protected override List<Tuple<Point, DataSample, Trace>> LastSamples()
        {
            List<Tuple<Point, DataSample, Trace>> output = new List<Tuple<Point, DataSample, Trace>>();

            // Only traces holding at least one real, non-fabricated sample can supply the
            // reference, so the Last calls below always find a match.
            var traces = Host.GetConfig().Where(t => t.DataSamples.Any(s => s != null && !s.IsFabricated)).ToList();

            if (!traces.Any())
            {
                return output;
            }

            // The reference is the newest real sample across traces: traces are ranked by the time
            // of their own last real sample, and the last real sample of the top-ranked trace is
            // taken.
            DataSample lastSample =
                traces.OrderByDescending(t => t.DataSamples.Last(s => s != null && !s.IsFabricated).DateTime)
                    .First()
                    .DataSamples.Last(s => s != null && !s.IsFabricated);


            foreach (Trace trace in Host.GetConfig())
            {
                var intercept = FindClosest(lastSample, trace, GetTime);
                output.Append(Tuple.Create(intercept.Point, intercept.Sample, intercept.Trace));
            }

            return output;
        }

        public IList<Intercept> FindAllClosestForTest(Point point, Func<Intercept, object> orderBy,
                        IList<Trace> traces)
        {
            return FindAllClosest(point, orderBy, traces);
        }

        protected override IList<Intercept> FindAllClosest(Point point, Func<Intercept, object> orderBy,
                        IList<Trace> traces)
        {
            List<Intercept> output = new List<Intercept>();
            DataSample targetSample = GetTargetSample();

            // A sample set on the host overrides the pointer: every trace is matched to it by
            // time, and point and orderBy are not used.
            if (targetSample != null)
            {
                foreach (var trace in traces)
                {
                    output.Add(FindClosest(targetSample, trace, GetTime));
                }

                return output;
            }

            var ordered = base.FindAllClosest(point, orderBy, traces);

            output.Add(ordered.FirstOrDefault());

            // The first entry of the base ordering is the anchor. The other traces are matched to
            // the anchor's sample by GetValue rather than by time, and they are filtered by Id so
            // the anchor's own trace is not searched again.
            if (ordered.Any())
            {
                var closest = ordered.First();

                foreach (var trace in traces.Where(t => t.Id != closest.Trace.Id))
                {
                    output.Add(FindClosest(closest.Sample, trace, GetValue));
                }
            }

            return output;
        }

        /// <summary>
        /// getXValue maps a sample onto the axis being matched. target is the reference sample's
        /// value on that axis, and the best candidate is the one with the smallest squared
        /// difference from target.
        /// </summary>
        protected Intercept FindClosest(DataSample targetSample, Trace trace, Func<DataSample, double> getXValue)
        {
            double target = getXValue(targetSample);
            double targetedX = double.MaxValue;
            Intercept output = new Intercept(default(Point), null, null, double.MaxValue);
            // Null and fabricated samples are skipped, and a trace whose DataSamples is null is
            // treated as empty.
            var samples = trace.DataSamples?.Where(ds => ds != null && !ds.IsFabricated).ToList() ?? new List<DataSample>();

            if (samples.Any())
            {
                DataSample sample, prev = null;

                for (int i = 0; i <= samples.Count - 1; i++)
                {
                    sample = samples[i];

                    DataSample interpolatedSample;

                    // When SpeedFinder.Between reports target lying between the values of the
                    // previous and the current sample, the candidate is interpolated between those
                    // two at target, so a match can fall between stored samples. Example: prev at
                    // 10, sample at 20, target 14 gives a candidate built by
                    // InterpolateSampleByRatio for 14.
                    if (prev != null && SpeedFinder.Between(getXValue(sample), getXValue(prev), target))
                    {
                        interpolatedSample =
                            PointInterpolater.InterpolateSampleByRatio(prev, sample,
                                getXValue(prev),
                                getXValue(sample), target);
                    }
                    else
                    {
                        interpolatedSample = sample;
                    }

                    // The difference is squared so that candidates on either side of target
                    // compare alike; the strict less-than keeps the earliest of equal candidates.
                    double difference = target - getXValue(interpolatedSample);
                    difference *= difference;

                    if (difference < targetedX)
                    {
                        targetedX = difference;
                        output = new Intercept(default(Point), interpolatedSample, trace, difference);
                    }

                    prev = sample;
                }

                // Point stays default inside the loop and is computed once, for the winning sample
                // only.
                output = new Intercept(Host.ToScreenCoordinates(trace, output.Sample,
                                Host.GetSeriesControl(trace)), output.Sample, trace, output.DistanceSquared);
            }

            // If the winner's value fails the Is check against target with 0.1, the trace has no
            // usable match. A placeholder sample at the current time with value 0 and distance
            // double.MaxValue is returned in its place.
            if (!getXValue(output.Sample).Is(target, 0.1))
            {
                return new Intercept(output.Point, new DataSample(DateTime.Now, 0), trace, double.MaxValue);
            }

            return output;
        }
    }
}
