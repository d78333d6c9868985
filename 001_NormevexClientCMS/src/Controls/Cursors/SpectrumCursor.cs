/*
 * Moves a cursor along a spectrum trace by key steps, snapping to real samples. PressKey handles
 * traces whose XPath is "Frequency" and hands all others to the base cursor. For frequency traces
 * it filters the samples, finds the one nearest the focused frequency, steps from there by the key
 * count, and turns the chosen sample's screen position into labels. Host is stored on every call
 * before anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public abstract class SpectrumCursor : SelectableCursor
    {
        protected SpectrumCursor(bool isActiveByDefault) : base(isActiveByDefault)
        {
        }

        public override IEnumerable<ChartValueDisplay> PressKey(ICursorHost host, int keys)
        {
            Host = host;

            // With no key movement and an existing focus, only the labels at the current position
            // are refreshed.
            if (keys == 0 && host.Focus != null)
            {
                return Refresh(host);
            }

            if (host.Focus == null)
            {
                LoadDefaults();
            }

            // Focus is checked again after LoadDefaults, and an empty list is returned if it is
            // still unset.
            if (host.Focus == null)
            {
                return new List<ChartValueDisplay>();
            }

            Trace trace = host.Focus.Item3;
            DataSample dataSample;

            if (trace.XPath == "Frequency")
            {
                // Null, fabricated and negative-frequency samples are excluded, so the cursor only
                // lands on measured points at or above zero.
                var samples = trace.DataSamples
                    .Where(s => s != null && !s.IsFabricated)
                    .Where(s => s.Frequency >= 0d)
                    .ToList();

                // Taking the absolute value folds a negative focused frequency onto the
                // non-negative range the filtered list covers.
                double currentFrequency = Math.Abs(host.Focus.Item2.Frequency);
                DataSample closestSample = FindClosestSample(currentFrequency, samples);
                if (closestSample == null)
                {
                    // No real sample on the positive axis: no labels are shown.
                    return new List<ChartValueDisplay>();
                }

                dataSample = GetNextSample(currentFrequency, closestSample, samples, keys);
            }
            else
            {
                return base.PressKey(host, keys);
            }
 
            // Maps the chosen sample into screen coordinates of its series control and builds
            // labels from the intercepts found there.
            return GetLabels(FindIntercepts(host.ToScreenCoordinates(trace, dataSample, Host.GetSeriesControl(trace))), 0);
        }

        /// <summary>
        /// Prefers an exact frequency match. Otherwise it takes the nearest sample by distance, and
        /// ties go to the earlier sample because OrderBy is stable. An empty list gives null.
        /// </summary>
        private static DataSample FindClosestSample(double currentFrequency, IList<DataSample> samples)
        {
            return samples.FirstOrDefault(ds => ds.Frequency == currentFrequency) ?? samples.OrderBy(ds => Math.Abs(ds.Frequency - currentFrequency)).FirstOrDefault();
        }

        /// <summary>
        /// Steps moveDirection places from the closest sample and clamps to the ends of the list.
        /// If the focus lies between samples and the closest one is in the direction of travel,
        /// that sample is the first stop. With samples listed at 10, 20 and 30 and the focus at 18,
        /// +1 gives 20 and -1 gives 10. A step of +5 from index 1 clamps to 30, and a step of 0
        /// returns the closest sample.
        /// </summary>
        private static DataSample GetNextSample(double currentFrequency, DataSample closestSample, IList<DataSample> samples, int moveDirection)
        {
            int currentIndex = samples.IndexOf(closestSample);
            int index = currentIndex + moveDirection;

            if (currentFrequency != closestSample.Frequency && Math.Sign(closestSample.Frequency - currentFrequency) == Math.Sign(moveDirection))
            {
                index = currentIndex;
            }

            if (index < 0)
            {
                return samples.First();
            }

            if (index >= samples.Count)
            {
                return samples.Last();
            }

            return samples[index];
        }
    }
}
