using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.Core.Domain;

namespace Normevex.Core.Service.Adapter.File
{
    /// <summary>
    /// Reads fast trend samples for one time window from a set of archive files, maps each file to
    /// per-measurement batches, then reduces them into one TimeSeriesData per measurement, thinned
    /// to maxValues.
    /// </summary>
    public class FastTrendFileQuery
    {
        private const int MinutesToExtendDataQuery = 5;

        private readonly Pool<IArchiveReader> readerPool;
        private readonly DateTime startTime;
        private readonly DateTime endTime;
        private readonly CancellationTokenSource cancelToken;
        /// <summary>
        /// Item2 is the exception deviation passed to GetRange and PlotValues for that measurement;
        /// the same id may appear more than once, and lookups take the first match.
        /// </summary>
        private readonly IList<Tuple<CacheId,float>> cacheIds; //The Float contains the exc Dev for the cache.
        private readonly IList<Guid> ids; //Extracted from cacheIds for convenience, as it is used in multiple methods.
        private readonly DataRetrievalAlgorithm algorithm;
        private readonly int maxValues;

        public FastTrendFileQuery(Pool<IArchiveReader> readerPool, IList<Tuple<CacheId, float>> cacheIdsPlusExcDev, DateTime startTime, DateTime endTime,
            CancellationTokenSource cancelToken, DataRetrievalAlgorithm algorithm, int maxValues)
        {
            this.readerPool = readerPool;
            this.startTime = startTime;
            this.endTime = endTime;
            this.cancelToken = cancelToken;
            cacheIds = cacheIdsPlusExcDev;
            // Distinct so a measurement listed twice is only requested once from each file.
            ids = cacheIds.Select(x=>x.Item1.Id).Distinct().ToList();
            this.algorithm = algorithm;
            this.maxValues = maxValues;
        }

        public IList<TimeSeriesData> MapReduce(IList<string> files)
        {
            // With no files there is nothing to map, so an empty result is returned rather than an
            // empty Reduce.
            if (files.Count == 0)
            {
                return new List<TimeSeriesData>();
            }

            var mappedFiles = Log.It(
                "Mapping files: " + files.Count, 
                () => files
                    .Select((file, index) => new {file, isLastFile = (index == files.Count - 1)})
                    .RunForEach(t => Map(t.file, t.isLastFile))
                    .ToList()
            );
            return Log.It(
                "Reducing data: " + mappedFiles.Count, 
                () => Reduce(mappedFiles)
            );
        }

        /// <summary>
        /// Yields (first sample time, measurement id, values, record count) per fast trend record;
        /// the reading window is widened by five minutes each side so points just outside the range
        /// are available for end point handling.
        /// </summary>
        private IEnumerable<Tuple<DateTime, Guid, IList<NormevexValue>, int>> Map(string fileName, bool isLastFile)
        {
            //*** Get the data needed from this file (and get one point before the start, and after the end) ****
            foreach (var fileData in GetFileData(fileName, ids, startTime.AddMinutes(-MinutesToExtendDataQuery), endTime.AddMinutes(MinutesToExtendDataQuery), false))
            {
                var ftList = fileData.OfType<IFastTrend>().ToList();
                if (ftList.Count != fileData.Count)
                {
                    "Fast trend query contained other records".AtWarning();
                }

                for (var i = 0; i < ftList.Count; i++)
                {
                    // Cancelling stops the current file's records, but later files are still read.
                    if (cancelToken.IsCancellationRequested) break;

                    var ft = ftList[i];
                    // True only for the final record of the last file, despite the name; that is
                    // where the end-of-range point is added.
                    var stillMoreToCome = (isLastFile && i == (ftList.Count - 1));

                    //Get the exc Dev from the cache ID.
                    var excDev = cacheIds.FirstOrDefault(cid => cid.Item1.Id == ft.Id);

                    // Records whose id is not among the requested cache ids are skipped.
                    if (excDev.IsNotNull())
                    {
                        var samples = ProcessFastTrend(ft, excDev.Item2, stillMoreToCome);
                        if (samples != null)
                        {
                            yield return Tuple.Create(samples.Item1, samples.Item2, samples.Item3, ft.Count);
                        }
                    }
                }
            }
        }

        private Tuple<DateTime, Guid, IList<NormevexValue>> ProcessFastTrend(IFastTrend ft, float excDev, bool isLast)
        {
            var samplesPerFile = SamplesPerFile(startTime, endTime);
            var returnFirstPoint = new NormevexValue();
            // returnFirstPoint is filled by GetRange but not used afterwards.
            var values = ft.GetRange(startTime.AddMinutes(-MinutesToExtendDataQuery), endTime.AddMinutes(MinutesToExtendDataQuery), algorithm, excDev, ref returnFirstPoint, samplesPerFile);

            // OnlyRecorded must return stored samples only, so no synthetic end point is added in
            // that mode.
            if (isLast && algorithm != DataRetrievalAlgorithm.OnlyRecorded)
            {
                var lastValueAtEndTime = ft.GetValueAtTime(endTime);
                if (lastValueAtEndTime != null)
                {
                    // The end point is only appended if it is later than the last value, keeping
                    // the list in ascending time order.
                    if (values.Count == 0 || values.Last().TimeValue < lastValueAtEndTime.TimeValue)
                    {
                        //We want to add this point (regardless of whether it's recorded or not) because we want a point up to the end of our time range, regardless of exc dev compression at the end. 
                        //This point is enough to plot a 'horizontal' line exc dev compression in the case where we are not doing 'plot values' (i.e. DataRetrievalAlgorithm.Recorded).
                        values.Add(lastValueAtEndTime);
                    }
                    else
                    {
                        Log.AtDebug("odd extra samples + " + lastValueAtEndTime.TimeValue);
                    }
                }
            }
            
            // An empty value list maps to null so Map drops it instead of yielding an empty batch.
            return !values.Any() ? null : Tuple.Create(values.First().TimeValue, ft.Id, values);
        }

        /// <summary>
        /// Batches are merged in order of their first sample time, so per measurement each batch is
        /// appended after earlier ones.
        /// </summary>
        private List<TimeSeriesData> Reduce(IList<Tuple<DateTime, Guid, IList<NormevexValue>, int>> intermediateResults)
        {
            var tsdDictionary = new Dictionary<Guid, TimeSeriesData>();
            foreach (var timeIdValues in intermediateResults.OrderBy(x=>x.Item1))
            {
                if (cancelToken.IsCancellationRequested) break;

                TimeSeriesData tsd;
                if (!tsdDictionary.TryGetValue(timeIdValues.Item2, out tsd))
                {
                    var cid = cacheIds.FirstOrDefault(id => id.Item1.Id == timeIdValues.Item2);
                    // Falls back to a fresh CacheId when the id has no usable cache entry.
                    var cacheId = new CacheId(timeIdValues.Item2, DataReference.HasValue);
                    if (cid != null && cid.Item1 != CacheId.Empty)
                    {
                        cacheId = cid.Item1;
                    }
                    tsd = new TimeSeriesData(cacheId,Range<DateTime>.Create(startTime, endTime), startTime);
                    tsdDictionary[timeIdValues.Item2] = tsd;
                }

                //This list should already be trimmed by the rates and times, but not the 'pen score' for compression.
                var values = timeIdValues.Item3;
                // In Recorded mode the merged list is capped at maxValues; e.g. with 900 points
                // held and maxValues 1000, only the first 100 of the next batch are taken.
                if (algorithm == DataRetrievalAlgorithm.Recorded && (tsd.Points.Count + values.Count) > maxValues)
                {
                    //If we have too many points rather than sorting by value (time order) and 
                    //doing 'recoredValues.Take(maxValues)' we need to do "rawMinimalValues.Take(maxValues).Where(time,inbetween startendtime)"
                    //as min/max points might have earlier date times than we actually need, i.e. we'll miss the last 'n' points 
                    //if the min/max are near the beginning
                    values = values.Take(maxValues - tsd.Points.Count).ToList(); //Take samples first, to  use same logic as we do in the reduce
                }

                var lastPointTime = DateTime.MinValue;
                if (tsd.Points.Any())
                {
                    lastPointTime = tsd.Points.Last().TimeValue;
                }
                // Only points strictly after the last held time are appended, which drops overlaps
                // and duplicates between adjacent files.
                tsd.Points.Append(values.Where(pt => pt.TimeValue > lastPointTime));
            }

            foreach (var keyValue in tsdDictionary)
            {
                var tsd = keyValue.Value;

                if (tsd.Points.Count > 0)
                {
                    // Other modes just trim to [startTime, endTime]; the extended-window points
                    // are discarded.
                    if (algorithm != DataRetrievalAlgorithm.PlotValues)
                    {
                        tsd.Points = tsd.Points.Where(v => v.TimeValue >= startTime && v.TimeValue <= endTime).ToList();
                        continue;
                    }

                    var cid = cacheIds.FirstOrDefault(id => id.Item1.Id == tsd.Id);
                    float excDev = 0;
                    if (cid != null && cid.Item1 != CacheId.Empty)
                    {
                        excDev = cid.Item2;
                    }
                    var thinnedPoints = PlotValues.Select(tsd.Points, maxValues, excDev);

                    // These neighbours are taken from the unthinned points so the interpolated
                    // ends use the real samples either side of each boundary.
                    var lastBeforeRange = tsd.Points.LastOrDefault(v => v.TimeValue < startTime); //can be null
                    var lastBeforeRangeInPlot = thinnedPoints.FirstOrDefault(v => v.TimeValue == startTime); //can be null
                    var firstAfterRange = tsd.Points.FirstOrDefault(v => v.TimeValue > startTime); //can be null

                    var lastInRange = tsd.Points.LastOrDefault(v => v.TimeValue < endTime); //can be null
                    var firstInRangeInPlot = thinnedPoints.FirstOrDefault(v => v.TimeValue == endTime); //can be null
                    var firstAfterRangeEnd = tsd.Points.FirstOrDefault(v => v.TimeValue > endTime); //can be null

                    // Trimming happens after the neighbour lookups, otherwise points outside the
                    // range would already be gone.
                    tsd.Points = thinnedPoints.Where(v => v.TimeValue >= startTime && v.TimeValue <= endTime).ToList();

                    //In plotValues mode we need to sort out our ends points:
                    //If we did not plot a value at the given 'start' time
                    if (lastBeforeRangeInPlot.IsNull())
                    {
                        // Interpolating across a status change would mix statuses, so the earlier
                        // value is held flat instead.
                        if (lastBeforeRange.IsNotNull() && firstAfterRange.IsNotNull() && lastBeforeRange.Status == firstAfterRange.Status) //We have points either side, and the first and last are the same status
                        {
                            var calculatedAtEndPoint = PointInterpolater.Interpolate(lastBeforeRange, firstAfterRange, startTime); //Interpolate the value to meet the start point
                            tsd.Points.Insert(0, calculatedAtEndPoint);
                        }
                        else if(lastBeforeRange.IsNotNull())
                        {
                            //We have a point before the start, add a duplicate value at the start - it can only be a better approxiamtion
                            var extPoint = new NormevexValue(startTime, lastBeforeRange.DataValue, lastBeforeRange.Status);
                            tsd.Points.Insert(0, extPoint);
                        }
                        //else we have to pretend there is nothing - no point before and nothing will do
                    }

                    //Same logic for the end point as the start point
                    if (firstInRangeInPlot.IsNull())
                    {
                        // Unlike the start, the end interpolates regardless of status, and also
                        // falls back to the first point after the end.
                        if (lastInRange.IsNotNull() && firstAfterRangeEnd.IsNotNull())
                        {
                            var calculatedAtEndPoint = PointInterpolater.Interpolate(lastInRange, firstAfterRangeEnd, endTime);
                            tsd.Points.Add(calculatedAtEndPoint);
                        } 
                        else if (lastInRange.IsNotNull())
                        {
                            var extPoint = new NormevexValue(endTime, lastInRange.DataValue, lastInRange.Status);
                            tsd.Points.Add(extPoint);
                        }
                        else if(firstAfterRangeEnd.IsNotNull())
                        {
                            var extPoint = new NormevexValue(endTime, firstAfterRangeEnd.DataValue, firstAfterRangeEnd.Status);
                            tsd.Points.Add(extPoint);
                        }
                    }
                }
            }             
            return tsdDictionary.Values.ToList();
        }

        private int SamplesPerFile(DateTime startTime, DateTime endTime)
        {
            //Normally, data is recorded at 5 minute intervals and this is the interval of about 5 minutes
            //But if the system has been turned off etc, then the gap may be longer than a file play out period
            //even though we need to bring oof be last point off the previous file.
            var numMinutes = Math.Max((int)((endTime - startTime).TotalMinutes / 5), 1);
            //Spread the 'max' over the number of files, for performance, and limit to at least one sample per file.
            var samplesPerFile = maxValues / numMinutes;
            // Keeps at least one sample per file when maxValues is smaller than the slot count.
            if (samplesPerFile < 1)
            {
                samplesPerFile = 1;
            }
            return samplesPerFile;
        }

        private IEnumerable<IList<Record>> GetFileData(string fileName, IList<Guid> recordIds, DateTime startTime, DateTime endTime, bool getPrevAndNext)
        {
            // The reader goes back to the pool when this block ends, so GetRecords must return its
            // data before then.
            using (var reader = readerPool.Get(fileName, "ftmr"))
            {
                return reader.Get().GetRecords(recordIds, startTime, endTime, getPrevAndNext);
            }
        }
    }    
}
