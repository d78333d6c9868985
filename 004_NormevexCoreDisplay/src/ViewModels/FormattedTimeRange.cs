using System;

namespace Normevex.CoreDisplay.ViewModels
{
    /// <summary>
    /// The start and end of a time range as display text: the date is shown on the end only when
    /// it differs from the start's date.
    /// </summary>
    public class FormattedTimeRange
    {
        public string Start { get; private set; } = string.Empty;

        public string End { get; private set; } = string.Empty;

        public void Update(DateTime start, DateTime end)
        {
            Start = start.ToString("G");
            End = end.Date == start.Date ? end.ToString("T") : end.ToString("G");
        }
    }
}
