/*
 * Base for cursors whose subclass chooses whether they start active. Instead of a ranked
 * nearest-match search, it gathers every FindXAxisIntercepts result for each trace and then
 * reduces the list with SelectOnePerTrace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.Controls;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System.Windows;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public abstract class SelectableCursor : SampleBySampleCursor
    {
        protected SelectableCursor(bool isActiveByDefault)
        {
            IsActive = isActiveByDefault;
        }

        protected override List<Tuple<Point, DataSample, Trace>> FilterListToOnePerTrace(Point point, IList<Intercept> closest)
        {
            closest = SelectOnePerTrace(point, closest);
            return closest.Select(c => Tuple.Create(c.Point, c.Sample, c.Trace)).ToList();
        }

        /// <summary>
        /// orderBy is not used here, and a trace can contribute several intercepts;
        /// FilterListToOnePerTrace reduces them to one per trace later.
        /// </summary>
        protected override IList<Intercept> FindAllClosest(Point point, Func<Intercept, object> orderBy,
                        IList<Trace> traces)
        {
            List<Intercept> output = new List<Intercept>();

            foreach (Trace t in traces)
            {
                output.AddRange(FindXAxisIntercepts(point, t));
            }

            return output;
        }
    }
}
