/*
 * Declares a block of NormevexValues for one Guid, extended by Add and read whole, at its ends, at
 * a time or over a range.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IFastTrend
    {
        Guid Id { get; }
        long TimestampBase { get; }
        long Duration { get; }
        IList<IFastTrend> Add(IList<NormevexValue> orderedValues, IFileTimeHelper fileTimeHelper);
        IEnumerable<NormevexValue> GetAll();
        NormevexValue GetFirst();
        NormevexValue GetLast();
        /// <summary>
        /// The default tolerance, 3600, is one hour when counted in seconds.
        /// </summary>
        NormevexValue GetValueAtTime(DateTime queryTime, int interpolationToleranceSeconds = 3600);
        IList<NormevexValue> GetRange(DateTime startTime, DateTime endTime, DataRetrievalAlgorithm algorithm, float excDev, ref NormevexValue lastSample, int intervals);
        int Count { get; }
    }
}
