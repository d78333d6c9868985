/*
 * Crosshair cursor that, on a two-sided spectrum whose samples start at negative frequencies, also
 * labels the mirrored position at the negated frequency, with order 1.
 */
using Normevex.Charting;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class FullSpectrumCursor : SpectrumCursor
    {
        public FullSpectrumCursor()
            : base(true)
        {
            Template = "CrossHairNoSync";
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<System.Windows.Point, DataSample, Trace>> intercepts, int order = 0)
        {
            List<ChartValueDisplay> list = new List<ChartValueDisplay>(base.GetLabels(intercepts, order));
            Tuple<System.Windows.Point, DataSample, Trace> tuple = intercepts.FirstOrDefault();
            // Only the first sample of the first trace decides whether the spectrum is two-sided.
            if (tuple != null && tuple.Item3.DataSamples.First().Frequency < 0)
            {
                System.Windows.Point p = Host.ToScreenCoordinates(Host.GetSeriesControl(tuple.Item3), -1.0 * intercepts.First().Item2.Frequency, intercepts.First().Item2.Double);
                list.Append(base.GetLabels(FindIntercepts(p), 1));
            }

            // Sorting by frequency lists the labels left to right, whichever side the cursor sits
            // on.
            list = list.OrderBy(r => r.Sample.Frequency).ToList();
            return list;
        }
    }
}
