/*
 * Reads machine state histories for display in two ways. One follows a machine asset's "Current
 * State" attribute to an overall measurement, then walks backward through older and longer time
 * windows until it finds the state in effect at the range start. The other reads a measurement's
 * recorded points once and turns a bit field in each point's status into state-change values. Both
 * need a non-null IBufferedDataRetrieval, and when nothing can be read they log a warning and
 * return an empty list. Query sizes come from GetMaxRecordedValues, and the backward search steps
 * come from BackOffTimeSpans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataSources
{
    /// <inheritdoc />
    public class MachineStatesReader : IDataStatusReader
    {
        /// <summary>
        /// Used only to look up the "Current State" attribute of a machine asset.
        /// </summary>
        private readonly IProvider provider;

        public MachineStatesReader(IProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Retrieves measurement time varying machine state values recorded by the Machine asset. 
        /// </summary>
        /// <param name="machineAssetId">The Machine element Id.</param>
        /// <param name="fromTimeUtc">The start of time range.</param>
        /// <param name="toTimeUtc">The end of time range.</param>
        /// <param name="maxCount">The maximum number of records per query.</param>
        public List<NormevexValue> GetMachineStateValues(in Guid<IAsset> machineAssetId, DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IBufferedDataRetrieval dataRetrieval)
        {
            var values = new List<NormevexValue>();

            const string current = "Current State";
            // The attribute's string value is taken as the id of the overall measurement whose
            // recorded values are the machine states; a missing attribute yields an empty list.
            var attribute = provider.GetAttribute(machineAssetId, current);
            if (attribute == null)
            {
                Log.AtWarning($"failed to read overall measurement id from attribute '{current}' of element {machineAssetId}");
                return values;
            }

            var overallMeasurementId = new Guid<IAsset>(attribute.StringValue);
            return GetOverallMeasurementValues(overallMeasurementId, fromTimeUtc, toTimeUtc, maxCount, dataRetrieval);
        }

        /// <summary>
        /// Retrieves measurement time varying machine state values recorded by the Overall measurement asset. 
        /// </summary>
        /// <param name="overallMeasurementId">The Overall measurement element Id.</param>
        /// <param name="fromTimeUtc">The start of time range.</param>
        /// <param name="toTimeUtc">The end of time range.</param>
        /// <param name="maxCount">The maximum number of records per query.</param>
        private static List<NormevexValue> GetOverallMeasurementValues(in Guid<IAsset> overallMeasurementId, DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IBufferedDataRetrieval dataRetrieval)
        {
            var values = new List<NormevexValue>();

            if (dataRetrieval == null)
            {
                Log.AtWarning($"failed to read values of overall measurement id '{overallMeasurementId}' because BufferedDataRetrieval is null");
                return values;
            }

            // Each query may return up to ten times maxCount points, so the window search can
            // gather a surplus that is trimmed at the end.
            var recordsPerQuery = GetMaxRecordedValues(maxCount);

            var stopWatch = Stopwatch.StartNew();

            var results = new List<NormevexValue>();

            // The first window starts 15 minutes before fromTimeUtc, so a state set shortly before
            // the range start is found in a single query.
            var backOffStartTimeUtc = fromTimeUtc.Subtract(BackOffTimeSpans[0]);
            var backOffEndTimeUtc = toTimeUtc;

            var i = 1;
            // Each pass queries one window, then moves the window so it ends where the previous
            // one started and starts earlier by the next span; with fromTimeUtc 10:00 the windows
            // are [09:45, toTimeUtc], [08:45, 09:45], [04:45, 08:45]. The loop runs at most
            // BackOffTimeSpans.Length - 1 times and stops early on an empty reply, on enough older
            // points, or on reaching maxCount.
            for (; i < BackOffTimeSpans.Length; i++)
            {
                var cacheIds = new List<CacheId>
                {
                    new(overallMeasurementId, DataReference.HasManyValues)
                };

                // A fresh CancellationTokenSource is passed, so nothing outside this method can
                // cancel these queries.
                var timeSeriesDatas = dataRetrieval.GetValues(CrashFileTypes.Unknown,
                    cacheIds,
                    backOffStartTimeUtc, backOffEndTimeUtc, recordsPerQuery,
                    DataRetrievalAlgorithm.Recorded, new System.Threading.CancellationTokenSource());

                // An empty reply ends the search but keeps the points already gathered from
                // earlier windows.
                if (timeSeriesDatas.IsNullOrEmpty())
                {
                    Log.AtWarning($"failed to read values of overall measurement id '{overallMeasurementId}'");
                    break;
                }

                // Points from the older window go ahead of those already held, so results stay
                // oldest-first as long as each reply is time-ordered; only the first returned
                // series is used.
                results = timeSeriesDatas.First().Points.Concat(results).SequentiallyDistinct().ToList();

                // The search is done once the two earliest points both lie before fromTimeUtc, for
                // example states at 09:50 and 09:55 for a 10:00 start; a single earlier point does
                // not stop it.
                var firstDataTimeUtc = results.FirstOrDefault();
                if (firstDataTimeUtc != null && firstDataTimeUtc.TimeValue < fromTimeUtc)
                {
                    var secondDataTimeUtc = results.Skip(1).FirstOrDefault();
                    if (secondDataTimeUtc != null && secondDataTimeUtc.TimeValue < fromTimeUtc)
                    {
                        break;
                    }
                }

                // A maxCount of zero or less stops the search after the first window.
                if (results.Count >= maxCount)
                {
                    break;
                }

                backOffEndTimeUtc = backOffStartTimeUtc;
                backOffStartTimeUtc = backOffStartTimeUtc.Subtract(BackOffTimeSpans[i]);
            }

            stopWatch.Stop();

            if (results.IsNullOrEmpty())
            {
                Log.AtWarning($"Found no states for overall measurement id '{overallMeasurementId}'");
                return values;
            }

            // The latest point before fromTimeUtc is the state still in effect at the range start,
            // so it is kept and all older points are dropped; points at 09:50, 09:55 and 10:05 for
            // a 10:00 start leave 09:55 and 10:05.
            var stateRunningIntoRange = results.LastOrDefault(s => s.TimeValue < fromTimeUtc);
            if (stateRunningIntoRange != null)
            {
                results = results.SkipWhile(s => s.TimeValue < stateRunningIntoRange.TimeValue).ToList();
            }

            Log.AtDebug($"Read {results.Count} values from overall measurement {overallMeasurementId}. Search used {i} iterations and took {stopWatch.ElapsedMilliseconds} ms");

            // Trimming keeps the newest maxCount points, so the state running into the range can
            // be lost when the range itself holds many changes.
            if (results.Count > maxCount)
            {
                results = results.Skip(results.Count - maxCount).ToList();
            }

            return results;
        }

        /// <summary>
        /// Retrieves measurement time varying machine state.
        /// </summary>
        /// <param name="measurementId">The Measurement GUID.</param>
        /// <param name="fromTimeUtc">The start of time range.</param>
        /// <param name="toTimeUtc">The end of time range.</param>
        /// <param name="maxCount">The maximum number of records per query.</param>
        public List<NormevexValue> GetMachineStateByDataStatus(in Guid<IAsset> measurementId, DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IBufferedDataRetrieval dataRetrieval)
        {
            var values = new List<NormevexValue>();

            if (dataRetrieval == null)
            {
                Log.AtWarning("failed to read values of measurement state because BufferedDataRetrieval is null");
                return values;
            }

            var recordsPerQuery = GetMaxRecordedValues(maxCount);
            var state = new List<NormevexValue>();
            var cacheIds = new List<CacheId>
            {
                new(measurementId, DataReference.HasManyValues),
            };
            // This path reads only [fromTimeUtc, toTimeUtc] in one query, so unlike the overall
            // measurement path it adds no state from before the range.
            IEnumerable<TimeSeriesData> timeSeriesDatasLoop = dataRetrieval.GetValues(CrashFileTypes.Unknown, cacheIds,
                fromTimeUtc, toTimeUtc, recordsPerQuery,
                DataRetrievalAlgorithm.Recorded, new System.Threading.CancellationTokenSource());

            foreach (TimeSeriesData timeSeriesData in timeSeriesDatasLoop)
            {
                // A series that fills the record limit exactly may have been cut short, so later
                // state changes can be missing.
                if (timeSeriesData.Points.Count == recordsPerQuery)
                {
                    Log.AtWarning($"Reached query limit ({recordsPerQuery}) for measurement id {measurementId}. This may cause state-specific limits (Alert/Danger) to be trended incompletely.");
                }

                var statusValues = timeSeriesData.Points.ToList().ConvertAll(x => Convert.ToUInt32(x.Status));

                // uint.MaxValue can never equal the 4-bit field, so the first point of every
                // series always produces an entry; lastStatus restarts for each series while state
                // collects entries from all of them.
                var lastStatus = uint.MaxValue;
                var index = 0;

                // The mask keeps bits 21 to 24 of the status, giving a value from 0 to 15; status
                // 0x00600000 yields 3. A point is added, with its own time, only when this value
                // differs from the previous point's.
                foreach (uint status in statusValues.Select(status => (status & 0x1E00000u) >> 21))
                {
                    if (status != lastStatus)
                    {
                        state.Add(new NormevexValue
                        {
                            DataValue = status,
                            TimeValue = timeSeriesData.Points[index].TimeValue
                        });

                        lastStatus = status;
                    }
                    // index follows the position in Points that matches the current status, since
                    // the Select does not carry it.
                    ++index;
                }
            }

            if (state.IsNullOrEmpty())
            {
                Log.AtWarning($"Found no data status for measurement Id '{measurementId}'");
                return values;
            }

            return state;
        }

        /// <summary>
        /// Calculates Max Records based on record per query.
        /// </summary>
        private static int GetMaxRecordedValues(int maxCount)
        {
            // For a positive maxCount this is ten times maxCount, so 5 gives 50; for zero or a
            // negative value, Math.Max returns maxCount itself.
            return Math.Max(maxCount * 10, maxCount);
        }

        /// <summary>
        /// The first span is the margin before fromTimeUtc in the first query, and each later span
        /// sets the length of the next older window, growing fourfold from 1 to 4096 hours.
        /// </summary>
        private static readonly TimeSpan[] BackOffTimeSpans =
        {
            TimeSpan.FromMinutes(15),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(16),
            TimeSpan.FromHours(64),
            TimeSpan.FromHours(256),
            TimeSpan.FromHours(1024),
            TimeSpan.FromHours(4096),
            TimeSpan.FromDays(365),
        };

        /// <summary>
        /// The interface call goes straight to the public method of the same name.
        /// </summary>
        List<NormevexValue> IDataStatusReader.GetMachineStateByDataStatus(in Guid<IAsset> measurementId, DateTime fromTimeUtc,
            DateTime toTimeUtc, int maxCount, IBufferedDataRetrieval dataRetrieval)
        {
            return GetMachineStateByDataStatus(measurementId, fromTimeUtc, toTimeUtc, maxCount, dataRetrieval);
        }
    }
}
