/*
 * Draws harmonic cursor lines at whole multiples of the first intercept's frequency on a spectrum
 * chart. GetLabels projects each multiple onto the chart and runs the inherited intercept search
 * and label building at that point. The first label at each point becomes a line that carries all
 * of that point's trace intercepts. When the cached SpectrumPreference shows the full spectrum,
 * the negative multiples are added as well. All lines are collected in CursorLines, sorted by
 * frequency and restyled, with their visibility following the host's ShowHarmonic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Setpoint.Core.Domain.CMS;
using Normevex.Client.CMS.Controls;
using Normevex.Client.CMS.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class HarmonicCursor : SpectrumCursor
    {
        /// <summary>
        /// Generated once per process, so this id tells harmonic cursors apart only within one run
        /// and differs between runs.
        /// </summary>
        public static readonly Guid HarmonicType = Guid.NewGuid();
        /// <summary>
        /// How many multiples of the fundamental frequency to display
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public HarmonicCursor()
            : base(false)
        {
            CursorTypeId = HarmonicType;            
            Name = "Harmonic";
            Template = "HarmonicLine";
            AddVertical = false;
            Count = 10;
        }

        /// <summary>
        /// Assembles the labels to be added to the chart
        /// </summary>
        /// <param name="intercepts">The collection of intercepts to compute from</param>
        /// <param name="order">Denotes the way the labels will be displayed</param>
        /// <returns></returns>
        protected override List<ChartValueDisplay> GetLabels(List<Tuple<System.Windows.Point, DataSample, Trace>> intercepts, int order = 0)
        {
            // With no intercepts, an empty list is returned and CursorLines keeps its previous
            // contents.
            if (!intercepts.Any())
            {
                return new List<ChartValueDisplay>();
            }
            // Rebuilt on every call, so lines from an earlier fundamental do not linger.
            CursorLines = new List<ChartValueDisplay>();
            var frequency = intercepts.First().Item2.Frequency;
            double value = intercepts.First().Item2.Double;
            // Only the first SpectrumPreference in the cached config store is consulted; if there
            // is none, the positive-only branch runs.
            var preference = All.AllStores[Stores.CachedConfig].All(new SpectrumPreference()).ToList().FirstOrDefault();

            if (preference != null && preference.IsShowFullSpectrum)
            {
                bool harmonic_present = false;
                double offset = 0;
                double current_freq = frequency;
                // Negative pass. With a fundamental of 50 and Count 10, lines go at -50 through
                // -500, with order -1 through -10, before the positive pass adds 50 through 500.
                for (int m = 0; m < Count; m++)
                {
                    var point = Host.ToScreenCoordinates(intercepts.First().Item3, offset + current_freq * -1 * (m + 1), value);
                    var returned_labels = base.GetLabels(FindIntercepts(point), -(m + 1));
                    // Assumes base.GetLabels returns at least one label for each harmonic point,
                    // because First throws on an empty list.
                    var lineToEdit = returned_labels.First();

                    // Each intercept is positioned relative to the line's own Y, with X at 0. A
                    // label at Y 120 on a line at Y 80 gets Pos.Y 40.
                    lineToEdit.TraceIntercepts = returned_labels.Select(
                        x => new VisualIntercept()
                        {
                            Pos = new System.Windows.Point(0, x.Point.Y - lineToEdit.Y),
                            Brush = x.Brush,
                            Amplitude = x.Sample.Double,
                            Frequency = x.Sample.Frequency,
                            Label = x
                        }).ToList();

                    CursorLines.Append(lineToEdit);

                    // The first harmonic that yields exactly two labels also contributes its
                    // second label, as a hidden overlay label; the harmonic_present flag stops any
                    // further ones from being added.
                    if (returned_labels.Count == 2 && !harmonic_present)
                    {
                        ChartValueDisplay harmonic_value = returned_labels[1];
                        harmonic_value.IsOverlayLabel = true;
                        harmonic_value.CursorVisibility = System.Windows.Visibility.Collapsed;
                        CursorLines.Append(harmonic_value);
                        harmonic_present = true;
                    }
                }

                // Positive pass. It adds only lines, with no overlay label.
                for (int m = 0; m < Count; m++)
                {
                    var point = Host.ToScreenCoordinates(intercepts.First().Item3, offset + current_freq * (m + 1), value);
                    var returned_labels = base.GetLabels(FindIntercepts(point), m + 1);
                    var lineToEdit = returned_labels.First();

                    lineToEdit.TraceIntercepts = returned_labels.Select(
                        x => new VisualIntercept()
                        {
                            Pos = new System.Windows.Point(0, x.Point.Y - lineToEdit.Y),
                            Brush = x.Brush,
                            Amplitude = x.Sample.Double,
                            Frequency = x.Sample.Frequency,
                            Label = x
                        }).ToList();

                    CursorLines.Append(lineToEdit);
                }

                // Sorting by frequency interleaves the negative and positive lines into one
                // ascending sequence.
                CursorLines = CursorLines.OrderBy(r => r.Sample.Frequency).ToList();


                // Overlay labels are left out here, so they keep their collapsed visibility and
                // original brush.
                var harmonicLines = CursorLines.Where(x => x.IsOverlayLabel == false);

                foreach (var item in harmonicLines)
                {
                    item.CursorForeground = GetBrush();
                    item.IsMainHeader = false;
                    var spectrum = Host as SpectrumTrackingElement;
                    if (spectrum != null)
                    {
                        // The host's ShowHarmonic decides visibility only when the host is a
                        // SpectrumTrackingElement; otherwise each line keeps the visibility
                        // base.GetLabels gave it.
                        item.CursorVisibility = spectrum.ShowHarmonic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    }
                }

                
                return CursorLines;
            }
            else
            {
                bool harmonic_present = false;
                // Positive-only branch. It works like the negative pass above but uses positive
                // multiples and order m + 1, including the single overlay label.
                for (int m = 0; m < Count; m++)
                {
                    var point = Host.ToScreenCoordinates(intercepts.First().Item3, frequency * (m + 1), value);
                    var returned_labels = base.GetLabels(FindIntercepts(point), m + 1);
                    var lineToEdit = returned_labels.First();

                    lineToEdit.TraceIntercepts = returned_labels.Select(
                        x => new VisualIntercept()
                        {
                            Pos = new System.Windows.Point(0, x.Point.Y - lineToEdit.Y),
                            Brush = x.Brush,
                            Amplitude = x.Sample.Double,
                            Frequency = x.Sample.Frequency,
                            Label = x
                        }).ToList();

                    CursorLines.Append(lineToEdit);

                    if (returned_labels.Count == 2 && !harmonic_present)
                    {
                        ChartValueDisplay harmonic_value = returned_labels[1];
                        harmonic_value.IsOverlayLabel = true;
                        harmonic_value.CursorVisibility = System.Windows.Visibility.Collapsed;
                        CursorLines.Append(harmonic_value);
                        harmonic_present = true;
                    }
                }


                CursorLines = CursorLines.OrderBy(r => r.Sample.Frequency).ToList();


                var harmonicLines = CursorLines.Where(x => x.IsOverlayLabel == false);

                foreach (var item in harmonicLines)
                {
                    item.CursorForeground = GetBrush();
                    item.IsMainHeader = false;
                    var spectrum = Host as SpectrumTrackingElement;
                    if (spectrum != null)
                    {
                        item.CursorVisibility = spectrum.ShowHarmonic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    }
                }


                return CursorLines;

            }
        }
    }
}
