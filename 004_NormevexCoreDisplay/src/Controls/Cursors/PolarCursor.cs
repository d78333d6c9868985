/*
 * Cursor that takes one reference sample and finds, on each other trace, the sample whose x-value
 * (speed here, overridable through GetValue) lies closest to it. It interpolates between
 * neighbouring samples when the target falls inside their range. FindClosest does the per-trace
 * search and converts the hit to screen coordinates through Host. It signals a miss with a
 * placeholder sample and a distance of double.MaxValue, which derived cursors test for.
 * FindAllClosest and LastSamples both choose the reference sample and then run FindClosest over
 * the traces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

// ReSharper disable PossibleNullReferenceException

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class PolarCursor : SimpleCursor
    {
        public PolarCursor()
        {
            Template = "BodeCrossHair";
        }

        /// <summary>
        /// Null maps to 0, which FindClosest relies on when a trace yields no samples and its
        /// result sample stays null.
        /// </summary>
        protected virtual double GetValue(DataSample sample)
        {
            if (sample == null)
            {
                return 0;
            }

            return sample.Speed;
        }

        protected override List<Tuple<Point, DataSample, Trace>> LastSamples()
        {
            var lastSamples = new List<Tuple<Point, DataSample, Trace>>();

            // the traces in the current plot that hold at least one real (non-fabricated) sample
            var traces = Host.GetConfig()
                .Where(t => t.DataSamples.Any(s => s != null && !s.IsFabricated))
                .ToList();
            // The reference sample is taken from the trace whose last non-null sample is newest,
            // then the last real sample of that trace is used.
            if (traces.Any())
            {
                // The ACTIVE period (trace) is the one with the latest data sample.
                var lastSample = traces.OrderByDescending(t => t.DataSamples.Last(s => s != null).DateTime).First()
                    .DataSamples.Last(ds => ds != null && !ds.IsFabricated);
                // All configured traces are searched here, including the trace that supplied the
                // reference sample.
                foreach (var trace in Host.GetConfig())
                {
                    // Find the x-axis intercept of the trace with closest (by y-axis value with speed being
                    // our determinate quality, rather than time) to the intercept point of the active trace.
                    var intercept = FindClosest(lastSample, trace, GetValue);
                    // Each intercept is added to the list returned here.
                    lastSamples.Append(Tuple.Create(intercept.Point, intercept.Sample, intercept.Trace));
                }
            }
            return lastSamples;
        }

        protected override IList<Intercept> FindAllClosest(Point point, Func<Intercept, object> orderBy, IList<Trace> traces)
        {
            var closests = base.FindAllClosest(point, orderBy, traces);
            // The first base intercept becomes the reference; every trace with a different Id then
            // gets one intercept matched to its sample.
            var result = new List<Intercept> { closests.FirstOrDefault() };
            if (closests.Any())
            {
                var closest = closests.First();
                bool predicate(Trace t) => t.Id != closest.Trace.Id;
                foreach (var trace in traces.Where(predicate))
                {
                    result.Add(FindClosest(closest.Sample, trace, GetValue));
                }
            }

            return result;
        }

        protected Intercept FindClosest(
            DataSample targetSample,
            Trace trace,
            Func<DataSample, double> getXValue)
        {
            var targetValue = getXValue(targetSample);
            var min = double.MaxValue;
            // Start state: no sample, no trace and MaxValue distance, kept when the trace has no
            // usable samples.
            var result = new Intercept(default(Point), null, null, double.MaxValue);
            var samples = trace.DataSamples != null
                              ? trace.DataSamples.Where(ds => ds != null && !ds.IsFabricated).ToList()
                              : new List<DataSample>();
            if (samples.Any())
            {
                DataSample sample2;
                DataSample sample1 = null;
                for (var i = 0; i <= samples.Count - 1; i++)
                {
                    sample2 = samples[i];
                    DataSample closestNeighbor;
                    // Each consecutive pair (sample1, sample2) is tested; when SpeedFinder.Between
                    // accepts their values and the target, a sample is interpolated between them,
                    // otherwise sample2 itself is the candidate.
                    if (sample1 != null && SpeedFinder.Between(getXValue(sample2), getXValue(sample1), targetValue))
                    {
                        closestNeighbor = PointInterpolater.InterpolateSampleByRatio(
                                                    sample1,
                                                    sample2,
                                                    getXValue(sample1),
                                                    getXValue(sample2),
                                                    targetValue);
                    }
                    else
                    {
                        closestNeighbor = sample2;
                    }
                    // Distance is the absolute x-value difference; for a target speed of 1000 and
                    // a candidate of 900 it is 100. The strict less-than keeps the earliest
                    // candidate on ties.
                    var value = Math.Abs(targetValue - getXValue(closestNeighbor));
                    if (value < min)
                    {
                        min = value;
                        result = new Intercept(default(Point), closestNeighbor, trace, value);
                    }
                    sample1 = sample2;
                }

                // Only the winning sample is converted to screen coordinates, once after the scan.
                result = new Intercept(Host.ToScreenCoordinates(trace, result.Sample), result.Sample, trace, result.DistanceSquared);
            }
            // A result passes only if its x-value passes the Is check against the target with
            // tolerance 0.1; otherwise a placeholder sample with value 0 is returned, stamped with
            // the current time and with double.MaxValue distance, which BodeCursor treats as a
            // miss.
            if (getXValue(result.Sample).Is(targetValue, 0.1))
            {
                return result;
            }
            return new Intercept(result.Point, new DataSample(DateTime.Now, 0), trace, Double.MaxValue);
        }
    }
}
