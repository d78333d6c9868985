/*
 * Bit flags, so a timestamp change and a time range change can be reported together.
 */
using System;

namespace Normevex.CoreDisplay.Model
{
    [Flags]
    public enum TimeChanges
    {
        None = 0x0,
        TimestampHasChanged = 0x1,
        TimeRangeHasChanged = 0x2
    }
}
