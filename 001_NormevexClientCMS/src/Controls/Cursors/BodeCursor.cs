/*
 * Extends the polar cursor so that every trace is read at the sample nearest the mouse, rather
 * than each trace at its own nearest point. The base search picks the anchor intercept. Each other
 * trace is then matched to that anchor's sample by time, and matched by value instead when the
 * time search reports double.MaxValue as its distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Bode Cursor (Polar Cursor with special logic for Phase and IMPL traces)
    /// </summary>
    public class BodeCursor : PolarCursor
    {
        /// <inheritdoc />
        public BodeCursor()
        {
            Template = "BodeCrossHair";
        }

        /// <inheritdoc />
        protected override IList<Intercept> FindAllClosest(System.Windows.Point point, Func<Intercept, object> orderBy, IList<Trace> traces)
        {
            var closest = base.FindAllClosest(point, orderBy, traces);
            var results = new List<Intercept>
                {closest.FirstOrDefault(item => item.Trace != null)};

            // With no trace hit, the list holds only the null returned by FirstOrDefault.
            if (closest.All(item => item.Trace == null))
                return results;

            var closestToPos = closest.First(item => item.Trace != null);

            var otherTraces = traces.Where(t => t.Id != closestToPos.Trace.Id).ToList();

            foreach (var trace in otherTraces)
            {
                var newClosest = FindClosest(closestToPos.Sample, trace, GetTime);
                if (newClosest.DistanceSquared != double.MaxValue)
                    results.Add(newClosest);
                else
                {
                    // The value match is added whatever its distance turns out to be.
                    newClosest = FindClosest(closestToPos.Sample, trace, GetValue);
                    results.Add(newClosest);
                }
            }

            return results;
        }
    }
}
