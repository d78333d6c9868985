/*
 * Declares a mapping from UTC times to file intervals sized by MinutesPerInterval: find the
 * interval at, after or before a time, list those in a span, and give each interval's bounds.
 */
using System;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IFileTimeHelper
    {
        int IntervalCount { get; }
        int MinutesPerInterval { get; set; }
        IFileTimeId GetFileTime(DateTime utcTime);
        IFileTimeId GetNextFileTime(DateTime utcTime);
        IFileTimeId GetPreviousFileTime(DateTime utcTime);
        List<IFileTimeId> GetFileTimes(DateTime utcStart, DateTime utcStop);
        DateTime GetMaxTimeForInterval(IFileTimeId timeId);
        DateTime GetMinTimeForInterval(IFileTimeId timeId);
        /// <summary>
        /// Returns the write decision as a bool and gives back the interval id and its maximum time
        /// as out parameters.
        /// </summary>
        bool ShouldWriteInterval(DateTime sampleTime, DateTime currentTime, out IFileTimeId timeId, out DateTime maxIntervalTime);
    }

    public interface IFileTimeId
    {
        int BaseTime { get; }
        int IntervalTime { get; }
    }
}
