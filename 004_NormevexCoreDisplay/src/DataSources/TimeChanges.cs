using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace Normevex.CoreDisplay.DataSources
{
    /// <summary>
    /// Track updated timestamp for (a) selectedTime change of Event Explorer, and (b) Metadata of Setpoint Event AF data
    /// The way to detect the metadata has changed is to check if UpdatedDateTime from WebServices.GetICEventFrame is greater than lastTimestampMap of Metadata key
    /// Note that Timestamp of WebServices.GetUpdatedDateTime is the time when adapter writes a snapshot to AF, which does NOT matter to us for checking UpdatedDateTime
    /// This is by-product of anti-aliasing efforts for End Event
    /// This is not for Setpoint Trending data because the unit of time alignment is decimate interval
    /// </summary>
    [Flags]
    public enum TimeChanges
    {
        /// <summary>
        /// Flags can be combined; a value of 3 means both the timestamp and the time range changed.
        /// </summary>
        None = 0x00,
        TimestampHasChanged = 0x01,
        TimeRangeHasChanged = 0x02
    }
}
