/*
 * Provides a polar radius axis whose Maximum is derived from AmplitudeMaximum. The raw maximum is
 * rounded up to a readable value with a step size that depends on its magnitude. The rule runs
 * only when AmplitudeMaximum changes and reads the new value. Minimum is left untouched except for
 * negative input.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using Normevex.CoreDisplay.Controls.Automation;
using Normevex.Core.Extensions;
using Mindscape.WpfElements.Charting;

namespace Normevex.Client.CMS.Controls
{
    public class RoundingRhoAxis : RhoAxis
    {
        public static readonly DependencyProperty AmplitudeMaximumProperty =
            DependencyProperty.Register(nameof(AmplitudeMaximum), typeof(double), typeof(RoundingRhoAxis),
                new PropertyMetadata(0.0, OnPropertyChanged));

        /// <summary>
        /// The default of 0.0 does not invoke the callback, so Maximum is set only once a value is
        /// assigned.
        /// </summary>
        public double AmplitudeMaximum
        {
            get => (double) GetValue(AmplitudeMaximumProperty);
            set => SetValue(AmplitudeMaximumProperty, value);
        }

        /// <summary>
        /// Rounds up to an integer, then up to the next multiple of increment; an exact multiple is
        /// kept. For example, 2345.2 gives c = 2346, and since 2346 % 1000 is not 0, the result is
        /// (2 + 1) * 1000 = 3000.
        /// </summary>
        private static double IncrementToCeiling(double number, long increment)
        {
            var c = (long) Math.Ceiling(number);
            if (c % increment == 0)
                return c;
            return (c / increment + 1) * increment;
        }

        /// <summary>
        /// NaN is ignored. The bands run from the top down, so each value takes the first matching
        /// one; e.g. 130 falls under "&gt; 120" with step 50 and becomes 150, and exactly 2000
        /// falls under "&gt; 1200" and stays 2000.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RoundingRhoAxis a || double.IsNaN(a.AmplitudeMaximum)) return;

            if (a.AmplitudeMaximum > 2000)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 1000);
            else if (a.AmplitudeMaximum > 1200)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 500);
            else if (a.AmplitudeMaximum > 900)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 200);
            else if (a.AmplitudeMaximum > 200)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 100);
            else if (a.AmplitudeMaximum > 120)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 50);
            else if (a.AmplitudeMaximum > 100)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 20);
            else if (a.AmplitudeMaximum > 20)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 10);
            else if (a.AmplitudeMaximum > 12)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 5);
            else if (a.AmplitudeMaximum > 10)
                a.Maximum = IncrementToCeiling(a.AmplitudeMaximum, 2);
            else if (a.AmplitudeMaximum >= 1.5)
                a.Maximum = Math.Ceiling(a.AmplitudeMaximum);
            else if (a.AmplitudeMaximum >= 1.2)
                a.Maximum = 1.5;
            else if (a.AmplitudeMaximum > 1)
                a.Maximum = 1.2;
            else if (a.AmplitudeMaximum >= .1)
                a.Maximum = a.AmplitudeMaximum.CeilingTruncate(1);
            else if (a.AmplitudeMaximum >= .01)
                a.Maximum = a.AmplitudeMaximum.CeilingTruncate(2);
            else if (a.AmplitudeMaximum < 0)
            {
                // A negative amplitude collapses the axis to 0..0; this is the only branch that
                // sets Minimum.
                a.Maximum = 0;
                a.Minimum = 0;
            }
            else
                a.Maximum = a.AmplitudeMaximum.CeilingTruncate(3);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}
