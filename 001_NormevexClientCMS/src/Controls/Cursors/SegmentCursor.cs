/*
 * Selects the angular segment of a rotor plot that matches the cursor. It takes the intercept of
 * the trace with the lowest SortKey and finds the time-segment series, the first series whose
 * trace NameId lacks the recip overlay name. It marks the point at that sample's time offset as
 * selected. It returns two labels: one at the intercept, and a snap label at the screen position
 * of the segment whose angle range holds the sample's value. The snap label's name carries a
 * translated degree range built by GetSegmentDescription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Client.CMS.PlotFactory;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Mindscape.WpfElements.Charting;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// Tracking element showing the Segment that covers the same position on the rotor as the selector
    /// Used for Vibration and Rod Position
    /// </summary>
    public class SegmentCursor : SimpleCursor
    {
        private const int NumberOfVibrationSegments = 36;
        private const int NumberOfRodPositionSegments = 8;

        /// <inheritdoc />
        public SegmentCursor()
        {
            AddVertical = false;
            Name = "Segment";
            CursorTypeId = SimpleType;
        }

        /// <inheritdoc />
        protected override List<ChartValueDisplay> GetLabels(List<Tuple<System.Windows.Point, DataSample, Trace>> intercepts, int order = 0)
        {
            var labels = new List<ChartValueDisplay>();
            var series = Host.GetSeries();

            // Ordering by SortKey makes the first trace the one whose sample drives both the
            // segment selection and the angle.
            var orderedIntercepts = intercepts.OrderBy(i => i.Item3.SortKey).ToList();
            var selectedTraceIntercept = orderedIntercepts.FirstOrDefault();

            if (selectedTraceIntercept == null)
                return labels;

            var timeSegmentSeries = series
                .FirstOrDefault(x => !((Trace) x.DataContext).NameId.Contains(RecipFactory.RecipOverlayTraceName));
            if (timeSegmentSeries == null)
                return labels;

            // Select DataPoint on the traces
            var dataSample = selectedTraceIntercept.Item2;
            // Returns -1 when the sample lies past every point, and then neither label is
            // produced.
            var visibleSegmentIndex = FindIndexOfVisibleSegments(timeSegmentSeries, dataSample);
            if (visibleSegmentIndex < 0)
                return labels;

            timeSegmentSeries.DataPoints[visibleSegmentIndex].IsSelected = true;

            // Add Label for Selected Intercept
            var label = Host.GetLabel(selectedTraceIntercept.Item3, Name, CursorTypeId, order);
            label.Sample = dataSample;
            label.Order = order;
            var showItem2Interceptpoint = selectedTraceIntercept;
            UI.Update(()=>label.Point = showItem2Interceptpoint.Item1
            );
            label.NameId = Template;
            label.IsLabel = true;
            label.Point = selectedTraceIntercept.Item1;
            labels.Add(label);

            // Calculate Segment for Selected Trace & Sample
            var segmentCount = timeSegmentSeries.DataPoints.Count;
            // Integer division: 36 points give 10 degrees per segment, and 8 points give 45.
            var degreesPerSegment = 360 / segmentCount;
            var angleInDegrees = dataSample.Double.Return(d => d, 0);
            // The value is truncated to a segment index, so 125 degrees with 10-degree segments
            // gives segment 12.
            var segment = (int) (angleInDegrees / degreesPerSegment);
            var intercept = new System.Windows.Point();
            // An index past the last point, such as 360 degrees giving index 36 of 36, leaves the
            // snap label at the default point (0,0).
            if (timeSegmentSeries.DataPoints.Count > segment)
                intercept = timeSegmentSeries.DataPoints[segment].ScreenPosition;

            var nameIdSuffix = GetSegmentDescription(segment, segmentCount);
            // The snap label is keyed by the segment range and uses the snap cursor type rather
            // than this cursor's type.
            var snapLabel = Host.GetLabel(selectedTraceIntercept.Item3, "Segment Selector" + nameIdSuffix, Snap.SnapType, order);
            snapLabel.Sample = dataSample;
            snapLabel.Order = order;

            var itemIntercept = intercept;
            UI.Update(() =>
            {
                snapLabel.Point = itemIntercept;
            } );
            snapLabel.NameId = Template;
            snapLabel.IsLabel = true;
            snapLabel.Point = intercept;
            labels.Add(snapLabel);
            return labels;
        }

        private int SelectSegment(Tuple<System.Windows.Point, DataSample, Trace> intercept, int segmentInterval, out double amplitude, out uint state)
        {
            amplitude = 0d;
            state = 2u;
            var trackingElement = Host as TrackingElement;
            if (trackingElement == null)
                return -1;

            var chart = trackingElement.Chart;
            int? selectedSegment = null;
            var timeSegmentSeries = chart.Series
                .FirstOrDefault(x => !((Trace) x.DataContext).NameId.Contains(RecipFactory.RecipOverlayTraceName));
            if (timeSegmentSeries != null)
            {
                var dataSample = intercept.Item2;
                var visibleSegmentIndex = FindIndexOfVisibleSegments(timeSegmentSeries, dataSample);
                if (visibleSegmentIndex >= 0)
                {
                    timeSegmentSeries.DataPoints[visibleSegmentIndex].IsSelected = true;
                    amplitude = ((DataSample) timeSegmentSeries.DataPoints[visibleSegmentIndex].DataContext).Double;
                    var firstOffset = (double) timeSegmentSeries.DataPoints.First().XObject;
                    var segmentOffset = firstOffset > segmentInterval ? (int) (firstOffset / segmentInterval) - 1 : 0;
                    if (!selectedSegment.HasValue)
                        selectedSegment = visibleSegmentIndex + segmentOffset;
                }
            }

            return selectedSegment ?? -1;
        }

        /// <summary>
        /// Walks the points in series order and returns the position of the first point whose
        /// sample TimeOffset is at or after the selected one, or -1 if there is none; with offsets
        /// 0, 10 and 20 and a selected 15, it returns 2.
        /// </summary>
        private static int FindIndexOfVisibleSegments(DataSeries mySeries, DataSample selectedDataSample)
        {
            var counter = 0;
            var selectedTimeOffset = selectedDataSample.TimeOffset;
            foreach (var dataPoint in mySeries.DataPoints)
            {
                var timeOffset = ((DataSample) dataPoint.DataContext).TimeOffset;
                if (timeOffset >= selectedTimeOffset)
                    return counter;

                counter++;
            }

            return -1;
        }

        private static string GetSegmentDescription(int selectedIndex, int segments)
        {
            // The quotient counts whole turns and the remainder picks the segment within the turn:
            // index 40 of 36 gives cycle 1, segment 4.
            var cycle = Math.DivRem(selectedIndex, segments, out int segment);

            var entry = segment + 1;
            var degrees = 360 / segments;
            // Continuing that example with 10 degrees per segment, start is 360 + 40 = 400 and end
            // is 410; index 12 of 36 gives 120 to 130.
            var start = cycle * 360 + degrees * (entry - 1);
            var end = start + degrees;
            return $" " + "Segment".Translate() + $" ({start}° - {end}°)";
        }
    }
}
