/*
 * Cuts gaps into a sequence of plot samples by inserting null entries. Both axes are rescaled to
 * 1..100, so the threshold is a length in percent of the plot. Scanning from the last sample back,
 * a phase-trigger sample, or the last sample if requested, starts a measurement. The straight-line
 * steps before it are summed, and once the sum passes the threshold a null is inserted and copying
 * resumes. The output keeps the input order and stops after the given number of triggers.
 */
using Setpoint.Core.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class BlankBrightConverter
    {
        private const double DesiredScaleMin = 1;
        private const double DesiredScaleMax = 100;

        /// <summary>
        /// When true, the final sample starts a measurement just like a phase trigger.
        /// </summary>
        private readonly bool blankLastSample;
        /// <summary>
        /// Compared with the summed step lengths on the 1..100 scale.
        /// </summary>
        private readonly double percentThreshold;

        public BlankBrightConverter(bool blankLastSample, double percentThreshold)
        {
            this.blankLastSample = blankLastSample;
            this.percentThreshold = percentThreshold;
        }

        public List<DataSample> InsertBlanks(IList<DataSample> samples, in Interval xRange, in Interval yRange,
            double revolutions = 1024)
        {
            var desiredScale = new Interval(DesiredScaleMin, DesiredScaleMax);
            var xTransformation = xRange.GetTransformationTo(desiredScale);
            var yTransformation = yRange.GetTransformationTo(desiredScale);

            // Samples are pushed from last to first, so ToList returns them in input order.
            var clone = new Stack<DataSample>();
            var sideLengthSum = default(double);
            var shouldInsertBlank = default(bool);
            var dataloopsProcessed = 0;
            for (var i = samples.Count - 1; i >= 0; i--)
            {
                var currentSample = samples[i];

                // Samples walked while the sum is at or below the threshold are not pushed and
                // drop out of the result; triggers met here are neither counted nor checked.
                if (shouldInsertBlank)
                {
                    // The step is measured to the original neighbour, even if that neighbour was
                    // dropped.
                    var previousSample = samples[i + 1]; //Previous in this case
                    var start = new Vector(currentSample.Double, currentSample.Y);
                    var end = new Vector(previousSample.Double, previousSample.Y);
                    var sideLength = ComputeSideLengthInPercentScale(start, end, xTransformation, yTransformation);
                    sideLengthSum += sideLength;
                    if (sideLengthSum > percentThreshold)
                    {
                        // In the output the null sits between this sample and the later ones.
                        clone.Push(null);
                        clone.Push(currentSample);

                        shouldInsertBlank = false;
                    }
                }
                else
                {
                    if (samples[i].IsPhaseTrigger || (blankLastSample && i + 1 == samples.Count))
                    {
                        shouldInsertBlank = true;
                        sideLengthSum = 0;
                        clone.Push(currentSample);
                        dataloopsProcessed++;
                        // The trigger that reaches the count is kept and everything before it is
                        // dropped; with revolutions 2, the second trigger from the end is the
                        // earliest sample returned.
                        if (dataloopsProcessed >= revolutions) break;
                    }
                    else clone.Push(currentSample);
                }
            }

            return clone.ToList();
        }

        /// <summary>
        /// A step of 3 across and 4 up on the rescaled plane has length 5.
        /// </summary>
        private static double ComputeSideLengthInPercentScale(in Vector startPoint, in Vector endPoint,
            in Interval.LinearTransformation xTransformation,
            in Interval.LinearTransformation yTransformation)
        {
            var endX = xTransformation.Transform(endPoint.X);
            var endY = yTransformation.Transform(endPoint.Y);
            var startX = xTransformation.Transform(startPoint.X);
            var startY = yTransformation.Transform(startPoint.Y);

            var width = endX - startX;
            var height = endY - startY;
            return Math.Sqrt(width * width + height * height);
        }
    }
}
