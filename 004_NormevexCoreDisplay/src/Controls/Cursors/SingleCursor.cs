/*
 * Builds the labels for a single vertical cursor at the frequency of the first intercept. It maps
 * that point back to the screen, collects the labels for every trace it crosses, and gives the
 * first label the positions of all the others. The remaining labels keep only their own marker and
 * have their cursor hidden. The lines are returned sorted by trace id.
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
    public class SingleCursor : SpectrumCursor
    {
        /// <summary>
        /// A new Guid on each run, so the id is only stable within one process.
        /// </summary>
        public static readonly Guid SingleType = Guid.NewGuid();

        public SingleCursor() :
            base(true)
        {
            // Common Properties
            VerticalTemplate = "DragVerticalLine";
            CursorTypeId = SingleType;
            Name = "Single";
            Template = "SingleLine";
            AddVertical = false;
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            if (!intercepts.Any()) return new List<ChartValueDisplay>();

            CursorLines = new List<ChartValueDisplay>();

            var hertz = intercepts.First().Item2.Frequency;
            var yValue = intercepts.First().Item2.Double;

            // Map the X Value to screen coordinates
            var screenPoint = Host.ToScreenCoordinates(intercepts.First().Item3, hertz, yValue);
            // The order passed to the base is always 1, because there is only one line. The base
            // labels are gathered again at the screen point, so every trace the vertical line
            // crosses gets a label, not just the first intercept's trace.
            var labels = base.GetLabels(FindIntercepts(screenPoint), 1);

            // First throws when no label is found at the point, so at least one trace intercept is
            // expected there.
            var topmost = labels.First();
            // Each intercept is placed by its Y distance from the topmost label. This lets a
            // single header draw a marker on every crossed trace.
            topmost.TraceIntercepts = labels.Select(x => new VisualIntercept()
            {
                Pos = new Point(0, x.Point.Y - topmost.Y),
                Brush = x.Brush,
                Amplitude = x.Sample.Double,
                Frequency = x.Sample.Frequency,
                Label = x
            }).ToList();
            var spectrumTrackingElement = Host as SpectrumTrackingElement;
            if (spectrumTrackingElement != null)
                topmost.CursorVisibility = spectrumTrackingElement.ShowSingle ? Visibility.Visible : Visibility.Collapsed;

            // Counts the labels seen so far, so that the first label (the topmost) keeps the
            // shared intercept list and header cursor.
            var frequencyColor = 0;
            foreach (var label in labels)
            {
                if (frequencyColor > 0)
                {
                    label.TraceIntercepts = new List<VisualIntercept>
                        {
                            new VisualIntercept
                            {
                                // The offset here is between the label's own point and its own Y,
                                // rather than against the topmost label.
                                Pos = new Point(0, label.Point.Y - label.Y),
                                Brush = label.Brush,
                                Amplitude = label.Sample.Double,
                                Frequency = label.Sample.Frequency,
                                Label = label
                            }
                        };
                    label.CursorVisibility = Visibility.Hidden;
                }
                CursorLines.Append(label);
                frequencyColor++;
            }

            // Sorting by trace id keeps the order the same between redraws, whichever trace is
            // topmost.
            CursorLines = CursorLines.OrderBy(r => r.Trace.Id).ToList();
            return CursorLines;
        }
    }
}
