/*
 * Reports a time or mode change for one time source, passing the old and new timestamp, range and
 * mode together so handlers can compare them.
 */
using System;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    public interface ITimeServiceEvents: IClientEvents
    {
        event Action<TimeSources, DateTime, DateTime, Range<DateTime>, Range<DateTime>, TimeSeriesMode, TimeSeriesMode> TimeOrModeChangedEvent;
        void TimeOrModeChanged(TimeSources timeSourceId, DateTime wasTimestamp, DateTime isTimestamp,
            Range<DateTime> wasTimeRange, Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode);
    }
}
