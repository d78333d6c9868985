using System.Windows;

using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    /// <summary>
    /// Defines an intercept of a specified mouse point located close (by proximity) to
    /// the closest neighbor among the samples of the trace whose path intersects the given point
    /// </summary>
    public struct Intercept
    {
        /// <summary>
        /// The screen (as viewed in the plot area) coordinates of the intercept-point between the vertical
        /// line created by the traversal of the cursor, and the trace.
        /// </summary>
        public readonly Point Point;

        /// <summary>
        /// The data sample which intersects the orthogonal line of cursor travel (y == 90 degrees)
        /// </summary>
        public readonly DataSample Sample;

        /// <summary>
        /// The relevant trace.
        /// </summary>
        public readonly Trace Trace;

        /// <summary>
        /// The distance of the intercept from the sample which has the perpendicular path to the mouse
        /// traversal straight-line path.
        /// </summary>
        public readonly double DistanceSquared;


        /// <summary>
        /// DistanceSquared holds whatever distance the caller passes in. FindClosest passes the
        /// absolute difference in GetValue units, and passes double.MaxValue when there is no
        /// match.
        /// </summary>
        public Intercept(
            Point point,
            DataSample sample,
            Trace trace,
            double distanceSquared)
        {
            Point = point;
            Sample = sample;
            Trace = trace;
            DistanceSquared = distanceSquared;
        }
    }
}
