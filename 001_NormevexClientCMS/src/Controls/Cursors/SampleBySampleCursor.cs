/*
 * Moves the cursor focus sample by sample along the time axis in response to key steps. PressKey
 * builds one time-ordered list of real samples from all traces and finds the list entry nearest
 * the focused sample. It then steps keys positions from there, clamping at both ends, and reruns
 * the intercept search at the new sample's screen point, ranking the focused trace first. The
 * returned labels are sorted by how close their sample's time is to the new sample's time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Normevex.Client.CMS.Controls;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System.Windows;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class SampleBySampleCursor : SimpleCursor
    {
        /// <summary>
        /// keys is a signed step count. Zero with an existing focus only refreshes the labels; with
        /// no focus, LoadDefaults is tried once, and an empty list is returned if there is still no
        /// focus.
        /// </summary>
        public override IEnumerable<ChartValueDisplay> PressKey(ICursorHost host, int keys)
        {
            Host = host;

            if (keys == 0 && host.Focus != null)
            {
                return Refresh(host, false);
            }

            if (host.Focus == null)
            {
                LoadDefaults();
            }

            if (host.Focus == null)
            {
                return new List<ChartValueDisplay>();
            }

            // Timestamps shared by several traces collapse to one entry, so each step moves to the
            // next distinct time across all traces.
            List<DataSample> samples =
                GetTraces()
                    .SelectMany(s => s.DataSamples)
                    .Where(s => s != null && !s.IsFabricated)
                    .OrderBy(s => s.DateTime)
                    .DistinctBy(s => s.DateTime)
                    .ToList();

            DataSample currentSample = host.Focus.Item2;
            DataSample nearestSample = FindNearestSample(host.Focus.Item2, samples);
            
            DataSample nextSample = GetSampleInDirection(currentSample, nearestSample, samples, keys);

            Point nextPoint = host.ToScreenCoordinates(host.Focus.Item3, nextSample, Host.GetSeriesControl(host.Focus.Item3));

            // Intercepts on the focused trace are ranked by squared tick distance from the new
            // sample; every other trace ranks last with double.MaxValue.
            Func<Intercept, object> orderBy = x => x.Trace.Id == host.Focus.Item3.Id
                ? (nextSample.DateTime.Ticks - x.Sample.DateTime.Ticks) *
                  (nextSample.DateTime.Ticks - x.Sample.DateTime.Ticks)
                : double.MaxValue;

            var intercepts = FindIntercepts(nextPoint, orderBy);

            return GetLabels(intercepts)
                .OrderBy(l => Math.Abs(l.Sample.DateTime.Ticks - nextSample.DateTime.Ticks))
                .ToList();
        }

        private DataSample GetSampleInDirection(DataSample currentSample, DataSample nearestSample, IList<DataSample> samples, int keys)
        {
            // A step whose size reaches UltimateIncrementThreshold jumps straight to the last
            // sample (positive keys) or the first sample (negative keys).
            if (Math.Abs(keys) >= CursorSearch.UltimateIncrementThreshold)
            {
                return keys >= 0 ? samples.LastOrDefault() : samples.FirstOrDefault();
            }

            // The focus may not be a list entry itself, such as an interpolated sample, so its
            // nearest entry already lies one step away in one direction. Example: focus at 10
            // ticks, nearest entry at 12, keys +1: the signs match, keys becomes 0 and the cursor
            // lands on the entry at 12; keys -1 moves to the entry before 12.
            if (currentSample != nearestSample)
            {
                int sampleDifferenceSign = Math.Sign(nearestSample.DateTime.Ticks - currentSample.DateTime.Ticks);

                if (Math.Sign(keys) == sampleDifferenceSign)
                {
                    keys -= sampleDifferenceSign;
                }
            }

            int nearestIndex = samples.IndexOf(nearestSample);
            int nextIndex = nearestIndex + keys;

            return GetSample(samples, nextIndex);
        }

        protected virtual DataSample GetSample(IList<DataSample> samples, int nextIndex)
        {
            // Out-of-range indices clamp to the ends: with 5 samples, -3 gives index 0 and 9 gives
            // index 4.
            return samples[Math.Min(samples.Count - 1, Math.Max(0, nextIndex))];
        }

        protected DataSample FindNearestSample(DataSample sample, IList<DataSample> samples)
        {
            // Nearest by absolute tick difference.
            return samples.ElementAtMin(ds => Math.Abs(ds.DateTime.Ticks - sample.DateTime.Ticks));
        }
    }
}
