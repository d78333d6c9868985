/*
 * Maps UTC times to file time ids made of a week number counted from FastTrendData.BaseTime and an
 * interval index inside that week, and maps ids back to their time bounds. GetFileTime builds an
 * id from GetWeeksSinceEpoch and GetIntervalOfWeek, and the next, previous and range methods step
 * through ids from there, carrying from the last interval of a week into the next week. Every
 * interval calculation depends on the shared minutesPerInterval, so changing MinutesPerInterval
 * changes how ids made earlier are read.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.DataTranslator
{
    public class MediaFileTimeIdAdapter : IFileTimeHelper
    {
        /// <summary>
        /// Upper bound for ids: GetMin/GetMaxTimeForInterval return DateTime.MaxValue for any id
        /// whose week lies past the week of this time.
        /// </summary>
        private static readonly DateTime MaxTime = FastTrendData.BaseTime.AddYears(100);
        /// <summary>
        /// Minutes in a week (10080), which is the interval count when an interval is one minute
        /// long.
        /// </summary>
        private static readonly int MaxInterval = 7 * 24 * 60/*one interval per minute*/;
        public const int DefaultNumberOfMinutesInInterval = 240;

        private readonly IFileTimeId maxFileTimeId;
        private int minutesPerInterval = 1;

        /// <summary>
        /// With the default 240 minutes there are 10080 / 240 = 42 intervals per week.
        /// </summary>
        public int IntervalCount => MaxInterval / minutesPerInterval;
        private long TicksPerInterval => TimeSpan.TicksPerMinute * minutesPerInterval;

        public MediaFileTimeIdAdapter()
        {
            // This runs while minutesPerInterval is still 1, but only the week part of this id is
            // compared later, and that part does not depend on interval size.
            maxFileTimeId = GetFileTime(MaxTime);
            MinutesPerInterval = DefaultNumberOfMinutesInInterval;
        }

        public int MinutesPerInterval
        {
            get { return minutesPerInterval; }
            set
            {
                if (value <= 0)
                {
                    minutesPerInterval = 1;
                }
                else
                {
                    minutesPerInterval = value;
                }

                // Values from 1 to 5 are kept as they are, and larger values are rounded up to a
                // multiple of 5: 7 becomes 7 + (5 - 2) = 10, and 240 stays 240.
                if (minutesPerInterval > 5 && minutesPerInterval % 5 != 0)
                {
                    var diff = (5 - (minutesPerInterval % 5));
                    minutesPerInterval += diff;
                }
            }
        }

        public IFileTimeId GetNextFileTime(DateTime utcTime)
        {
            var fileId = GetFileTime(utcTime);

            var intervalTime = fileId.IntervalTime + 1;
            var baseTime = fileId.BaseTime;

            // The last index in a week is IntervalCount - 1, so stepping past it carries into
            // interval 0 of the next week.
            if (intervalTime >= IntervalCount)
            {
                baseTime++;
                intervalTime = 0;
            }

            return CrashFileTimeId.Create(baseTime, intervalTime);
        }

        public IFileTimeId GetPreviousFileTime(DateTime utcTime)
        {
            var fileId = GetFileTime(utcTime);

            var intervalTime = fileId.IntervalTime - 1;
            var baseTime = fileId.BaseTime;

            if (intervalTime < 0)
            {
                baseTime--;
                intervalTime = IntervalCount - 1;
                // Stepping back from week 0, interval 0 has nowhere to go, so the result is
                // clamped to (0, 0).
                if (baseTime < 0)
                {
                    baseTime = 0;
                    intervalTime = 0;
                }
            }

            return CrashFileTimeId.Create(baseTime, intervalTime);
        }

        public IFileTimeId GetFileTime(DateTime utcTime)
        {
            return CrashFileTimeId.Create(GetWeeksSinceEpoch(utcTime), GetIntervalOfWeek(utcTime));
        }

        /// <summary>
        /// Given a start and stop times get all the corresponding time ids.
        /// </summary>
        public List<IFileTimeId> GetFileTimes(DateTime utcStart, DateTime utcStop)
        {
            var fileTimes = new List<IFileTimeId>();

            var startId = GetFileTime(utcStart);

            var stopId = GetFileTime(utcStop);

            var startInterval = startId.IntervalTime;
            // The week loop only counts forward until it matches the stop week, so the stop time
            // must not fall in an earlier week than the start. With 42 intervals, going from (5,
            // 40) to (6, 1) yields (5,40), (5,41), (6,0), (6,1).
            for (var baseTime = startId.BaseTime; baseTime != stopId.BaseTime; ++baseTime)
            {
                for (; startInterval < IntervalCount; ++startInterval)
                {
                    fileTimes.Add(CrashFileTimeId.Create(baseTime, startInterval));
                }
                startInterval = 0;
            }

            for (; startInterval <= stopId.IntervalTime; ++startInterval)
            {
                fileTimes.Add(CrashFileTimeId.Create(stopId.BaseTime, startInterval));
            }

            return fileTimes;
        }

        public DateTime GetMaxTimeForInterval(IFileTimeId timeId)
        {
            var retval = DateTime.MaxValue;
            if (PreconditionExtensions.IsNotNull(timeId) &&
                PreconditionExtensions.IsNotNull(maxFileTimeId) &&
                timeId.BaseTime <= maxFileTimeId.BaseTime)
            {
                // Start of the week plus whole intervals: with 240 minutes, week 2 and interval 3
                // end at BaseTime + 14 days + 16 hours.
                if (timeId.IntervalTime <= MaxInterval)
                {
                    var week = FastTrendData.BaseTime;
                    week = week.AddDays(timeId.BaseTime * 7);
                    retval = week.AddTicks(TicksPerInterval * (timeId.IntervalTime + 1));
                }
            }
            return retval;
        }

        public DateTime GetMinTimeForInterval(IFileTimeId timeId)
        {
            var retval = DateTime.MaxValue;
            if (PreconditionExtensions.IsNotNull(timeId) &&
                PreconditionExtensions.IsNotNull(maxFileTimeId) &&
                timeId.BaseTime <= maxFileTimeId.BaseTime)
            {
                if (timeId.IntervalTime <= MaxInterval)
                {
                    var week = FastTrendData.BaseTime;
                    week = week.AddDays(timeId.BaseTime * 7);
                    // The same week and interval start at BaseTime + 14 days + 12 hours.
                    retval = week.AddTicks(TicksPerInterval * timeId.IntervalTime);
                }
            }
            return retval;
        }

        public bool ShouldWriteInterval(DateTime sampleTime, DateTime currentTime, out IFileTimeId timeId, out DateTime maxIntervalTime)
        {
            timeId = GetFileTime(sampleTime);
            try
            {
                // If the interval end cannot be computed, MaxValue makes the method return false,
                // so the interval is not reported as finished.
                maxIntervalTime = GetMaxTimeForInterval(timeId);
            }
            catch (Exception)
            {
                maxIntervalTime = DateTime.MaxValue;
            }
            return maxIntervalTime < currentTime;
        }

        private static int GetWeeksSinceEpoch(DateTime utcTime)
        {
            // The cast cuts off whole days before the integer division: 20.5 days gives 20 / 7 =
            // week 2.
            return (int)(utcTime - FastTrendData.BaseTime).TotalDays / 7;
        }

        private int GetIntervalOfWeek(DateTime utcTime)
        {
            return GetDayIntervalOffset(utcTime) + GetTimeIntervalOffset(utcTime);
        }

        private int GetDayIntervalOffset(DateTime utcTime)
        {
            // Counts days from BaseTime's weekday, wrapping into 0..6, so the week starts on that
            // weekday and not on Sunday.
            var daysOfWeek = utcTime.DayOfWeek - FastTrendData.BaseTime.DayOfWeek;
            if (daysOfWeek < 0)
            {
                daysOfWeek += 7;
            }

            // The multiplication comes before the division: with 42 intervals, day 2 gives 2 * 42
            // / 7 = 12.
            return daysOfWeek * IntervalCount / 7;
        }

        private int GetTimeIntervalOffset(DateTime utcTime)
        {
            // At 13:30 the offset is 810 / 240 = 3, so with day 2 the full interval of the week is
            // 12 + 3 = 15.
            return (((utcTime.Hour * 60) + utcTime.Minute) / minutesPerInterval);
        }
    }
}
