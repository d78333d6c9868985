/*
 * Date-time chart axis that re-picks its label format, label step and major tick spacing from the
 * span between MinimumTime and MaximumTime whenever either of them changes. Each bucket boundary
 * carries 0.1 of slack, so a span of exactly one hour still falls into the sub-hour range.
 */
using Mindscape.WpfElements.Charting;
using System.Windows;
using System;

namespace Normevex.CoreDisplay.Controls
{
    public class TimeAxis : ChartAxis
    {
        public const string SecondFormat = "{0:0:ss:F}";
        public const string MinuteFormat = "{0:mm:ss:F}";
        public const string HourFormatNoSeconds = "{0:h:mm tt}";
        public const string HourFormatSeconds = "{0:h:mm:ss tt}";
        public const string DayFormat = "{0:ddd h tt}";
        public const string WeekFormat = "{0:d}";
        public const string MonthFormat = "{0:M/d}";

        public DateTime MaximumTime
        {
            get
            {
                return (DateTime)GetValue(MaximumTimeProperty);
            }
            set
            {
                SetValue(MaximumTimeProperty, value);
            }
        }

        public DateTime MinimumTime
        {
            get
            {
                return (DateTime)GetValue(MinimumTimeProperty);
            }
            set
            {
                SetValue(MinimumTimeProperty, value);
            }
        }

        /// <summary>
        /// Both DateTime properties are registered with the default DateTime value.
        /// </summary>
        public static readonly DependencyProperty MaximumTimeProperty = DependencyProperty.Register("MaximumTime", typeof(DateTime), typeof(TimeAxis), new UIPropertyMetadata(default(DateTime)));
        public static readonly DependencyProperty MinimumTimeProperty = DependencyProperty.Register("MinimumTime", typeof(DateTime), typeof(TimeAxis), new UIPropertyMetadata(default(DateTime)));

        /// <summary>
        /// Captured in the constructor before any span logic runs, so each recalculation can
        /// restore the base axis's initial spacing before a bucket overrides it.
        /// </summary>
        private readonly double _defaultMajorTickSpacing;

        public TimeAxis()
        {
            _defaultMajorTickSpacing = MajorTickSpacing;
            TitleVisibility = Visibility.Collapsed;
            // Until either span property changes, the axis shows the day format with a day-based
            // value converter.
            LabelFormat = DayFormat;
            ValueConverter = new DateTimeAxisValueConverter() { IntervalUnit = DateTimeUnit.Day };
            LabelStep = 3;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Both properties default to default(DateTime), the earliest DateTime value, so
            // setting only MaximumTime yields a span of millennia and the month format. A maximum
            // earlier than the minimum gives a negative span, which lands in the first, minute
            // bucket.
            if (e.Property.Name == "MaximumTime" || e.Property.Name == "MinimumTime")
            {
                TimeSpan difference = MaximumTime - MinimumTime;
                // Reset first so that spacing chosen for an earlier narrow span does not carry
                // over into the wider buckets, which leave it untouched.
                MajorTickSpacing = _defaultMajorTickSpacing;

                // 1.1 minutes is 66 seconds, so a span of exactly one minute stays in this bucket.
                if (difference < TimeSpan.FromMinutes(1.1))
                {
                    LabelFormat = MinuteFormat;
                    LabelStep = 1;
                    MajorTickSpacing = .0001;
                }
                else if (difference < TimeSpan.FromHours(1.1))
                {
                    LabelFormat = HourFormatSeconds;
                    LabelStep = 0;
                    // Total minutes divided by 4, e.g. 30 minutes gives
                    // 7.5.
                    MajorTickSpacing = (Double)(difference.TotalMinutes / 4);
                }
                else if (difference < TimeSpan.FromHours(24.1))
                {
                    // Spans above the minute range use the axis's initial MajorTickSpacing.
                    LabelFormat = HourFormatNoSeconds;
                    LabelStep = 1;
                }
                else if (difference < TimeSpan.FromDays(7.1))
                {
                    LabelFormat = DayFormat;
                    LabelStep = 2;
                }
                else if (difference < TimeSpan.FromDays(30.1))
                {
                    LabelFormat = WeekFormat;
                    LabelStep = 3;
                }
                else
                {
                    LabelFormat = MonthFormat;
                    LabelStep = 3;
                }
            }
        }
    }
}
