using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using System;

namespace Normevex.CoreDisplay.DataSources
{
    /// <summary>
    /// Extensions added for our CMS implementation since the Client is wiped clean upon request.
    /// </summary>
    public static class WaveformExtensions
    {
        /// <summary>
        /// Both shortcuts ask the time service with an empty cache id; this gives the current
        /// timestamp.
        /// </summary>
        public static DateTime TimeStamp(this ITimeService service) => service.GetTime(CacheId.Empty).Item1;
        /// <summary>
        /// Same empty-id call, returning the current time range instead.
        /// </summary>
        public static Range<DateTime> TimeRange(this ITimeService service) => service.GetTime(CacheId.Empty).Item2;
    }
}
