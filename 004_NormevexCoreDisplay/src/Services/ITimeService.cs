/*
 * Declares a named time source that holds a timestamp, time range and mode, both globally and per
 * cache id. It can also report server time and return its provider.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System;

namespace Normevex.CoreDisplay.Services
{
    public interface ITimeService : IClientService
    {
        TimeSources TimeSourceId { get; }

        string TimeSourceName { get; }

        void SetTimeAndMode(DateTime localDynamicTimestamp, Range<DateTime> localTimeRange, TimeSeriesMode mode);

        Tuple<DateTime, Range<DateTime>, TimeSeriesMode> GetTime(CacheId id);

        /// <summary>
        /// Per-id values set here are read back through GetTime as a timestamp, range and mode.
        /// </summary>
        void SetTime(CacheId id, DateTime dynamicTimestamp, Range<DateTime> timeRange, TimeSeriesMode mode);

        void ClearCustomTimes();

        DateTime GetServerTime();

        IProvider GetProvider();
    }
}
