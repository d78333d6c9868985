/*
 * Places a pair of linked cursor lines on each trace of a chart and shows the spacing between
 * them. GetLabels is the entry point: it either rebuilds both lines from a sample through
 * CreateNew, or moves the existing lines, then works out for each trace the signed X gap and the
 * absolute amplitude gap between its two lines. The updateSelectedOnly flag is cleared only while
 * Refresh runs, and it decides whether a move drags just the selected line or also moves its
 * partner to keep the same distance. IsLineSelected marks which line of a pair follows the sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core.Domain.CMS;
using Normevex.Client.CMS.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class DifferenceCursor : SpectrumCursor
    {
        /// <summary>
        /// Generated anew each time the process starts, so it identifies the cursor type only
        /// within one run; CreateNew also passes it to Host.GetLabel to look up stored labels.
        /// </summary>
        public static readonly Guid DifferenceType = Guid.NewGuid();
        /// <summary>
        /// Number of lines per trace; GetLabels reuses CursorLines only when it holds
        /// intercepts.Count times this many lines.
        /// </summary>
        private const int Count = 2;
        private bool updateSelectedOnly;
        /// <summary>
        /// Space kept free at the right edge of the chart: GetLabels clamps each line's X to at
        /// most ChartActualWidth minus this.
        /// </summary>
        public double XOffset { get; set; }

        public DifferenceCursor() : base(false)
        {
            CursorTypeId = DifferenceType;
            Name = "Difference";
            Template = "DifferenceLine";
            AddVertical = false;
            XOffset = 70;
        }

        /// <summary>
        /// Works only when the trace has exactly two lines; any other count leaves them untouched.
        /// DeltaX is signed per line in logical units, e.g. X values 300 and 500 give -200 and 200.
        /// DeltaY is the absolute amplitude gap, e.g. 3 and 7 give 4 on both lines, for the first
        /// intercept and, when both lines have more than one, the second.
        /// </summary>
        private void CalculateDifference(Trace trace, List<ChartValueDisplay> lines)
        {
            if (lines.Count == Count)
            {
                var logicalCoordinate1 = Host.ToLogicalCoordinates(trace, lines[0].X, lines[0].Y);
                var logicalCoordinate2 = Host.ToLogicalCoordinates(trace, lines[1].X, lines[1].Y);

                lines[0].DeltaX = logicalCoordinate1.X - logicalCoordinate2.X;
                lines[1].DeltaX = logicalCoordinate2.X - logicalCoordinate1.X;

                var intercepts1 = lines[0].TraceIntercepts;
                var intercepts2 = lines[1].TraceIntercepts;

                double deltaY = Math.Abs(intercepts1[0].Amplitude - intercepts2[0].Amplitude);
                intercepts1[0].DeltaY = deltaY;
                intercepts2[0].DeltaY = deltaY;

                if (intercepts1.Count > 1 && intercepts2.Count > 1)
                {
                    deltaY = Math.Abs(intercepts1[1].Amplitude - intercepts2[1].Amplitude);
                    intercepts1[1].DeltaY = deltaY;
                    intercepts2[1].DeltaY = deltaY;
                }

                lines[0].TraceIntercepts = intercepts1;
                lines[1].TraceIntercepts = intercepts2;
            }
        }

        /// <summary>
        /// Clears updateSelectedOnly only while base.Refresh runs, so a GetLabels call made during
        /// a refresh takes the UpdateCursorLines path that also moves the partner line; calls made
        /// outside Refresh move only the selected line.
        /// </summary>
        public override IEnumerable<ChartValueDisplay> Refresh(ICursorHost host, bool lastSample = false)
        {
            updateSelectedOnly = false;
            var result = base.Refresh(host, lastSample);
            updateSelectedOnly = true;
            return result;
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            if (!intercepts.Any())
            {
                return new List<ChartValueDisplay>();
            }

            // Prefers the first intercept whose sample should be visible and falls back to the
            // first one; its sample and trace drive the placement of the lines.
            var intercept =
                intercepts.FirstOrDefault(x => ShouldBeVisible(x.Item2)) ??
                intercepts.First();

            var trace = intercept.Item3;
            var sample = intercept.Item2;

            // Existing lines are reused only when a full refresh is not requested, the cursor is
            // active and there are exactly two lines per intercepted trace; otherwise the lines
            // are rebuilt from scratch.
            if (!RefreshAll && IsActive && CursorLines != null && CursorLines.Count == intercepts.Count * Count)
            {
                if (updateSelectedOnly)
                {
                    UpdateSelectedCursorLine(sample, trace);
                }
                else
                {
                    UpdateCursorLines(sample, trace);
                }
            }
            else
            {
                CreateNew(sample, trace);
            }

            int i = 0;
            foreach (var traceIntercept in intercepts)
            {
                var traceLines = new List<ChartValueDisplay>();

                foreach (var cursorLine in CursorLines)
                {
                    if (cursorLine.Trace.Id == traceIntercept.Item3.Id)
                    {
                        traceLines.Add(cursorLine);
                        // Only the lines of the first intercepted trace can be shown, and only
                        // when the host is a BaseTrackingElement with ShowDifference set; all
                        // others are collapsed. UpdateSelectedCursorLine skips collapsed lines, so
                        // only the visible ones follow later moves.
                        cursorLine.CursorVisibility = i == 0 ? Host is BaseTrackingElement && ((BaseTrackingElement)Host).ShowDifference ? Visibility.Visible : Visibility.Collapsed : Visibility.Collapsed;
                    }

                    cursorLine.CursorForeground = GetBrush();
                }

                CalculateDifference(traceIntercept.Item3, traceLines);
                i++;
            }

            CursorLines.ForEach(line =>
            {
                // Clamps X into the range from 1 to ChartActualWidth - XOffset; with a width of
                // 500 and the default offset of 70, an X of 450 becomes 430 and an X of -5 becomes
                // 1.
                double xAdj = Math.Max(1, line.X);
                xAdj = Math.Min(Host.ChartActualWidth - XOffset, xAdj);
                line.Point = new Point(xAdj, line.Y);
            });

            return CursorLines;
        }

        private void CreateNew(DataSample sample, Trace trace)
        {
            CursorLines = new List<ChartValueDisplay>();
            var x = sample.GetValue(trace.XPath);
            var label1 = Host.GetLabel(trace, Name, DifferenceType, 1);
            var label2 = Host.GetLabel(trace, Name, DifferenceType, 2);

            // A stored label counts only if it and its sample exist and the sample should be
            // visible; otherwise its X is taken as 0.
            double x1 = label1 != null && label1.Sample != null && ShouldBeVisible(label1.Sample) ? label1.XDouble : 0;
            double x2 = label2 != null && label2.Sample != null && ShouldBeVisible(label2.Sample) ? label2.XDouble : 0;

            double delta = x2 - x1;

            for (int i = 0; i < Count; i++)
            {
                double xValue;
                // Stored positions are used only when they differ and x2 is not 0, e.g. x1 of 10
                // and x2 of 30 give 10 then 30. Otherwise a DateTime X gives the sample time and
                // one minute later, in ticks, and a numeric X gives x and 2x, e.g. 100 and 200.
                if (delta != 0 && x2 != 0)
                {
                    xValue = x1 + delta * i;
                }
                else if (x is DateTime)
                {
                    var time = (DateTime)x;
                    //this will overflow if getting near dec 31st 9999, this problem will work itself out by then though
                    xValue = time.AddMinutes(i).Ticks;
                }
                else
                {
                    xValue = (double)x * (1 + i);
                }

                var point = Host.ToScreenCoordinates(trace, xValue, sample.Double);
                // i + 1 is passed as the order, so the first line of the pair gets 1 and the
                // second gets 2.
                var labels = base.GetLabels(FindIntercepts(point), i + 1);

                int j = 0;
                foreach (var label in labels)
                {
                    // The first label at each X carries intercepts for every label found there,
                    // with Pos offsets relative to its own Y; each further label carries only its
                    // own intercept at xValue.
                    label.TraceIntercepts = j++ != 0
                        ? new List<VisualIntercept> { new VisualIntercept { Pos = new Point(0, label.Point.Y - label.Y), Brush = label.Brush, Amplitude = label.Sample.Double, Frequency = xValue, Label = label } }
                        : labels.Select(traceLabel => new VisualIntercept { Pos = new Point(0, traceLabel.Point.Y - label.Y), Brush = traceLabel.Brush, Amplitude = traceLabel.Sample.Double, Frequency = traceLabel.XDouble, Label = traceLabel }).ToList();

                    CursorLines.Append(label);
                }
            }

            // Sorting by trace id puts each trace's lines next to each other.
            CursorLines = CursorLines.OrderBy(r => r.Trace.Id).ToList();

            var selectedLine = CursorLines.FirstOrDefault(line => line.IsLineSelected);
            var topMost = CursorLines.FirstOrDefault(line => line.Order == 1);

            // Makes sure a line is selected, defaulting to the first-order line, so later moves
            // have a line to drag.
            if (selectedLine == null && topMost != null)
            {
                topMost.IsLineSelected = true;
            }
        }

        /// <summary>
        /// Moves the selected line to the sample, then places its partner using the DeltaX from the
        /// last CalculateDifference, e.g. a selected line at logical X 500 with DeltaX 200 puts the
        /// partner at 300. Selection is switched to the other order for the second move and then
        /// restored, because UpdateSelectedCursorLine moves only selected lines.
        /// </summary>
        private void UpdateCursorLines(DataSample sample, Trace trace)
        {
            var selectedLine = CursorLines.FirstOrDefault(x => x.IsLineSelected);
            if (selectedLine == null)
            {
                // With no line selected, neither line is moved.
                Log.AtInfo("No cursor line selected, bailing out");
                return;
            }

            int orderOfSelected = selectedLine.Order;

            UpdateSelectedCursorLine(sample, trace);

            CursorLines.Each(x => x.IsLineSelected = x.Order != orderOfSelected);

            var selectedPoint = Host.ToLogicalCoordinates(trace, selectedLine.X, 0d);
            // The partner sample keeps the amplitude and sets frequency, time offset and time (the
            // last in ticks) to the partner X, so the trace reads that value whichever X path it
            // uses.
            var partnerSample =
                new DataSample(sample.DateTime, sample.Double)
                {
                    Frequency = selectedPoint.X - selectedLine.DeltaX,
                    DateTime = new DateTime((long)selectedPoint.X - (long)selectedLine.DeltaX),
                    TimeOffset = selectedPoint.X - selectedLine.DeltaX
                };

            UpdateSelectedCursorLine(partnerSample, trace);

            CursorLines.Each(x => x.IsLineSelected = x.Order == orderOfSelected);
        }

        /// <summary>
        /// Moves each visible, selected line to the sample's screen position by reading intercepts
        /// again with the line's own order, then copies point, origin and intercepts onto the
        /// existing line object instead of replacing it. A DateTime X is stored as ticks in each
        /// intercept's Frequency. At least one label is expected, as First throws otherwise.
        /// </summary>
        private void UpdateSelectedCursorLine(DataSample sample, Trace trace)
        {
            foreach (var cursorLine in CursorLines.Where(x => x.CursorVisibility == Visibility.Visible && x.IsLineSelected))
            {
                var point = Host.ToScreenCoordinates(trace, sample);
                var xObj = sample.GetValue(trace.XPath);
                double xVal = xObj is DateTime ? ((DateTime)xObj).Ticks : (double)xObj;

                var labels = base.GetLabels(FindIntercepts(new Point(point.X, point.Y)), cursorLine.Order);

                var topmost = labels.First();
                topmost.TraceIntercepts = labels.Select(x => new VisualIntercept
                {
                    Pos = new Point(0, x.Point.Y - topmost.Y),
                    Brush = x.Brush,
                    Amplitude = x.Sample.Double,
                    Frequency = xVal,
                    Label = x
                })
                    .ToList();

                cursorLine.Point = topmost.Point;
                cursorLine.Origin = topmost.Origin;
                cursorLine.TraceIntercepts = topmost.TraceIntercepts;
            }
        }
    }
}
