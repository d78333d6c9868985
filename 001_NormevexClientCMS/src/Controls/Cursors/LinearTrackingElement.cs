using Normevex.Core.Domain.CMS;
using System;
using System.Linq;
using System.Windows;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class LinearTrackingElement : TrackingElement
    {
        public LinearTrackingElement()
        {
            Cursors.Add(new LinearCursor());
        }

        public string Template
        {
            set
            {
                foreach (var cursor in Cursors)
                {
                    ((SimpleCursor)cursor).Template = value;
                }
            }
        }

        public override ChartValueDisplay GetLabel(Trace trace, string cursorName, Guid type, int order)
        {
            ChartValueDisplay display = base.GetLabel(trace, cursorName, type, order);

            // With no stored sample, the cursor falls back to the trace's peak so it opens on the
            // highest amplitude.
            if (trace.DataSamples.Count > 0 && display.Sample == null)
            {
                // Find the maximum value within the data sample
                double maxAmp = Double.MinValue;
                foreach (DataSample t in trace.DataSamples)
                {
                    if (t != null && t.Double > maxAmp)
                        maxAmp = t.Double;
                }
                // Picks the first sample equal to the peak; leaves the label as it is when no
                // sample holds a number, since max would be null.
                DataSample max = trace.DataSamples.FirstOrDefault(x => x != null && x.Double == maxAmp);
                if (max != null)
                {
                    display.Sample = max;
                    display.Visibility = Visibility.Visible;
                    display.Point = new Point(max.Frequency, max.Double);
                }
            }

            return display;
        }
    }
}
