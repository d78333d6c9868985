/*
 * Shows the time between Start and End as text in a TextBlock. A change to Start or End runs
 * TimeChanged, which formats the gap with GetDuration. It then puts either a delta sign or Start
 * itself in front of that gap. DurationOnly has no change callback, so changing it alone leaves
 * the text as it is until Start or End next changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Setpoint.Core;

namespace Normevex.Client.CMS.Controls
{
    public class Duration : TextBlock
    {
        public static readonly DependencyProperty StartProperty =
            DependencyProperty.Register(nameof(Start), typeof(DateTime), typeof(Duration),
                new PropertyMetadata(DateTime.MinValue, TimeChanged));

        public static readonly DependencyProperty EndProperty =
            DependencyProperty.Register(nameof(End), typeof(DateTime), typeof(Duration),
                new PropertyMetadata(DateTime.MinValue, TimeChanged));

        public static readonly DependencyProperty DurationOnlyProperty =
            DependencyProperty.Register(nameof(DurationOnly), typeof(bool), typeof(Duration),
                new PropertyMetadata(false));

        public DateTime Start
        {
            get => (DateTime)GetValue(StartProperty);
            set => SetValue(StartProperty, value);
        }

        public DateTime End
        {
            get => (DateTime)GetValue(EndProperty);
            set => SetValue(EndProperty, value);
        }

        public bool DurationOnly
        {
            get => (bool)GetValue(DurationOnlyProperty);
            set => SetValue(DurationOnlyProperty, value);
        }

        /// <summary>
        /// Runs on each Start or End change. While only one of them has been set, the other is
        /// still DateTime.MinValue, so the gap is measured from that minimum.
        /// </summary>
        private static void TimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Duration duration)
                duration.Text = duration.DurationOnly ?
                            "Δ" + GetDuration(duration.Start, duration.End) :
                            duration.Start + " " + GetDuration(duration.Start, duration.End);

        }

        private static string GetDuration(DateTime start, DateTime end)
        {
            // Takes the absolute gap, so swapping Start and End gives the same text.
            var duration = end > start ? end - start : start - end;

            // Picks the first band the gap falls under. For example, 90 minutes is not under one
            // hour but is under 24 hours, so HourDuration gets Hours 1 and Minutes 30.
            if (duration < TimeSpan.FromSeconds(1))
                return string.Format(Strings.SubSecondDuration, duration.TotalSeconds);

            if (duration < TimeSpan.FromSeconds(60))
                return string.Format(Strings.SecondDuration, duration.TotalSeconds);

            if (duration < TimeSpan.FromHours(1))
                return string.Format(Strings.SubHourDuration, duration.Minutes, duration.Seconds);

            if (duration < TimeSpan.FromHours(24))
                return string.Format(Strings.HourDuration, duration.Hours, duration.Minutes);

            if (duration < TimeSpan.FromDays(7))
                return string.Format(Strings.DayDuration, duration.Days, duration.Hours);

            // Weeks and years are fractions of TotalDays. For example, 10 days passes 10/7 ≈ 1.43
            // to WeekDuration, and years use a flat 365 days.
            if (duration < TimeSpan.FromDays(365))
                return string.Format(Strings.WeekDuration, duration.TotalDays / 7.0);

            return string.Format(Strings.YearDuration, duration.TotalDays / 365.0);
        }
    }
}
