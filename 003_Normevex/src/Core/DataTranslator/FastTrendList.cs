using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.DataTranslator
{
	public class FastTrendList : List<IFastTrend>
	{
        public FastTrendList(ICollection<IFastTrend> source) : base(source) { }

        private readonly TimeSpan sampleToleranceMillisecond = new TimeSpan(0, 0, 0, 0, 1);

	    private const int DefaultInterpolationToleranceSeconds = 3600;

	    /// <summary>
	    /// Inserts the a record into the beginning of the fast trend list
	    /// </summary>
	    /// <param name="value">the data to insert</param>
	    public void InsertFirst(NormevexValue value)
	    {
            if(Count > 0)
            {
                var id = this[0].Id;
                Insert(0, new FastTrendData
                {
                    Id = id,
                    DataList = new List<float> { Convert.ToSingle(value.DataValue) },
                    StatusList = new List<uint> { value.Status },
                    TimestampList = new List<long> { value.TimeValue.Subtract(FastTrendData.BaseTime).Ticks }
                });
            }
	    }

        /// <summary>
        /// Inserts the a record at the end of the fast trend list
        /// </summary>
        /// <param name="value">the data to insert</param>
        public void AppendLast(NormevexValue value)
        {
            // Nothing is appended when the list is empty, because the new segment takes the Id of
            // the first segment.
            if (Count > 0)
            {
                var id = this[0].Id;
                Add(new FastTrendData
                {
                    Id = id,
                    DataList = new List<float> { Convert.ToSingle(value.DataValue) },
                    StatusList = new List<uint> { value.Status },
                    TimestampList = new List<long> { value.TimeValue.Subtract(FastTrendData.BaseTime).Ticks }
                });
            }
        }
	    
        /// <summary>
        /// Finds a single value at a given time, or the last value before that time
        /// </summary>
        /// <param name="queryTime">The time of the sample to find</param>
        /// <param name="interpolationToleranceSeconds">The largest gap, in seconds, across which values are used or interpolated</param>
        /// <remarks>Returns a NormevexValue with a zero status at queryTime if no data is found</remarks>
        public NormevexValue FindSample(DateTime queryTime, int interpolationToleranceSeconds)
	    {
            // The Kind is read before conversion so the result can be returned in the caller's
            // local time.
            bool queryIsLocal = queryTime.Kind == DateTimeKind.Local;
            queryTime = queryTime.ToUniversalTime();
            var before = new TimeSpan(0, 0, interpolationToleranceSeconds + 1);
	        NormevexValue result = null;
	        NormevexValue last = null;
	        foreach (var fastTrend in this)
	        {
	            var first = fastTrend.GetFirst();
	            if(first != null)
	            {
	                // Only a segment whose first reading lies after queryTime by at most the
	                // tolerance plus one second is used when no earlier segment was seen. With a
	                // tolerance of 3600, a first reading 3601 seconds after queryTime is taken,
	                // and one at 3602 seconds is not.
	                if(last.IsNull() && first.TimeValue > queryTime && first.TimeValue - queryTime <= before)
	                {
	                    result = first;
	                    break;
	                }
	                // This handles queryTime falling in the gap between the previous segment's
	                // last reading and this segment's first reading.
	                if(last.IsNotNull() && last.TimeValue < queryTime && first.TimeValue > queryTime)
	                {
	                    // A gap wider than the tolerance is not interpolated. The loop moves on,
	                    // and later segments can still set the result.
	                    if(first.TimeValue - last.TimeValue > before)
	                    {
	                        continue;
	                    }
	                    result = PointInterpolater.Interpolate(last, first, queryTime, null);
	                    break;
	                }

	                // last is updated only after both gap checks, so those checks compare against
	                // the previous segment's last reading.
	                last = fastTrend.GetLast();
                    // The one millisecond of slack lets a segment starting exactly at queryTime,
                    // or a millisecond after it, count as covering queryTime.
                    if(first.TimeValue.Subtract(sampleToleranceMillisecond) <= queryTime)
	                {
	                    if(last.TimeValue >= queryTime)
	                    {
	                        result = fastTrend.GetValueAtTime(queryTime, interpolationToleranceSeconds);
                        }
	                    else if(last.TimeValue > queryTime.Subtract(before))
	                    {
	                        result = last;
	                    }
	                }
	            }
	        }
	        if (result.IsNull())
	        {
	            // If no data is found, the result is a zero value with zero status at queryTime.
	            result = new NormevexValue(queryTime, 0, 0);
	        }
	        else if (result.TimeValue < queryTime && result.TimeValue > queryTime.Subtract(before))
            {
                result.TimeValue = queryTime;
            }

	        if (queryIsLocal)
	        {
	            result.TimeValue = result.TimeValue.ToLocalTime();
	        }
	        return result;
	    }

        /// <summary>
        /// Gets a range of values from the fast trend list based on the specified algorithm
        /// </summary>
        /// <param name="startTime">The starting time of the range</param>
        /// <param name="endTime">The end time of the range</param>
        /// <param name="algorithm">The data retrieval algorithm to use to return the data</param>
        /// <param name="excDev">The exception deviation to use, if less than 0 then undefined in most cases</param>
        /// <param name="intervals">The number of intervals over which to return data, 0 for all</param>
        /// <returns>A list of date ordered values between startTime and endTime</returns>
        public IList<NormevexValue> FindRange(DateTime startTime, DateTime endTime, DataRetrievalAlgorithm algorithm, float excDev, int intervals)
	    {
            var result = new List<NormevexValue>();
            NormevexValue next = null;
	        if (algorithm != DataRetrievalAlgorithm.Recorded)
	        {
	            var sample = this.FindSample(startTime, DefaultInterpolationToleranceSeconds);
                if(sample != null) { result.Insert(0, sample); }
	        }

	        foreach (var fastTrend in this)
	        {
                // Each segment gets an equal share of the intervals plus one, so the share is
                // never zero. For example, 100 intervals over 3 segments gives 34 per segment.
                // next is passed by ref and carries state from one segment to the next.
                var data = fastTrend.GetRange(startTime,endTime, algorithm, excDev, ref next, intervals/Count+1);
	            if (data.Count > 0)
	            {
	                // For algorithms other than Recorded, the opening point is skipped when it falls
	                // exactly at startTime, because the sample found at startTime was already added.
	                var firstPointIndex = algorithm != DataRetrievalAlgorithm.Recorded && data.First().TimeValue == startTime ? 1 : 0;
	                result.Append(data.Skip(firstPointIndex));
	            }
	        }

            // For algorithms other than Recorded, result holds at least the start sample, because
            // FindSample never returns null.
            if (algorithm != DataRetrievalAlgorithm.Recorded && result.Last().TimeValue != endTime)
            {
                var endpoint = this.FindSample(endTime, DefaultInterpolationToleranceSeconds);
                if (endpoint != null)
                {
                    result.Append(endpoint);
                }
            }
            return PlotValues.Select(result, intervals, excDev, true);
        }

        /// <summary>
        /// The Id of the first segment decides which segments are merged. An empty list gives an
        /// empty result.
        /// </summary>
        public FastTrendList Compress( IFileTimeHelper fileTimeHelper )
        {
            var newFastTrends = new List<IFastTrend>();
            if (Count > 0)
            {
                var id = this[0].Id;
                newFastTrends = CompressFastTrendToFastTrend(id, this, fileTimeHelper);
            }

            return new FastTrendList(newFastTrends);
        }

        public FastTrendList CompressFastTrendToFastTrend(Guid id, FastTrendList fastTrendList, IFileTimeHelper fileTimeHelper)
        {
            IList<NormevexValue> orderedInput = new List<NormevexValue>();
            var lastTime = DateTime.MinValue;
            foreach (var fastTrend in fastTrendList)
            {
                // Segments whose Id differs from id are logged and left out of the merge.
                if (fastTrend.Id != id)
                {
                    Log.AtDebug($"Fast trend {fastTrend.Id} does not belong to Compressed Fast Trend {id}");
                    continue;
                }
                // Only readings at or after the previous segment's last time are taken, which
                // keeps the merged input in time order. A reading equal to that time is kept
                // again.
                orderedInput.Append(fastTrend.GetAll().Where(x => x.TimeValue >= lastTime));
                if (fastTrend.Count > 0)
                    lastTime = fastTrend.GetLast().TimeValue;
            }

            return new FastTrendList(AddToCompressedFastTrendList(id, orderedInput,fileTimeHelper));
        }

        private static IList<IFastTrend> AddToCompressedFastTrendList(Guid id, IList<NormevexValue> orderedInput, IFileTimeHelper fileTimeHelper)
        {
            var newFastTrendList = new List<IFastTrend>();
            var compressedFastTrendData = new FastTrendCompressedData { Id = id };
            newFastTrendList.Append(compressedFastTrendData.Add(orderedInput, fileTimeHelper));
            return newFastTrendList;
        }
    }
}
