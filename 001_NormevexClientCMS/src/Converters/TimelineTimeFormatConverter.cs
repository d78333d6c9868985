/*
 * Picks the caption for a TimeExplorerTimeUnit on a timeline. A one-hour unit shows its start
 * time, and a six-hour unit shows its start and end in the very short time format. Every other
 * span, and any value of another type, is returned as it came.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Mindscape.WpfElements;
using Normevex.Core;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
    public class TimelineTimeFormatConverter : IValueConverter
    {
        private readonly string hourPattern = SetpointDateTimeFormat.VeryShortTimeFormat;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not TimeExplorerTimeUnit tu)
            {
                return value;
            }

            var timeString = tu.Label;

            // If reading or formatting the dates throws, the failure is logged and the unit's own
            // label read above is still returned.
            try
            {
                var diff = tu.EndDateTime - tu.StartDateTime;
                // Hours is the hour component of the span, not the total, so 1 day 1 hour also
                // matches 1, while 30 minutes gives 0 and keeps the label.
                timeString = diff.Hours switch
                             {
                                 1 => tu.StartDateTime.ToString(hourPattern),
                                 6 => $"{tu.StartDateTime.ToString(hourPattern)} - {tu.EndDateTime.ToString(hourPattern)}",
                                 _ => timeString
                             };
            }
            catch (Exception e)
            {
                e.Log($"Failed to convert time range for time unit '{tu}'");
            }

            return timeString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding there is nothing to write back.
            return DependencyProperty.UnsetValue;
        }
    }
}
