/*
 * Draws spectrum cursors on a chart. It extends the shared tracking element and overrides its
 * click, key, main-line and label hooks. When IsFullSpectrum is set, work for a single cursor goes
 * to one private FullSpectrumCursor, and every other cursor handles itself. Three Show* flags pass
 * visibility changes to the base class by cursor name. A left press anywhere in the enclosing
 * PlotControl clears UseVertical. GetLabel falls back to the trace's highest sample when the base
 * label has no sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Mindscape.WpfElements.Charting;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Client.CMS.Controls.Cursors;
using Normevex.CoreDisplay.Controls;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.Client.CMS.Controls
{
    public class SpectrumTrackingElement : TrackingElement
    {
        private const string SingleCursorName = "Single";
        private const string SidebandCursorName = "Sideband";
        private const string HarmonicCursorName = "Harmonic";
        /// <summary>
        /// One instance serves every SingleCursor while IsFullSpectrum is true, so any state it
        /// keeps carries over between clicks and key presses.
        /// </summary>
        private readonly FullSpectrumCursor fullSpectrumCursor = new FullSpectrumCursor();

        // For full spectrum
        public static readonly DependencyProperty IsFullSpectrumProperty =
            DependencyProperty.Register("IsFullSpectrum", typeof (bool), typeof (SpectrumTrackingElement),
                                        new UIPropertyMetadata(false));

        /// <summary>
        /// ShowSingle defaults to true and the harmonic and sideband flags default to false. Each
        /// change callback passes its own cursor-name constant to the base visibility handler.
        /// </summary>
        public static readonly DependencyProperty ShowSingleProperty =
            DependencyProperty.Register("ShowSingle", typeof(bool), typeof(SpectrumTrackingElement),
                                        new UIPropertyMetadata(true, OnShowSingleChanged));

        public static readonly DependencyProperty ShowHarmonicProperty =
            DependencyProperty.Register("ShowHarmonic", typeof(bool), typeof(SpectrumTrackingElement),
                                        new UIPropertyMetadata(false, OnShowHarmonicChanged));

        public static readonly DependencyProperty ShowSidebandProperty =
            DependencyProperty.Register("ShowSideband", typeof(bool), typeof(SpectrumTrackingElement),
                                        new UIPropertyMetadata(false, OnShowSidebandChanged));

        public override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            var plotControl = FindAncestor<PlotControl>(this);
            // Loaded can fire again when the element re-enters the visual tree. Removing the
            // handler before adding it keeps one subscription on the ancestor instead of piling up
            // duplicates. This assumes a PlotControl ancestor exists.
            plotControl.PreviewMouseLeftButtonDown -= PlotControl_OnPreviewMouseLeftButtonDown;
            plotControl.PreviewMouseLeftButtonDown += PlotControl_OnPreviewMouseLeftButtonDown;
        }

        private void PlotControl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview events tunnel from the ancestor down, so this reset runs on every left press
            // in the plot before any child sees the event.
            UseVertical = false;
            Log.AtDebug("called");
        }

        public bool IsFullSpectrum
        {
            get { return (bool)GetValue(IsFullSpectrumProperty); }
            set { SetValue(IsFullSpectrumProperty, value); }
        }

        public bool ShowSingle
        {
            get => (bool)GetValue(ShowSingleProperty);
            set => SetValue(ShowSingleProperty, value);
        }

        private static void OnShowSingleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnShowCursorVisibilityChanged(d, e, SingleCursorName);
        }

        public bool ShowHarmonic
        {
            get => (bool)GetValue(ShowHarmonicProperty);
            set => SetValue(ShowHarmonicProperty, value);
        }
        private static void OnShowHarmonicChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnShowCursorVisibilityChanged(d, e, HarmonicCursorName);
        }

        public bool ShowSideband
        {
            get => (bool)GetValue(ShowSidebandProperty);
            set => SetValue(ShowSidebandProperty, value);
        }

        private static void OnShowSidebandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnShowCursorVisibilityChanged(d, e, SidebandCursorName);
        }

        protected override IEnumerable<ChartValueDisplay> CursorClick(ICursorType cursor, Point physical, bool search)
        {
            // The check applies only when both conditions hold. In full-spectrum mode a sideband
            // or harmonic cursor still handles its own click.
            return IsFullSpectrum && cursor is SingleCursor
                ? fullSpectrumCursor.Click(this, physical, search, UseVertical)
                : cursor.Click(this, physical, search, UseVertical);
        }

        protected override IEnumerable<ChartValueDisplay> CursorPressKey(ICursorType cursor, int goLeft)
        {
            return IsFullSpectrum && cursor is SingleCursor
                ? fullSpectrumCursor.PressKey(this, goLeft)
                : cursor.PressKey(this, goLeft);
        }

        // Default marker to be harmonic marker.
        protected override bool IsMainLine(IList<ChartValueDisplay> visuals, int x)
        {
            // With a harmonic or single cursor present, the visual at index 1 is the main line.
            // For example, if the visuals are [Single, Single, Single], only x == 1 returns true.
            // Otherwise the base rule decides.
            return visuals.Any(c => c.CursorName == HarmonicCursorName || c.CursorName == SingleCursorName)
                ? (x == 1)
                : base.IsMainLine(visuals, x);
        }

        public override ChartValueDisplay GetLabel(Trace trace, string cursorName, Guid type, int order)
        {
            var chartValueDisplay = base.GetLabel(trace, cursorName, type, order);
            // The fallback runs only when the base label has no sample and the trace has data, so
            // a label the base already placed is left alone.
            if (trace.DataSamples.Count > 0 && chartValueDisplay.Sample == null)
            {
                // The scan starts at double.MinValue and skips null samples. A NaN never compares
                // greater, so it can't become the maximum.
                var maxValue = double.MinValue;
                foreach (var sample in trace.DataSamples)
                {
                    if (sample != null)
                    {
                        if (sample.Double > maxValue)
                        {
                            maxValue = sample.Double;
                        }
                    }
                }

                // On ties the first match wins. For Doubles [3, null, 7, 7], maxValue is 7 and the
                // sample at index 2 is chosen.
                var maxSample = trace.DataSamples.FirstOrDefault(x => x != null && x.Double == maxValue);

                if (maxSample != null)
                {
                    chartValueDisplay.Sample = maxSample;
                    chartValueDisplay.Visibility = Visibility.Visible;
                    // The label is placed with frequency as x and the sample's Double as y.
                    chartValueDisplay.Point = new Point(maxSample.Frequency, maxSample.Double);
                }
            }

            return chartValueDisplay;

        }
    }
}
