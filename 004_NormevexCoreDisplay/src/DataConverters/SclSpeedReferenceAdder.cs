using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Marks a limited number of samples as cursors by setting their Size to CursorSize, so that
    /// only a sparse set of dots is drawn along an orbit-style curve.
    /// </summary>
    public class SclSpeedReferenceAdder : IDataConverter
    {
        public const double CursorSize = 8;
        public const int MaxDotsPerSclPlot = 15;
        private const int SectionsPerPlot = 5;
        private const int PointsPerSection = 1;

        #region IDataConverter members

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            if (container.IsNull())
                return;

            // NextSamples takes priority; AddSamples is used only when NextSamples is null or
            // empty.
            var samples = trace.NextSamples.IsNullOrEmpty() ? trace.AddSamples : trace.NextSamples;
            samples = samples ?? new List<DataSample>();
            // The axis length is the largest distance of any sample from the origin, rounded up;
            // for example a sample at (3, 4) gives 5. With no non-null samples the container's
            // amplitude maximum is used instead.
            var axisLength = samples.Any(x => x != null)
                                 ? Math.Ceiling(Math.Sqrt(samples.Where(x => x != null).Max(x => (x.Double * x.Double) + (x.Y * x.Y))))
                                 : container.AmplitudeMaximum;
            // The effective samples are passed as the existing curve so that cursors already
            // placed before the new samples are continued rather than restarted.
            AddCursors(trace.GetEffectiveSamples().ToList(), samples, axisLength);
        }


        /// <summary>
        /// Add cursor marks on the curves
        /// </summary>
        /// <param name="existing">The existing curves</param>
        /// <param name="newSamples">The new curves</param>
        /// <param name="scaleDistance">The distance of the axis </param>
        public void AddCursors(IList<DataSample> existing, IList<DataSample> newSamples, double scaleDistance)
        {
            // Fabricated samples never receive a cursor and do not count toward the step sizes.
            var curSamples = newSamples.Where(s => s != null && !s.IsFabricated).ToList();
            if (curSamples.IsNullOrEmpty())
                return;

            var stepDistanceX = 0.0;
            var stepDistanceY = 0.0;
            var maxX = 0.0;
            var maxY = 0.0;
            var minX = 0.0;
            var minY = 0.0;
            var start = curSamples.First().DateTime;
            var previousPoint = new Point();
            var dotCount = 0;
            if (existing.IsNotNull() && existing.Count > 0)
            {
                // A previous cursor is recognised only by its Size equalling CursorSize and by
                // lying before the first new sample, so any other code that sets Size to 8 will
                // also be treated as a cursor.
                var lastExistingCursor =
                    existing.LastOrDefault(e => e.IsNotNull() && e.Size == CursorSize && e.DateTime < start);
                if (lastExistingCursor.IsNotNull())
                {
                    previousPoint = new Point(lastExistingCursor.Double, lastExistingCursor.Y);
                    // The step sizes come from the existing curve, and dotCount continues from its
                    // cursors, so the total limit applies across both old and new samples.
                    GetXAndYStepSize(existing, out stepDistanceX, out stepDistanceY, out maxX, out minX, out maxY, out minY);
                    dotCount = existing.Count(s => s.IsNotNull() && s.Size == CursorSize);
                }
                else
                {
                    var analyzedData = curSamples.FirstOrDefault();
                    if (analyzedData.IsNotNull())
                    {
                        previousPoint = new Point(analyzedData.Double, analyzedData.Y);
                        GetXAndYStepSize(
                            curSamples,
                            out stepDistanceX,
                            out stepDistanceY,
                            out maxX,
                            out minX,
                            out maxY,
                            out minY);
                    }
                }
            }
            else
            {
                var firstSample = curSamples.FirstOrDefault();
                previousPoint = new Point(firstSample.Double, firstSample.Y);
                GetXAndYStepSize(
                    curSamples,
                    out stepDistanceX,
                    out stepDistanceY,
                    out maxX,
                    out minX,
                    out maxY,
                    out minY);
            }

            // Calculate the interval at which markers are placed on the curve
            CalculateIntervals(
                curSamples,
                previousPoint,
                stepDistanceX,
                stepDistanceY,
                scaleDistance,
                maxX,
                minX,
                maxY,
                minY,
                dotCount);
        }

        /// <summary>
        /// Finds the maxima and minima of the amplitude and the displacements of the samples. Fills in cursors
        /// if there are more changes in the amplitude or displacement than the predefined stepsize value. This value 
        /// limits the number of cursors that are placed on the orbit plot.
        /// </summary>
        /// <param name="samples">The samples to be plotted</param>
        /// <param name="previousPoint">The last added transformed sample</param>
        /// <param name="stepDistanceX">The stepsize of the x dimension</param>
        /// <param name="stepDistanceY">The stepsize of the y dimension</param>
        /// <param name="scaleDistance">The distance between the maximum and minimum x/y values</param>
        /// <param name="maxX">The maximum amplitude</param>
        /// <param name="minX">The minimum amplitude</param>
        /// <param name="maxY">The maximum value of the y displacement</param>
        /// <param name="minY">The minimum value of the y displacement</param>
        /// <param name="dotCount">The number of cursors that have already been added</param>
        private void CalculateIntervals(IList<DataSample> samples, Point previousPoint, double stepDistanceX, double stepDistanceY, double scaleDistance, double maxX, double minX, double maxY, double minY, int dotCount)
        {
            if (samples.IsNull())
                return;
            // When no cursor exists yet, the last sample is always marked so that the curve shows
            // at least one dot.
            if (dotCount == 0)
                samples.Last().Size = CursorSize;

            // Halving the axis length gives the radius. With an axis length of 10 the radius is 5,
            // each of the five sections is 1, so with one point per section consecutive dots must
            // differ by at least 1 in X or Y.
            scaleDistance /= 2;
            var scaleLimitStepX = scaleDistance / SectionsPerPlot; // Scale is divided in 5 parts
            var minStepDistReqPerPoint = scaleLimitStepX / PointsPerSection;
            var minStepX = minStepDistReqPerPoint;
            var minStepY = minStepDistReqPerPoint;

            for (var dataIndex = 0; dataIndex < samples.Count; dataIndex++)
            {
                var sample = samples[dataIndex];
                if (sample == null) continue;
            
                var currentPoint = new Point(sample.Double, sample.Y);
                var deltaX = CalculateDeltaX(previousPoint, currentPoint);
                var deltaY = CalculateDeltaY(previousPoint, currentPoint);

                // A sample close to the previous dot in both axes is skipped, unless it lies at an
                // extreme X or Y value or no dot has been placed yet.
                if (Math.Abs(deltaX) < stepDistanceX && Math.Abs(deltaY) < stepDistanceY && dotCount != 0 &&
                    sample.Double != maxX && sample.Y != maxY && sample.Double != minX && sample.Y != minY) continue;
                // Calculates the min x and y that are required between 2 dots so there aren't too much dots on one single sample
                var dotRequiredX = Math.Abs(deltaX) >= minStepX;
                var dotRequiredY = Math.Abs(deltaY) >= minStepY;
                var addDot = dotRequiredX || dotRequiredY || dotCount == 0;
                    // dotCount = 0 --> At least 1 dot needs to be made

                if (!addDot) continue;
                // previousPoint moves only when a dot is placed, so the deltas are always measured
                // from the last dot and not from the previous sample.
                previousPoint = currentPoint;
                sample.Size = CursorSize;
                dotCount++;

                // When the jump is at least 1.6 step sizes, the sample before it may also be
                // marked, but only if it is far enough from both neighbours. dotCount is increased
                // even when that extra dot is not set.
                if ((Math.Abs(deltaX) >= 1.6 * stepDistanceX || Math.Abs(deltaY) >= 1.6 * stepDistanceY) && dataIndex != 0)
                {
                    // If the difference between samples is too high, a second dot is added
                    var lastHalfPoint = new Point(samples.ElementAt(dataIndex - 1).Double, samples.ElementAt(dataIndex - 1).Y);
                    if (Math.Abs(CalculateDeltaX(lastHalfPoint, currentPoint)) >= minStepX || Math.Abs(CalculateDeltaY(lastHalfPoint, currentPoint)) >= minStepY)
                    {
                        if (Math.Abs(CalculateDeltaX(previousPoint, lastHalfPoint)) >= minStepX || Math.Abs(CalculateDeltaY(previousPoint, lastHalfPoint)) >= minStepY)
                        {
                            // This check compares against previousPoint, which has already been
                            // moved to the current point, so the extra dot is tested against the
                            // current sample twice.
                            samples.ElementAt(dataIndex - 1).Size = CursorSize;
                        }
                    }
                    dotCount++;
                }


                // The loop stops once dotCount exceeds twice MaxDotsPerSclPlot, which is more than
                // 30 counted dots; dots taken from the existing curve count toward this limit.
                if (dotCount > 2 * MaxDotsPerSclPlot)
                    break;
            }
        }

        /// <summary>
        /// Calculate the difference between the two x-coordinates
        /// </summary>
        /// <param name="previous">The previous point</param>
        /// <param name="current">The current point</param>
        /// <returns>The distance between the two x-coordinates</returns>
        private double CalculateDeltaX(Point previous, Point current)
        {
            return current.X - previous.X;
        }

        /// <summary>
        /// Calculate the difference between the two y-coordinates
        /// </summary>
        /// <param name="previous">The previous point</param>
        /// <param name="current">The current point</param>
        /// <returns>The distance between the two y-coordinates</returns>
        private double CalculateDeltaY(Point previous, Point current)
        {
            return current.Y - previous.Y;
        }

        /// <summary>
        /// Calculates the amount of display units for a point on the serie.
        /// </summary>
        /// <param name="samples">Complete list of samples</param>
        /// <param name="stepSizeX">Minimum X step size to calculate</param>
        /// <param name="stepSizeY">Minimum Y step size to calculate</param>
        /// <param name="maxX">The returned max X value</param>
        /// <param name="minX">The returned min X value</param>
        /// <param name="maxY">The returned max Y value</param>
        /// <param name="minY">The returned min Y value</param>
        private void GetXAndYStepSize(IList<DataSample> samples, out double stepSizeX, out double stepSizeY, out double maxX, out double minX, out double maxY, out double minY)
        {
            // The minimum and maximum start at the opposite extremes so that the first non-null
            // sample replaces them. If every sample is null, the extremes stay at those starting
            // values and the step sizes overflow to infinity.
            maxX = double.MinValue;
            minX = double.MaxValue;
            maxY = maxX;
            minY = minX;
            foreach (var value in samples)
            {
                if (value.IsNotNull())
                {
                    // Checking for new maxima and minima
                    if (value.Double > maxX)
                        maxX = value.Double;
                    if (value.Y > maxY)
                        maxY = value.Y;
                    if (value.Double < minX)
                        minX = value.Double;
                    if (value.Y < minY)
                        minY = value.Y;
                }
            }
            // Only allowing a certain number of dots so stepsize is needed (out parameters starting here)
            const int NumberOfSamples = MaxDotsPerSclPlot;
            // Each step is one fifteenth of the value range; for example an X range from -3 to 3
            // gives a step of 0.4.
            stepSizeX = Math.Abs((maxX - minX) / NumberOfSamples);
            stepSizeY = Math.Abs((maxY - minY) / NumberOfSamples);
        }

        #endregion
    }
}
