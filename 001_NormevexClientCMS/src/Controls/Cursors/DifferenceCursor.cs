/*
 * Places two linked vertical cursor lines a set x distance apart and reports the absolute
 * amplitude difference between them for each trace that has both a start and an end line.
 * GetLabels reads the spacing from the host's cached label, or defaults it to a tenth of the
 * visible x range, then builds labels at both positions through the base cursor.
 * UpdateCursorLinesBasedOnTraces groups the resulting lines by trace, and CalculateDifference
 * fills in the difference and the units. Setting Difference pushes the spacing to every current
 * line as DeltaX.
 */
using Normevex.Charting;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class DifferenceCursor : SpectrumCursor
    {
        /// <summary>
        /// Created anew each time the program runs; used to find this cursor among a host's cursors
        /// and to key its cached label.
        /// </summary>
        public static readonly Guid DifferenceCursorType = Guid.NewGuid();

        private double difference;

        public double Difference
        {
            get
            {
                return difference;
            }
            set
            {
                difference = value;
                // Pushes the new spacing onto the lines from the last GetLabels call, so they stay
                // in step until the labels are rebuilt.
                var list = CursorLines;
                if (list != null)
                    list.Each(x => x.DeltaX = difference);
            }
        }

        public DifferenceCursor()
            : base(false)
        {
            VerticalTemplate = "DragVerticalLine";

            CursorTypeId = DifferenceCursorType;
            Name = "Difference";
            Template = "DifferenceLine";
            AddVertical = false;
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            if (!intercepts.Any())
                return new List<ChartValueDisplay>();
            CursorLines = new List<ChartValueDisplay>();

            var firstTrace = intercepts.First().Item3;
            var label = Host.GetLabel(firstTrace, Name, DifferenceCursorType, 0);
            TrackingElement tracking = Host as TrackingElement;
            double deltaX = label.DeltaX;
            // A zero spacing means none has been set yet; with the visible axis running from 0 to
            // 500 the default becomes 50, and it is written back so later calls reuse it.
            if (deltaX == 0 && tracking != null)
            {
                deltaX = 0.1 * (tracking.ChartXAxisActualMaximum - tracking.ChartXAxisActualMinimum);
                UpdateDeltaValueInCache(tracking, label, deltaX);
            }

            var firstSample = intercepts.First().Item2;
            double frequency = firstSample.Frequency;
            DateTime datetime = firstSample.DateTime;
            double timeOffset = firstSample.TimeOffset;
            double ampl = firstSample.Double;

            var traceFirst = intercepts.First().Item3;

            Control control = Host.GetSeriesControl(firstTrace);
            // Index 0 places the start line at the first sample's x value and index 1 places the
            // end line deltaX further along; the index is passed on as the labels' order.
            for (int index = 0; index < 2; index++)
            {
                // The x unit depends on the trace: frequency for spectra, DateTime ticks for
                // trends (so deltaX is in ticks there), and time offset otherwise.
                var xValue = traceFirst.Name == "SpectrumTrace"
                    ? frequency + index * deltaX
                    : traceFirst.Name == "TrendTrace"
                        ? datetime.Ticks + index * deltaX
                        : timeOffset + index * deltaX;
                Point p = Host.ToScreenCoordinates(control, xValue, ampl);
                var intercepts2 = FindIntercepts(p);
                var entries = base.GetLabels(intercepts2, index);

                foreach (ChartValueDisplay label2 in entries)
                {
                    // Each label carries every intercept found at its position, placed by its
                    // vertical distance from that label.
                    label2.TraceIntercepts = entries
                        .Select(x =>
                        {
                            var intercept = new VisualIntercept()
                            {
                                Pos = new Point(0, x.Point.Y - label2.Y),
                                Brush = x.Brush,
                                Amplitude = x.Sample.Double,
                                Frequency = x.Sample.GetXValueAsDouble(firstTrace.XPath),
                                Label = x
                            };
                            return intercept;
                        })
                        .ToList();
                    CursorLines.Append(label2);
                }
            }

            foreach (ChartValueDisplay line in CursorLines.Where(x => !x.IsOverlayLabel))
            {
                // The start line is crimson and the end line takes the shared cursor brush.
                line.CursorForeground = line.Order == 0 ? new SolidColorBrush(Colors.Crimson) : SimpleCursor.GetBrush();
                line.CursorVisibility = Visibility.Visible;
            }

            // Runs last because it overrides the visibility set just above and needs the
            // TraceIntercepts built in the loop.
            UpdateCursorLinesBasedOnTraces(intercepts);

            return CursorLines;
        }

        private void UpdateDeltaValueInCache(TrackingElement tracking, ChartValueDisplay label, double defaultDeltaX)
        {
            // Writes to the first DifferenceCursor registered on the host, which need not be this
            // instance.
            var cursor = tracking.Cursors.FirstOrDefault(c => c.CursorTypeId == DifferenceCursorType) as DifferenceCursor;
            cursor.Difference = defaultDeltaX;
            label.DeltaX = defaultDeltaX;
        }

        private void UpdateCursorLinesBasedOnTraces(List<Tuple<Point, DataSample, Trace>> intercepts)
        {
            int index = 0;
            foreach (var intercept in intercepts)
            {
                var lineDisplays = new List<ChartValueDisplay>();

                foreach (var line in CursorLines.Where(line => line.Trace.Id.Equals(intercept.Item3.Id)))
                {
                    lineDisplays.Add(line);
                    // Only lines on the first trace can show, and only when the host is a
                    // BaseTrackingElement with ShowDifference on.
                    line.CursorVisibility = index != 0 ? Visibility.Collapsed :
                                            Host is BaseTrackingElement tracking && tracking.ShowDifference ? Visibility.Visible :
                                            Visibility.Collapsed;
                }

                CalculateDifference(intercept.Item3, lineDisplays);
                index++;
            }
        }

        private void CalculateDifference(Trace trace, IReadOnlyList<ChartValueDisplay> lines)
        {
            // A trace needs exactly one start line and one end line; any other count leaves its
            // lines untouched.
            if (lines.Count != 2)
                return;

            var beginTrace = lines[0].TraceIntercepts.Where(t => t.Label.Trace.Id.Equals(trace.Id)).ToList();
            var endTrace = lines[1].TraceIntercepts.Where(t => t.Label.Trace.Id.Equals(trace.Id)).ToList();
            // For amplitudes 3.2 and 1.7, both intercepts get a DeltaY of 1.5.
            var amplDiff = Math.Abs(beginTrace[0].Amplitude - endTrace[0].Amplitude);

            beginTrace[0].DeltaY = amplDiff;
            endTrace[0].DeltaY = amplDiff;

            beginTrace[0].Unit = trace.Unit;
            endTrace[0].Unit = trace.Unit;

            beginTrace[0].SubUnit = trace.SubUnit;
            endTrace[0].SubUnit = trace.SubUnit;
            // Each line then keeps only the intercept for this trace.
            lines[0].TraceIntercepts = beginTrace;
            lines[1].TraceIntercepts = endTrace;
        }
    }
}
