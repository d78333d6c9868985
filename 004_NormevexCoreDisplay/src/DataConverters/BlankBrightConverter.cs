using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Setpoint.Core.Client.Helpers;
using System.Windows;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Blanks the start of each revolution of a phase-triggered trace so each turn reads as its own
    /// stroke.
    /// </summary>
    public class BlankBrightConverter
    {
        private const double DesiredScaleMin = 1;
        private const double DesiredScaleMax = 100;

        private readonly bool blankLastSample;
        private readonly double percentThreshold;

        public BlankBrightConverter(bool blankLastSample, double percentThreshold)
        {
            this.blankLastSample = blankLastSample;
            this.percentThreshold = percentThreshold;
        }

        /// <summary>
        /// Walks backwards from the newest sample. After a trigger, samples are skipped until their
        /// summed segment length passes the threshold, then a null gap is pushed before that
        /// sample. The stack reverses the walk, so output is in time order. Stops once the
        /// revolution count is reached, so only the newest revolutions are kept.
        /// </summary>
        public List<DataSample> InsertBlanks(IList<DataSample> samples, Interval xRange,Interval yRange, double revolutions = 1024)
        {
            // Working in a normalized space allows us to compute the length of a line segment
            // without considering the differential scale of the y-axis.  For example, if the x-axis is
            // from 0 to 1 and the y-axis is from 0 to 1000, then a visual line segment of points
            // (0,0) and (1,100) should be considered the same as (0,0) and (1,10).  The normalized
            // space performs this normalization for us.  This analysis essentially asks, "how long is
            // each segment of the brightness signal, as a percentage?"
            var transformationRange = new Interval(DesiredScaleMin, DesiredScaleMax);
            var xTransformation = xRange.GetTransformationTo(transformationRange);
            var yTransformation = yRange.GetTransformationTo(transformationRange);

            var blankedSamples = new Stack<DataSample>();
            double curSideLength = 0;
            bool insertBlanks = false;
            int revs = 0;
            for (var i = samples.Count - 1; i >= 0; i--) {
                var curSample = samples[i];
                if (insertBlanks) {
                    // Safe because insertBlanks is only set after the sample at i has been
                    // visited, so i + 1 is in range.
                    var nextSample = samples[i + 1];
                    var curPoint = new Vector(curSample.Double, curSample.Y);
                    var nextPoint = new Vector(nextSample.Double, nextSample.Y);
                    var sideLength = ComputeSideLengthInPercentScale(curPoint, nextPoint, xTransformation, yTransformation);
                    curSideLength += sideLength;
                    // The threshold is in percent of the 1–100 normalized plot, so 10 means a
                    // tenth of the plotted diagonal-free span along either axis.
                    if (curSideLength > this.percentThreshold) {
                        blankedSamples.Push(null);
                        blankedSamples.Push(curSample);
                        insertBlanks = false;
                    }
                }
                else if (samples[i].IsPhaseTrigger || (this.blankLastSample && ((i + 1) == samples.Count)))
                {
                    insertBlanks = true;
                    curSideLength = 0;
                    blankedSamples.Push(curSample);
                    revs++;
                    if (revs >= revolutions) {
                        break;
                    }
                }
                else {
                    blankedSamples.Push(curSample);
                }
            }

            return blankedSamples.ToList();
        }

        private static double ComputeSideLengthInPercentScale(Vector startPoint, Vector endPoint, 
            Interval.LinearTransformation xTransformation, Interval.LinearTransformation yTransformation) {
            var transformedEndX = xTransformation.Transform(endPoint.X);
            var transformedEndY = yTransformation.Transform(endPoint.Y);
            var transformedStartX = xTransformation.Transform(startPoint.X);
            var transformedStartY = yTransformation.Transform(startPoint.Y);
            var deltaX = transformedEndX - transformedStartX;
            var deltaY = transformedEndY - transformedStartY;
            return ComputeSideLength(deltaX, deltaY);

        }

        private static double ComputeSideLength(double horizontalSideLength, double verticalSideLength)
        {
            return Math.Sqrt(horizontalSideLength * horizontalSideLength + verticalSideLength * verticalSideLength);
        }
    }
}
