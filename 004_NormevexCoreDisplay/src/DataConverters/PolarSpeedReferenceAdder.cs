/*
 * Inserts reference samples into a polar trace wherever the speed of two neighbouring valid
 * samples crosses a multiple of RPMInterval. Convert picks the sample list and derives a minimum
 * amplitude spacing from the largest Double, then AddReferences walks adjacent pairs and hands
 * each crossing to InsertSpeed. InsertSpeed inserts interpolated samples in place and returns the
 * shifted index, and the last inserted sample is carried between calls to thin out markers lying
 * too close together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;

namespace Normevex.CoreDisplay.DataConverters
{
    public class PolarSpeedReferenceAdder : IDataConverter
    {
        public PolarSpeedReferenceAdder()
        {
            this.RangeDivisor = 7;
            this.RPMInterval = 10;
            this.PhaseInterval = 15;
        }

        public int RPMInterval { get; set; }

        public int RangeDivisor { get; set; }

        public float PhaseInterval { get; set; }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // NextSamples is preferred; AddSamples is used only when NextSamples is null or empty.
            var samples = trace.NextSamples.IsNullOrEmpty() ? trace.AddSamples : trace.NextSamples;

            if (!samples.IsNullOrEmpty())
            {
                // If every sample is null the peak falls back to 0.1; a peak Double of 14 with
                // RangeDivisor 7 gives a spacing of 2.
                var maxDouble = samples.Any(x => x != null) ? samples.Where(x => x != null).Max(x => x.Double) : 0.1;
                AddReferences(samples, (maxDouble / this.RangeDivisor));
            }
        }

        private void AddReferences(List<DataSample> samples, double minimumDouble)
        {
            // lastSample starts as the first sample and afterwards tracks the last inserted marker
            // across all pairs.
            DataSample lastSample = samples.First();
            for (int i = 1; i < samples.Count; i++)
            {
                DataSample prevSample = samples[i - 1];
                DataSample curSample = samples[i];
                if (prevSample != null && curSample != null)
                {
                    if (prevSample.Status.HasFlag(DataStatus.Valid) && curSample.Status.HasFlag(DataStatus.Valid))
                    {
                        // Integer division buckets the speed: with RPMInterval 10, speeds 23 and
                        // 29 are both bucket 2 and 31 is bucket 3.
                        var prevFactor = (long)prevSample.Speed / this.RPMInterval;
                        var curFactor = (long)curSample.Speed / this.RPMInterval;
                        if (prevFactor != curFactor)
                        {
                            // The returned index points at curSample after any inserts, so the
                            // loop continues with it and the following sample.
                            i = InsertSpeed(samples, i, ref lastSample, minimumDouble);
                        }
                    }
                }
            }
        }

        private int InsertSpeed(List<DataSample> samples, int i, ref DataSample lastSample, double minimumDouble)
        {
            DataSample prevSample = samples[i - 1];
            DataSample curSample = samples[i];

            double diff = prevSample.Speed - curSample.Speed;
            // count is the number of boundaries crossed: 23 to 47 gives 4 - 2 = 2 (30 and 40), and
            // 47 to 23 gives -2, which is made positive below.
            int count = (int)((long)curSample.Speed / this.RPMInterval - (long)prevSample.Speed / this.RPMInterval);

            int direction = (diff <= 0) ? this.RPMInterval : -1 * this.RPMInterval;
            count = Math.Abs(count);

            // Rounds prevSample down to a boundary; rising moves one step up (23 gives 30),
            // falling stays (47 gives 40).
            double startSpeed = (int)prevSample.Speed / this.RPMInterval * this.RPMInterval;
            if (diff <= 0)
            {
                startSpeed += direction;
            }

            long remainder;
            Math.DivRem((long)curSample.Speed, this.RPMInterval, out remainder);
            // A whole-number current speed lying exactly on a boundary is marked itself and needs
            // no insert, so 23 to 40 inserts only 30.
            if ((long)curSample.Speed == curSample.Speed && remainder == 0)
            {
                curSample.Size = 6;
                count--;
            }

            Math.DivRem((long)prevSample.Speed, this.RPMInterval, out remainder);
            if ((long)prevSample.Speed == prevSample.Speed && remainder == 0)
            {
                prevSample.Size = 6;
                // Falling from a boundary: that boundary is the start sample itself, so the
                // markers start at the next one below.
                if (diff > 0)
                {
                    startSpeed += direction;
                    count--;
                }
            }

            while (count > 0)
            {
                DataSample newSample = PointInterpolater.InterpolateSampleByRatio(prevSample, curSample, prevSample.Speed, curSample.Speed, startSpeed);
                // A marker is inserted when it is the first, when its Double differs from the last
                // marker by more than minimumDouble, or when the current amplitude exceeds twice
                // that and Y has moved more than PhaseInterval; skipped boundaries still advance
                // count and startSpeed.
                if (lastSample == null
                    || Math.Abs(lastSample.Double - newSample.Double) > minimumDouble
                    || ((curSample.Double > (minimumDouble * 2)) && Math.Abs(lastSample.Y - newSample.Y) > this.PhaseInterval))
                {
                    newSample.Size = 6;
                    newSample.RawY = newSample.Y.ToUnitPhase();
                    // Inserting at i and then incrementing keeps curSample after the new markers.
                    samples.Insert(i, newSample);
                    i++;
                    lastSample = newSample;
                }

                count--;
                startSpeed += direction;
            }

            return i;
        }
    }
}
