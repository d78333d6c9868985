/*
 * Base for cursors that find traces along the X axis: FindAllClosest gathers the X-axis intercepts
 * of every trace, and FilterListToOnePerTrace narrows them to one per trace as tuples of point,
 * sample and trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core.Domain.CMS;
using Setpoint.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public abstract class SpectrumCursor : SimpleCursor
    {
        /// <summary>
        /// Each subclass chooses whether the cursor starts active.
        /// </summary>
        protected SpectrumCursor(bool isActiveByDefault)
        {
            IsActive = isActiveByDefault;
        }

        protected override List<Tuple<Point, DataSample, Trace>> FilterListToOnePerTrace(Point point, IList<Intercept> closest)
        {
            closest = SelectOnePerTrace(point, closest);

            return closest.Select(c => Tuple.Create(c.Point, c.Sample, c.Trace)).ToList();
        }

        protected override IList<Intercept> FindAllClosest(Point point, Func<Intercept, dynamic> orderBy, IList<Trace> traces)
        {
            var closest = new List<Intercept>();
            foreach (var trace in traces)
            {
                closest.AddRange(FindXAxisIntercepts(point, trace));
            }
            return closest;
        }
    }
}
