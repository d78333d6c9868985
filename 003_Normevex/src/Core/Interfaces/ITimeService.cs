/*
 * Declares a time service and its events contract. The service holds a timestamp, a time range and
 * a series mode, set either without an id or per CacheId. TimeOrModeChanged carries the
 * TimeSources id and each value's old and new state.
 */
using System;

using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Interfaces {
    public interface ITimeService : IClientService {
        TimeSources TimeSourceId { get; }
        string TimeSourceName { get; }
        /// <summary>
        /// Unlike SetTime, this takes no CacheId, so it is not tied to one cached entry.
        /// </summary>
        void SetTimeAndMode ( DateTime local_dynamicTimestamp, Range<DateTime> local_timeRange, TimeSeriesMode mode );
        /// <summary>
        /// The tuple holds timestamp, range and mode in the same order SetTime takes them.
        /// </summary>
        Tuple<DateTime, Range<DateTime>, TimeSeriesMode> GetTime( CacheId Id );
        void SetTime( CacheId id, DateTime dynamicTimestamp, Range<DateTime> timeRange, TimeSeriesMode mode );
        bool RemoveCustomTime( CacheId id );
        void ClearCustomTimes();
        DateTime GetServerTime();
        IProvider GetProvider();
    }

    public interface ITimeServiceEvents : IClientEvents {
        /// <summary>
        /// Fires when the system time source has changed.
        /// (
        ///     TimeSourceId,
        ///     WasTimestamp,
        ///     IsTimestamp,
        ///     WasTimerange,
        ///     IsTimeRange,
        ///     WasMode,
        ///     IsMode
        /// )
        /// </summary>
        event Action<TimeSources, DateTime, DateTime, Range<DateTime>, Range<DateTime>, TimeSeriesMode, TimeSeriesMode> TimeOrModeChangedEvent;
        /// <summary>
        /// Fires when the system time source has changed.
        /// </summary>
        void TimeOrModeChanged ( TimeSources timeSourceId, DateTime wasTimestamp, DateTime isTimestamp, Range<DateTime> wasTimeRange, Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode );
    }
}
