/*
 * Serializable start and end of a date-time range.
 */
using System;

namespace Normevex.CoreDisplay.ViewModels
{
    [Serializable]
    public class TimeInfo
    {
        public DateTime StartRange { get; set; }
        public DateTime EndRange { get; set; }
    }
}
