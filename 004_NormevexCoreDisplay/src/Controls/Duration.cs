/*
 * A text block that shows a time span between its Start and End properties. It shows either the
 * span alone, prefixed with Δ, or the start time followed by the span. The span text comes from
 * translated format strings chosen by size, from sub-second up to years.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    public class Duration : TextBlock
    {
        /// <summary>
        /// Both Start and End default to DateTime.MinValue, which gives a zero span until both are
        /// set.
        /// </summary>
        public static readonly DependencyProperty StartProperty =
            DependencyProperty.Register("Start", typeof(DateTime), typeof(Duration), new PropertyMetadata(DateTime.MinValue, TimeChanged));

        public static readonly DependencyProperty EndProperty =
            DependencyProperty.Register("End", typeof(DateTime), typeof(Duration), new PropertyMetadata(DateTime.MinValue, TimeChanged));

        /// <summary>
        /// This property has no change callback, so the text follows a new value only at the next
        /// Start or End change.
        /// </summary>
        public static readonly DependencyProperty DurationOnlyProperty =
            DependencyProperty.Register("DurationOnly", typeof(bool), typeof(Duration), new PropertyMetadata(false));

        public DateTime Start
        {
            get { return (DateTime)GetValue(StartProperty); }
            set { SetValue(StartProperty, value); } 
        }

        public DateTime End
        {
            get { return (DateTime)GetValue(EndProperty); }
            set { SetValue(EndProperty, value); }
        }

        public bool DurationOnly
        {
            get { return (bool)GetValue(DurationOnlyProperty); }
            set { SetValue(DurationOnlyProperty, value); }
        }

        private static void TimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = d as Duration;

            if (thisControl == null)
                return;

            var start = thisControl.Start;
            var end = thisControl.End;

            // The text is rebuilt whenever either end changes, so the span may be briefly wrong
            // while one end has been updated and the other has not.
            thisControl.Text = thisControl.DurationOnly ? "Δ" + GetDuration(thisControl.Start, thisControl.End) : start + " " + GetDuration(thisControl.Start, thisControl.End);
        }

        private static string GetDuration(DateTime start, DateTime end)
        {
            var diff = end - start;

            // A negative span, when End is before Start, is also below one second and falls into
            // this first case.
            if (diff < TimeSpan.FromSeconds(1))
                return string.Format("SubSecondDuration".Translate(), diff.TotalSeconds);

            if (diff < TimeSpan.FromSeconds(60))
                return string.Format("SecondDuration".Translate(), diff.TotalSeconds);

            // For example, 90 seconds gives 1 minute and 30 seconds.
            if (diff < TimeSpan.FromHours(1))
                return string.Format("SubHourDuration".Translate(), diff.Minutes, diff.Seconds);

            if (diff < TimeSpan.FromHours(24))
                return string.Format("HourDuration".Translate(), diff.Hours, diff.Minutes);

            // For example, 3 days and 5 hours passes 3 and 5.
            if (diff < TimeSpan.FromDays(7))
                return string.Format("DayDuration".Translate(), diff.Days, diff.Hours);

            // Above a week, the span is given as fractional weeks. For example, 30 days gives
            // about 4.29.
            if (diff < TimeSpan.FromDays(365))
                return string.Format("WeekDuration".Translate(), diff.TotalDays / 7);

            // Spans of 365 days and more are given as fractional years, using 365-day years.
            return string.Format("YearDuration".Translate(), diff.TotalDays / 365);
        }
    }
}
