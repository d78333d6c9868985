/*
 * Draws a row of evenly spaced sideband lines on a spectrum, centred on the frequency of the first
 * intercept. GetLabels reads the spacing from the host's stored label for this cursor type, falls
 * back to 1% of the visible x range when that spacing is 0, and shrinks it when it would reach
 * past both axis ends. It then searches intercepts at each sideband frequency and keeps the
 * topmost label at each position, with the other traces' values attached to it. Finally it styles
 * the lines in frequency order, and the Difference setter pushes a new spacing to lines already
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core.Domain.CMS;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class SidebandCursor : SpectrumCursor
    {
        private double difference;

        /// <summary>
        /// A new value on each program run, so it identifies the sideband cursor type only within
        /// one process.
        /// </summary>
        public static readonly Guid SidebandType = Guid.NewGuid();

        public SidebandCursor() : base(false)
        {
            VerticalTemplate = "DragVerticalLine";
            CursorTypeId = SidebandType;
            Name = "Sideband";
            Template = "SidebandLine";
            AddVertical = false;
            SidebandsCount = 21;
        }

        public int SidebandsCount { get; set; }

        public double Difference
        {
            get => difference;

            set
            {
                difference = value;
                CursorLines?.Each(x => x.DeltaX = difference);
            }
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            if (!intercepts.Any())
            {
                return new List<ChartValueDisplay>();
            }

            CursorLines = new List<ChartValueDisplay>();

            Trace trace = intercepts.First().Item3;
            ChartValueDisplay label = Host.GetLabel(trace, Name, SidebandType);

            // This local shadows the field, so the spacing comes from the host's label and not
            // from the Difference property.
            double difference = label.DeltaX;

            TrackingElement t = Host as TrackingElement;

            if (difference == 0 && t != null)
            {
                // Example: an axis shown from 0 to 1000 gives a default spacing of 10.
                difference = 0.01 * (t.ChartXAxisActualMaximum - t.ChartXAxisActualMinimum);
            }

            double originalFrequency = intercepts.First().Item2.Frequency;
            double amplitude = intercepts.First().Item2.Double;

            if (t != null)
            {
                // when the range is to close to the original frequency, we will break the sidebands, this does no harm
                double maxDistanceLeft = Math.Abs(t.ChartXAxisActualMinimum - originalFrequency);
                double maxDistanceRight = Math.Abs(t.ChartXAxisActualMaximum - originalFrequency);

                // we only use the scaling if the value is outside the range
                if(Math.Abs(difference) > maxDistanceLeft && Math.Abs(difference) > maxDistanceRight)
                {
                    // Example: axis 0 to 1000, original frequency 990, spacing 1200. Both limits
                    // (990 and 10) are exceeded, so the spacing becomes 0.99 × 990 = 980.1 and
                    // keeps its sign.
                    difference = 0.99 * Math.Sign(difference) * Math.Max(maxDistanceRight, maxDistanceLeft);
                }
            }

            bool isSecondValueAdded = false;

            // Integer division centres the row on the original frequency. With 21 lines,
            // startCount is -10 and the offsets run from -10 to +10, so 100 Hz with spacing 5
            // spans 50 to 150 Hz.
            int startCount = (SidebandsCount / 2) * -1;

            var series = Host.GetSeriesControl(trace);

            for (int i = 0; i < SidebandsCount; i++)
            {
                double currentFrequency = originalFrequency + (startCount + i) * difference;

                // Every sideband is probed at the first intercept's amplitude; only the frequency
                // changes between lines.
                Point currentPoint = Host.ToScreenCoordinates(series, currentFrequency, amplitude);

                // The line's offset from the centre is passed as the order argument of the base
                // labels.
                var labels = base.GetLabels(FindIntercepts(currentPoint, null), startCount + i);
                var topmost = labels.FirstOrDefault();
                if (topmost == null) continue;
                // The other traces' values are carried on the topmost label as intercepts whose
                // Pos holds only the vertical offset from that label.
                topmost.TraceIntercepts = labels
                   .Select(x => new VisualIntercept
                   {
                       Pos = new Point(0, x.Point.Y - topmost.Y),
                       Brush = x.Brush,
                       Amplitude = x.Sample.Double,
                       Frequency = x.Sample.Frequency,
                       Label = x,
                   })
                   .ToList();

                CursorLines.Append(topmost);

                // Only the first position that returns exactly two labels passes its second label
                // on, marked as an overlay with its cursor line hidden; overlays are left out of
                // the styling below.
                if (labels.Count == 2 && !isSecondValueAdded)
                {
                    var item = labels[1];
                    item.IsOverlayLabel = true;
                    item.CursorVisibility = Visibility.Collapsed;
                    CursorLines.Append(item);
                    isSecondValueAdded = true;
                }
            }

            // Sorting by frequency orders the lines left to right, whatever order they were found
            // in.
            CursorLines = CursorLines
                .OrderBy(r => r.Sample.Frequency)
                .ToList();

            foreach (ChartValueDisplay cursorLine in CursorLines.Where(x => !x.IsOverlayLabel))
            {
                cursorLine.CursorForeground = GetBrush();
                cursorLine.IsMainHeader = false;

                // On a SpectrumTrackingElement, ShowSideband decides whether the styled lines are
                // visible.
                if (Host is SpectrumTrackingElement spec)
                {
                    cursorLine.CursorVisibility = spec.ShowSideband ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            return CursorLines;
        }
    }
}
