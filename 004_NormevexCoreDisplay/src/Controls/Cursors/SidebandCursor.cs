/*
 * Builds the labels for a sideband cursor: a row of evenly spaced cursor lines centred on the
 * frequency of the first intercept, one per sideband. It takes the spacing from the host's stored
 * label or defaults it from the axis span, and keeps it inside the visible axis. For each sideband
 * frequency it asks the base cursor for the labels where that frequency meets the traces. It then
 * sorts the lines by frequency and styles them. The Difference setter pushes a new spacing onto
 * lines already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core.Domain.CMS;
using Normevex.Client.CMS.Controls;
using Normevex.Client.CMS.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class SidebandCursor : SpectrumCursor
    {
        /// <summary>
        /// Created with Guid.NewGuid(), so the id is fresh on each run and only identifies this
        /// cursor type within the running process.
        /// </summary>
        public static readonly Guid SidebandType = Guid.NewGuid();
        public int SidebandsCount { get; set; }
        private double difference;

        public double Difference
        {
            get { return difference; }
            set
            {
                // Each existing line gets the new spacing as its DeltaX. Before the first
                // GetLabels call CursorLines is null and only the field is stored.
                difference = value;
                if (CursorLines != null)
                    CursorLines.Each(x => x.DeltaX = difference);
            }
        }

        public SidebandCursor() :
            base(false)
        {
            // Common Properties
            VerticalTemplate = "DragVerticalLine";
            CursorTypeId = SidebandType;
            Name = "Sideband";
            Template = "SidebandLine";
            AddVertical = false;
            // Gives ten sidebands either side of the centre line.
            SidebandsCount = 21;
        }
        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            if (!intercepts.Any()) return new List<ChartValueDisplay>();

            CursorLines = new List<ChartValueDisplay>();

            var trace = intercepts.First().Item3;
            var label = Host.GetLabel(trace, Name, SidebandType);

            // The stored DeltaX is the spacing between neighbouring sidebands, in frequency units.
            var okdifference = label.DeltaX;

            // Default to 1 / 100 of distance from Xmin to Xmax
            var trackingElement = Host as TrackingElement;
            if (okdifference == 0 && trackingElement != null)
                okdifference = 0.01 * (trackingElement.ChartXAxisActualMaximum - trackingElement.ChartXAxisActualMinimum);

            var center = intercepts.First().Item2.Frequency;
            var yValue = intercepts.First().Item2.Double;

            if (trackingElement != null)
            {
                var distanceToMin = Math.Abs(trackingElement.ChartXAxisActualMinimum - center);
                var distanceToMax = Math.Abs(trackingElement.ChartXAxisActualMaximum - center);
                // The spacing is shrunk only when it overshoots the distance to both axis ends.
                // For example, with an axis of 0–1000, a centre of 400 and a spacing of 700, the
                // distances are 400 and 600, so the spacing becomes 0.99 × 600 = 594 with its sign
                // kept.
                if (Math.Abs(okdifference) > distanceToMin && Math.Abs(okdifference) > distanceToMax)
                    okdifference = 0.99 * Math.Sign(okdifference) * Math.Max(distanceToMax, distanceToMin);
            }

            // We only want one pair of top overlay labels
            var topFound = false;

            // Integer division: a count of 21 gives -10, so the loop covers offsets -10 to +10. An
            // even count of 20 also gives -10, so the offsets run from -10 to +9.
            var middle = SidebandsCount / 2 * -1;

            for (var sideband = 0; sideband < SidebandsCount; sideband++)
            {
                // For example, with a centre of 100 and a spacing of 5, the frequencies run from
                // 50 to 150.
                var frequency = center + (middle + sideband) * okdifference;
                var screenPoint = Host.ToScreenCoordinates(trace, frequency, yValue);
                var intercept = FindIntercepts(screenPoint);
                // The signed offset is passed as the order, so each label knows its place relative
                // to the centre line.
                var labels = base.GetLabels(intercept, middle + sideband);

                // A sideband frequency that hits no trace is skipped. Every label is given a
                // position relative to this topmost one.
                var topmost = labels.FirstOrDefault();
                if (topmost == null) continue;
                topmost.TraceIntercepts = labels.Select(x => new VisualIntercept()
                {
                    Pos = new Point(0, x.Point.Y - topmost.Y),
                    Brush = x.Brush,
                    Amplitude = x.Sample.Double,
                    Frequency = x.Sample.Frequency,
                    Label = x
                }).ToList();
                CursorLines.Append(topmost);

                // Only the first sideband that yields exactly two labels contributes a second,
                // overlay label. Its cursor is hidden so that it shows only the top value.
                if (labels.Count == 2 && !topFound)
                {
                    var topLabel = labels[1];
                    topLabel.IsOverlayLabel = true;
                    topLabel.CursorVisibility = Visibility.Hidden;
                    CursorLines.Append(topLabel);
                    topFound = true;
                }
            }

            // Sorting by sample frequency puts the lines left to right, whatever order the
            // intercepts came in.
            CursorLines = CursorLines.OrderBy(r => r.Sample.Frequency).ToList();

            // Overlay labels keep their own settings. Only the sideband lines get the cursor brush
            // and the ShowSideband visibility.
            foreach (var line in CursorLines.Where(x => !x.IsOverlayLabel))
            {
                line.CursorForeground = GetBrush();
                line.IsMainHeader = false;
                var spectrumTrackingElement = Host as SpectrumTrackingElement;
                if (spectrumTrackingElement != null)
                    line.CursorVisibility = spectrumTrackingElement.ShowSideband ? Visibility.Visible : Visibility.Collapsed;
            }

            return CursorLines;
        }
    }
}
