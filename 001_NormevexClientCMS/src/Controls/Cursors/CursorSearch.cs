using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Search a chart for curves closest to a point
    /// </summary>
    public class CursorSearch
    {
        /// <summary>
        /// When the user holds the ctrl key down the key handler needs to 
        /// move the cursor more than one index on the data. Which index 
        /// to move the cursor is based on the size of the chart. The larger 
        /// the  chart is then the larger the step the cursor jumps.
        /// </summary>
        public const int LargeIncrementThreshold = 6;
        /// <summary>
        /// When the user holds the shift key on larger charts the 
        /// cursor moves to the beginning or end of the data
        /// </summary>
        public const int UltimateIncrementThreshold = 10000;
        /// <summary>
        /// When crtl key pressed the step is this size for larger charts
        /// </summary>
        public const int LargeIncrementSize = 10;
        /// <summary>
        /// Cursor on the chart to search for traces
        /// </summary>
        private readonly ICursorHost cursor;

        /// <summary>
        /// Initializes a new instance of the <see cref="CursorSearch"/> class
        /// Hosted by a Tracking Element
        /// </summary>
        public CursorSearch(ICursorHost cursor)
        {
            this.cursor = cursor;
            // With 700 intervals, a 1400-pixel-wide chart gives an X step of 2 pixels per key
            // step.
            Intervals = 700; // just a good nice round number
        }

        /// <summary>
        /// Gets or sets the number of screen posts per chart control
        /// </summary>
        public int Intervals { get; set; }

        /// <summary>
        /// Gets the Horizontal distance between positions
        /// </summary>
        private double IncrementRatioX
        {
            get
            {
                return cursor.ChartActualWidth/Intervals;
            }
        }

        
        /// <summary>
        /// Gets the Vertical distance between positions
        /// </summary>
        private double IncrementRatioY
        {
            get
            {
                return  cursor.ChartActualHeight / Intervals;
            }
        }

        /// <summary>
        /// From the starting sample move backwards or forwards 
        /// based on the mouse direction and return the sample
        /// </summary>
        /// <param name="startingSample">The first point to start looking from</param>
        /// <param name="trace">The trace to locate sample</param>
        /// <param name="keys">User keyboard forwards or backwards to move</param>
        /// <returns>The data point closest to location</returns>
        public DataSample FindIntercept(DataSample startingSample, Trace trace, int keys)
        {
            var direction = keys < 0 ? SearchDirection.Backward : SearchDirection.Forward;

            // A magnitude of 10000 or more jumps to the first or last non-null sample, and returns
            // null if the trace has none.
            if (Math.Abs(keys) >= UltimateIncrementThreshold)
            {
                DataSample sample = null;
                if (direction == SearchDirection.Forward)
                {
                    sample = trace.DataSamples.LastOrDefault(d => d != null);
                }
                else if (direction == SearchDirection.Backward)
                {
                    sample = trace.DataSamples.FirstOrDefault(d => d != null);
                }

                return sample;
            }

            // Counts of 1 to 5 move that many steps; anything from 6 up to the end-jump threshold
            // moves a fixed 10 steps.
            var delta = Math.Abs(keys) < LargeIncrementThreshold
                            ? Math.Abs(keys)
                            : LargeIncrementSize;

            var xRatioDelta = delta*IncrementRatioX;
            var yRatioDelta = delta*IncrementRatioY;

            // find closest sample to starting
            var startingIndex = trace.DataSamples
                .Where(d => d != null && !d.IsFabricated)
                .LastOrDefault(d => d.DateTime < startingSample.DateTime);

            var startIndex = startingIndex == null ? 0 : trace.DataSamples.IndexOf(startingIndex);

            var control = cursor.GetSeriesControl(trace);

            var actualStart = cursor.ToScreenCoordinates(trace, startingSample, control);
            // The two points form a box around the current screen position, delta steps wide in
            // each direction; the cursor moves once a sample leaves this box.
            var boxMinimum = new Point(actualStart.X - xRatioDelta, actualStart.Y - yRatioDelta);
            var boxMaximum = new Point(actualStart.X + xRatioDelta, actualStart.Y + yRatioDelta);
            var movement = direction == SearchDirection.Forward ? +1 : -1;
            // The neighbour behind the start in the direction of travel seeds interpolation for
            // the first sample examined.
            var lagging = startIndex + (-1) * movement;
            Point laggingPoint = new Point();
            DataSample laggingSample = null; 
            if (lagging >= 0 && lagging < trace.DataSamples.Count && trace.DataSamples[lagging] != null && !trace.DataSamples[lagging].IsFabricated)
            {
                laggingSample = trace.DataSamples[lagging];
                laggingPoint = cursor.ToScreenCoordinates(trace, laggingSample, control);
            }
            // the target location checked against where the cursor is now
            var target = trace.DataSamples[startIndex];
            var cursorAt = new Point(0,0);

            for (int x = startIndex; x < trace.DataSamples.Count && x >= 0; x += movement)
            {
                var sample = trace.DataSamples[x];
                if (sample != null)
                {
                    // convert sample time and values into a location
                    cursorAt = cursor.ToScreenCoordinates(trace, sample, control);

                    // only test samples in the search direction
                    if ((direction == SearchDirection.Forward && sample.DateTime > startingSample.DateTime) ||
                        (direction == SearchDirection.Backward && sample.DateTime < startingSample.DateTime))
                    {
                        // if either the x or y is different then we need to do some magick to find 
                        // a location between this point and the last that attaches the time value to the 
                        // value on the last sample
                        if (cursorAt.X >= boxMaximum.X || cursorAt.X <= boxMinimum.X || cursorAt.Y >= boxMaximum.Y ||
                            cursorAt.Y <= boxMinimum.Y)
                        {
                            if (laggingSample != null && startIndex < trace.DataSamples.Count && target != null && !target.IsFabricated)
                            {
                                // If the cursor time lies between the lagging and current samples,
                                // interpolation starts from the cursor's own position rather than
                                // the older sample.
                                if (SpeedFinder.Between(laggingSample.DateTime.Ticks, sample.DateTime.Ticks, startingSample.DateTime.Ticks))
                                {
                                    laggingPoint = cursor.ToScreenCoordinates(trace, startingSample, control);
                                    laggingSample = startingSample;
                                }
                            }

                            // if actual position will put the "cursor" off the edge the chart, then estimate where 
                            // cursor should be placed on the edge of the chart
                            if (laggingSample != null && SpeedFinder.Between(cursorAt.Y, laggingPoint.Y, boxMinimum.Y))
                            {
                                target = PointInterpolater.InterpolateSampleByRatio(laggingSample, sample, laggingPoint.Y, cursorAt.Y, boxMinimum.Y);
                                break;
                            }

                            // next chance
                            if (laggingSample != null && SpeedFinder.Between(cursorAt.Y, laggingPoint.Y, boxMaximum.Y))
                            {
                                target = PointInterpolater.InterpolateSampleByRatio(laggingSample, sample, laggingPoint.Y, cursorAt.Y, boxMaximum.Y);
                                break;
                            }

                            // next chance
                            if (laggingSample != null && SpeedFinder.Between(cursorAt.X, laggingPoint.X, boxMinimum.X))
                            {
                                target = PointInterpolater.InterpolateSampleByRatio(laggingSample, sample, laggingPoint.X, cursorAt.X, boxMinimum.X);
                                break;
                            }

                            // next chance
                            if (laggingSample != null && SpeedFinder.Between(cursorAt.X, laggingPoint.X, boxMaximum.X))
                            {
                                target = PointInterpolater.InterpolateSampleByRatio(laggingSample, sample, laggingPoint.X, cursorAt.X, boxMaximum.X);
                                break;
                            }

                            // default to current
                            target = sample;
                            break;
                        }
                    }
                }

                laggingSample = sample;
                laggingPoint = cursorAt;
            }

            target = target ?? startingSample;
            var targetPoint = cursor.ToScreenCoordinates(trace, target, control);
            // An interpolated or fallback result that does not move in the requested direction is
            // replaced by the starting sample and logged, so the cursor never steps backwards.
            if (direction == SearchDirection.Forward && (target.DateTime <= startingSample.DateTime))
            {
                target = startingSample; // Use the starting sample instead of fake sample for bode cursor assignment
                $"cursor went backwards! {actualStart} |box {boxMinimum} : {boxMaximum} |actual {laggingPoint} : {cursorAt} => {targetPoint}".AtError();
            }
            else if (direction == SearchDirection.Backward && (target.DateTime >= startingSample.DateTime))
            {
                target = startingSample;
                $"cursor when forwards! {actualStart} |box {boxMinimum} : {boxMaximum} |actual {laggingPoint} : {cursorAt} => {targetPoint}".AtError();
            }

            return target;
        }
    }
}
