using Normevex.Core.Domain.CMS;
using System.Windows;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Represents an intercept with a trace line: point, sample, trace and squared distance.
    /// </summary>
    public readonly struct Intercept
    {
        /// <summary>
        /// Screen position of the intercept.
        /// </summary>
        public readonly Point Point;
        public readonly DataSample Sample;
        public readonly Trace Trace;
        /// <summary>
        /// Kept squared so closest-trace comparisons need no square root.
        /// </summary>
        public readonly double DistanceSquared;

        public Intercept(Point point, DataSample sample, Trace trace, double distanceSquared)
        {
            Point = point;
            Sample = sample;
            Trace = trace;
            DistanceSquared = distanceSquared;
        }
    }
}
