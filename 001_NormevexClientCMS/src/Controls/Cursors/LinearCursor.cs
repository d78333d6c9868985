/*
 * Reduces the intercepts to one per trace, all anchored on the first intercept that has a sample,
 * then orders them by squared distance and turns them into point, sample and trace tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Mindscape.WpfElements.Charting;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Linear Cursor shows the value of the traces at the selected x (i.e. time)
    /// </summary>
    public class LinearCursor : SimpleCursor
    {
        /// <inheritdoc />
        protected override List<Tuple<System.Windows.Point, DataSample, Trace>> FilterListToOnePerTrace(System.Windows.Point point, IList<Intercept> closest)
        {
            return SelectClosetOnePerTrace(closest)
                    .OrderBy(c => c.DistanceSquared)
                    .Select(c => Tuple.Create(c.Point, c.Sample, c.Trace))
                    .ToList();
        }

        /// <inheritdoc />
        protected static List<Intercept> SelectClosetOnePerTrace(IList<Intercept> closest)
        {
            if (closest.All(x => x.Sample == null))
            {
                return new List<Intercept>();                
            }

	        // The anchor is the first entry with a sample in the given order, which is not
	        // necessarily the closest one.
	        var target = closest.First(x => x.Sample != null).Sample.DateTime;
	        var targetPos = closest.First(x => x.Sample != null).Point;

            // Per trace, the smallest vertical screen gap to the anchor wins, then the nearest
            // time: with the anchor at Y 100, intercepts at Y 98 and Y 110 keep Y 98.
            return closest
                .Where(x => x.Sample != null)
                .GroupBy(x => x.Trace)
                .Select(g => g.OrderBy(x => Math.Abs(x.Point.Y - targetPos.Y))
                    .ThenBy(x => Math.Abs(x.Sample.DateTime.Ticks - target.Ticks))
                    .FirstOrDefault())
                .ToList();
        }
    }
}
