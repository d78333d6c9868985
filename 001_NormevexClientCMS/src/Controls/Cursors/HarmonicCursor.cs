/*
 * Marks harmonics of the frequency under the pointer: Count multiples of it, each labelled through
 * the base cursor with its harmonic number as its order. When the stored spectrum preference asks
 * for the full spectrum, the negative multiples are labelled as well. At each multiple, the first
 * label holds the intercepts of all traces found there. The second label of the first hit on
 * exactly two traces is kept once as a hidden overlay label. The lines are then sorted by
 * frequency, and the non-overlay lines are coloured and shown according to the host's harmonic
 * setting.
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
    public class HarmonicCursor : SpectrumCursor
    {
        public static readonly Guid HarmonicType = Guid.NewGuid();

        /// <summary>
        /// Number of harmonics on each side; it is 10 unless changed, so a pointer at frequency 50
        /// gives lines at 50, 100 and so on up to 500.
        /// </summary>
        public int Count { get; set; }

        public HarmonicCursor()
            : base(false)
        {
            CursorTypeId = HarmonicType;
            Name = "Harmonic";
            Template = "HarmonicLine";
            AddVertical = false;
            Count = 10;
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<System.Windows.Point, DataSample, Trace>> intercepts, int order = 0)
        {
            if (!intercepts.Any())
                return new List<ChartValueDisplay>();
            // Rebuilt on every call, so lines from the previous pointer position are dropped.
            CursorLines = new List<ChartValueDisplay>();

            double frequency = intercepts.First().Item2.Frequency;
            double ampl = intercepts.First().Item2.Double;

            // Read on every call, so a change to the preference takes effect the next time labels
            // are built.
            SpectrumPreference preference = Normevex.Core.Client.Helpers.All.AllStores[Normevex.Core.Interfaces.Stores.Preferences].All(new SpectrumPreference()).FirstOrDefault();
            Trace trace = intercepts.First().Item3;
            Control control = Host.GetSeriesControl(trace);

            if (preference != null && preference.IsShowFullSpectrum)
            {
                bool addedOverlayLabel = false;
                double xStart = 0;

                // With frequency 50 and Count 10, this covers -50 down to -500, with orders -1 to
                // -10.
                for (int index = 0; index < Count; index++)
                {
                    Point p = Host.ToScreenCoordinates(control, xStart + frequency * -(index + 1), ampl);
                    var entries = base.GetLabels(FindIntercepts(p), -(index + 1));

                    var topmost = entries.First();
                    // Intercept positions are y offsets from the topmost label, so they can be
                    // drawn relative to it.
                    topmost.TraceIntercepts = entries.Select(x => new VisualIntercept()
                    {
                        Pos = new System.Windows.Point(0, x.Point.Y - topmost.Y),
                        Brush = x.Brush,
                        Amplitude = x.Sample.Double,
                        Frequency = x.Sample.Frequency,
                        Label = x
                    }).ToList();
                    CursorLines.Append(topmost);

                    // Add Overlay Label
                    if (entries.Count == 2 && !addedOverlayLabel)
                    {
                        // Only the first harmonic hit by exactly two traces adds an overlay label,
                        // and that label stays hidden.
                        ChartValueDisplay overlayLabel = entries[1];

                        overlayLabel.IsOverlayLabel = true;
                        overlayLabel.CursorVisibility = Visibility.Hidden;
                        CursorLines.Append(overlayLabel);
                        addedOverlayLabel = true;
                    }
                }

                // The positive side repeats the loop above but adds no overlay labels.
                for (int index = 0; index < Count; index++)
                {
                    Point p = Host.ToScreenCoordinates(control, xStart + frequency * (index + 1), ampl);
                    var entries = base.GetLabels(FindIntercepts(p), index + 1);

                    var topmost = entries.First();
                    topmost.TraceIntercepts = entries.Select(x => new VisualIntercept()
                    {
                        Pos = new System.Windows.Point(0, x.Point.Y - topmost.Y),
                        Brush = x.Brush,
                        Amplitude = x.Sample.Double,
                        Frequency = x.Sample.Frequency,
                        Label = x
                    }).ToList();
                    CursorLines.Append(topmost);

                }
                // Sorting merges both sides into one left-to-right sequence.
                CursorLines = CursorLines.OrderBy(r => r.Sample.Frequency).ToList();
                foreach (ChartValueDisplay line in CursorLines.Where(x => !x.IsOverlayLabel))
                {
                    line.CursorForeground = SimpleCursor.GetBrush();
                    line.IsMainHeader = false;

                    // When the host is not a SpectrumTrackingElement, the lines keep whatever
                    // visibility they already have.
                    if (Host is SpectrumTrackingElement spectrum)
                    {
                        line.CursorVisibility = spectrum.ShowHarmonic ? Visibility.Visible : Visibility.Collapsed;
                    }
                }

                return CursorLines;
            }

            {
                // Reached only when the full spectrum preference is off; labels the positive
                // harmonics alone.
                bool addedOverlayLabel = false;

                for (int index = 0; index < Count; index++)
                {
                    Point p = Host.ToScreenCoordinates(control, frequency * (index + 1), ampl);
                    var entries = base.GetLabels(FindIntercepts(p), index + 1);

                    var topmost = entries.First();
                    topmost.TraceIntercepts = entries.Select(x => new VisualIntercept()
                    {
                        Pos = new System.Windows.Point(0, x.Point.Y - topmost.Y),
                        Brush = x.Brush,
                        Amplitude = x.Sample.Double,
                        Frequency = x.Sample.Frequency,
                        Label = x
                    }).ToList();
                    CursorLines.Append(topmost);

                    // Add Overlay Label
                    if (entries.Count == 2 && !addedOverlayLabel)
                    {
                        ChartValueDisplay overlayLabel = entries[1];

                        overlayLabel.IsOverlayLabel = true;
                        overlayLabel.CursorVisibility = Visibility.Hidden;
                        CursorLines.Append(overlayLabel);
                        addedOverlayLabel = true;
                    }
                }

                // Overlay labels are skipped below, so they keep their hidden state.
                CursorLines = CursorLines.OrderBy(r => r.Sample.Frequency).ToList();
                foreach (ChartValueDisplay line in CursorLines.Where(x => !x.IsOverlayLabel))
                {
                    line.CursorForeground = SimpleCursor.GetBrush();
                    line.IsMainHeader = false;

                    if (Host is SpectrumTrackingElement spectrum)
                    {
                        line.CursorVisibility = spectrum.ShowHarmonic ? Visibility.Visible : Visibility.Collapsed;
                    }
                }

                return CursorLines;
            }
        }
    }
}
