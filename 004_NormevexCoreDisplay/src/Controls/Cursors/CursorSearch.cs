/*
 * Steps a cursor along a trace from a starting sample to the point where the trace leaves a
 * screen-space box centred on that sample. FindIntercept sizes the box from the key count and from
 * the chart's actual width and height divided by Intervals. It then walks DataSamples forward or
 * backward from the last real sample before the start. When a sample lands on or past a box edge,
 * the result is interpolated between that sample and the previous one at the edge it crosses. A
 * final check falls back to the starting sample if the result is not on the requested side in
 * time.
 */
using System;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    /// <summary>
    /// Contains the base logic necessary to locate a cursor point on a given trace
    /// </summary>
    public class CursorSearch
    {
        /// <summary>
        /// Projects samples to screen coordinates and supplies the chart's actual size; every box
        /// and edge test runs in these screen units.
        /// </summary>
        private ICursorHost cursor;
        public static double CursorSearchLargeIncrement = 15;

        /// <summary>
        /// DataSample intervals that are searched for an intercept.
        /// </summary>
        public double Intervals { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="cursor">The cursor host</param>
        public CursorSearch(ICursorHost cursor)
        {
            this.cursor = cursor;
            // The box half-size per key is the chart size divided by this value: a 1400-pixel-wide
            // chart gives 2 pixels per key step.
            this.Intervals = 700;
        }

        /// <summary>
        /// Gathers a new DataSample based on a given sample
        /// </summary>
        /// <param name="starting_sample">The point used as the basis for finding a new DataSample</param>
        /// <param name="trace">The trace from which to pull a new DataSample</param>
        /// <param name="keys">The next direction from the starting point to find a relevant DataSample</param>
        /// <returns></returns>
        public DataSample FindIntercept(DataSample starting_sample, Trace trace, int keys)
        {
            Point original_point = cursor.ToScreenCoordinates(trace, starting_sample);

            // Up to five keys scale the step linearly; anything larger is capped at ten. For
            // example, keys = -3 gives 3, and keys = 8 gives 10.
            double multiple = Math.Abs(keys) <= 5 ? Math.Abs(keys) : 10;

            double width = multiple * CalculateRatioIncrementX(Intervals);
            double height = multiple * CalculateRatioIncrementY(Intervals);

            // Zero keys counts as Forward, but a multiple of 0 makes the box a single point, so
            // the first later sample is already outside it.
            SearchDirection search_direction = keys < 0
                ? SearchDirection.Backward
                : SearchDirection.Forward;

            // Null and fabricated samples are skipped when choosing where the walk begins; if no
            // real sample precedes the start time, the walk begins at index 0.
            var starting_index = trace.DataSamples.Where(d => d != null && !d.IsFabricated)
                .LastOrDefault(d => d.DateTime < starting_sample.DateTime);

            int index = starting_index == null ? 0 : trace.DataSamples.IndexOf(starting_index);
            // Find our search box
            Point dataBoxUL = new Point(original_point.X - width, original_point.Y - height);
            // The box spans twice width by twice height around the starting point; these corners
            // are the edges the trace must reach.
            Point dataBoxLR = new Point(original_point.X + width, original_point.Y + height);


            Point location = new Point();
            DataSample inBoundsSample = null;
            int direction = (search_direction == SearchDirection.Forward) ? 1 : -1;

            // This is the sample just behind the walk's first index (index - 1 when going forward,
            // index + 1 when going backward), so the first step already has a previous point to
            // interpolate from.
            var start_search_index = index + -1 * direction;

            Point oldLocation = new Point();
            DataSample oldDataPoint = null;

            // An empty DataSamples list makes this indexer throw, so the trace must hold at least
            // one sample.
            var inBoundsDataPoint = trace.DataSamples[index];

            if (start_search_index >= 0 && start_search_index < trace.DataSamples.Count
                && trace.DataSamples[start_search_index] != null
                && !trace.DataSamples[start_search_index].IsFabricated)
            {
                oldDataPoint = trace.DataSamples[start_search_index];
                oldLocation = cursor.ToScreenCoordinates(trace, oldDataPoint);
            }


            // The walk stops at either end of the list. A null sample leaves location unchanged
            // but clears oldDataPoint, so the next step cannot interpolate.
            for (int i = index; i < trace.DataSamples.Count && i >= 0; i += direction)
            {
                
                inBoundsSample = trace.DataSamples[i];
                if (inBoundsSample != null)
                {
                    location = cursor.ToScreenCoordinates(trace, inBoundsSample);
                    // Samples at or behind the start time in the walk direction are only recorded
                    // as the previous point, never returned.
                    if (search_direction == SearchDirection.Forward && inBoundsSample.DateTime > starting_sample.DateTime ||
                        search_direction == SearchDirection.Backward && inBoundsSample.DateTime < starting_sample.DateTime)
                    {
                        // Landing exactly on an edge counts as leaving the box.
                        if (location.X >= dataBoxLR.X
                        || location.X <= dataBoxUL.X
                        || location.Y >= dataBoxLR.Y
                        || location.Y <= dataBoxUL.Y)
                        {
                            // If the start time falls between the previous and current sample, the
                            // segment is rebuilt from the starting sample itself, so interpolation
                            // begins at the cursor rather than at an older sample.
                            if (oldDataPoint != null && index < trace.DataSamples.Count && inBoundsDataPoint != null && !inBoundsDataPoint.IsFabricated)
                            {
                                if (SpeedFinder.Between(oldDataPoint.DateTime.Ticks, inBoundsSample.DateTime.Ticks, starting_sample.DateTime.Ticks))
                                {
                                    oldLocation = cursor.ToScreenCoordinates(trace, starting_sample);
                                    oldDataPoint = starting_sample;
                                }
                            }
                            // Edges are tried in a fixed order (top, bottom, left, right), and the
                            // first one the segment spans decides the interpolated result.
                            if (oldDataPoint != null && SpeedFinder.Between(location.Y, oldLocation.Y, dataBoxUL.Y))
                            {
                                inBoundsDataPoint = PointInterpolater.InterpolateSampleByRatio(oldDataPoint, inBoundsSample, oldLocation.Y, location.Y, dataBoxUL.Y);
                                break;
                            }
                            if (oldDataPoint != null && SpeedFinder.Between(location.Y, oldLocation.Y, dataBoxLR.Y))
                            {
                                inBoundsDataPoint = PointInterpolater.InterpolateSampleByRatio(oldDataPoint, inBoundsSample, oldLocation.Y, location.Y, dataBoxLR.Y);
                                break;
                            }
                            if (oldDataPoint != null && SpeedFinder.Between(location.X, oldLocation.X, dataBoxUL.X))
                            {
                                inBoundsDataPoint = PointInterpolater.InterpolateSampleByRatio(oldDataPoint, inBoundsSample, oldLocation.X, location.X, dataBoxUL.X);
                                break;
                            }
                            if (oldDataPoint != null && SpeedFinder.Between(location.X, oldLocation.X, dataBoxLR.X))
                            {
                                inBoundsDataPoint = PointInterpolater.InterpolateSampleByRatio(oldDataPoint, inBoundsSample, oldLocation.X, location.X, dataBoxLR.X);
                                break;
                            }
                            // No edge lies between the two points, for example when there is no
                            // previous point, so the sample outside the box is taken as is.
                            inBoundsDataPoint = inBoundsSample;
                            break;
                        }
                    }
                }

                
                // Carried forward so the next iteration can interpolate across the segment that
                // ends at this sample.
                oldDataPoint = inBoundsSample;
                oldLocation = location;
            }
            // Time guard: a result that is not strictly later (Forward) or earlier (Backward) than
            // the start is replaced by the starting sample and logged with the box and the last
            // segment.
            inBoundsDataPoint = inBoundsDataPoint ?? starting_sample;
            Point inBoundsLoc = cursor.ToScreenCoordinates(trace, inBoundsDataPoint);
            if(search_direction == SearchDirection.Forward)
            {
                if (inBoundsDataPoint.DateTime <= starting_sample.DateTime)
                {
                    inBoundsDataPoint = starting_sample;
                    Log.AtError("cursor went backwards! " + original_point + " |box " + dataBoxUL + " : " + dataBoxLR + " |actual " + oldLocation + " : " + location + " => " + inBoundsLoc);
                }
            }
            else if (search_direction == SearchDirection.Backward)
            {
                if (inBoundsDataPoint.DateTime >= starting_sample.DateTime)
                {
                    inBoundsDataPoint = starting_sample;
                    Log.AtError("cursor when forwards! " + original_point + " |box " + dataBoxUL + " : " + dataBoxLR + " |actual " + oldLocation + " : " + location + " => " + inBoundsLoc);
                }
            }
            return inBoundsDataPoint;
        }

        /// <summary>
        /// Calculates the horizontal bounding box for the cursor search.
        /// </summary>
        /// <param name="increment">The amount of horizontal data to search for</param>
        /// <returns></returns>
        double CalculateRatioIncrementX(double increment)
        {
            double length = cursor.ChartActualWidth;
            // With increment 0 the double division yields infinity instead of throwing.
            double ratio = length / increment;
            return ratio;
        }

        /// <summary>
        /// Calculates the vertical bounding box for the cursor search.
        /// </summary>
        /// <param name="increment">The amount of vertical data to search for</param>
        /// <returns></returns>
        double CalculateRatioIncrementY(double increment)
        {
            double length = cursor.ChartActualHeight;
            double ratio = length / increment;
            return ratio;
        }
    }
}
