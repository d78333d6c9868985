/*
 * Cursor that lines up the samples of several traces by timestamp, reading a sample's x-value as
 * its DateTime ticks. It keeps the first intercept that has a trace and matches every other trace
 * against that intercept's sample. A trace with no time match within tolerance falls back to the
 * speed matching inherited from PolarCursor. A null sample reads as 0, as in the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class BodeCursor:PolarCursor
    {
        public BodeCursor()
        {
            Template = "BodeCrossHair";
        }

        protected override double GetValue(DataSample sample)
        {
            if (sample == null)
            {
                return 0;
            }

            return sample.DateTime.Ticks;
        }

        protected override IList<Intercept> FindAllClosest(System.Windows.Point point, Func<Intercept, object> orderBy, IList<Trace> traces)
        {
            var intercepts = base.FindAllClosest(point, orderBy, traces);
            // Intercept is a struct, so FirstOrDefault yields a default intercept with a null
            // Trace when the base list is empty, and that intercept is returned alone.
            var result = new List<Intercept> {intercepts.FirstOrDefault()};
            if (intercepts.Any(x => x.Trace.IsNotNull()))
            {
                var closest = intercepts.First(x => x.Trace.IsNotNull());
                result[0] = closest;
                var otherTraces = traces.Where(t => t.Id != closest.Trace.Id).ToList();
                foreach (var trace in otherTraces)
                {
                    var xval = FindClosest(closest.Sample, trace, GetValue);
                    // FindClosest marks a failed match with double.MaxValue, so this test tells a
                    // time match apart from a miss.
                    if (xval.DistanceSquared != double.MaxValue)
                    {
                        result.Add(xval);
                    }
                    else
                    {
                        // base.GetValue is PolarCursor's speed reading, so a trace with no sample
                        // near the target time is matched by speed instead.
                        var yval = FindClosest(closest.Sample, trace, base.GetValue);
                        result.Add(yval);
                    }
                }
            }

            return result;
        }
    }
}
