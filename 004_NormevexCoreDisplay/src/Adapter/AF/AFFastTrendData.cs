using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Streaming/etc wrapper for Fast Trends
    /// </summary>
    public class AFFastTrendData : IAFData
    {
        /// <summary>
        /// Time difference in sec. beyond which the last timestamp map is cleared.
        /// </summary>
        private const int ObsoleteThresholdInSeconds = 10;
        
        /// <summary>
        /// Determines whether primary values bypass compression while transient
        /// </summary>
        public bool NoCompressionInTransient { get; set; }

        /// <summary>
        /// Determines whether primary values bypass compression while in steady state
        /// </summary>
        public bool NoCompressionInSteadyState { get; set; }

        /// <summary>
        /// Last timestamps we've seen for each measurement. 
        /// Key = measurementId, Value = timestamp
        /// </summary>
        private IDictionary<Guid, Tuple<long, DateTime>> lastValueTimestamp = new Dictionary<Guid, Tuple<long, DateTime>>();

        /// <summary>
        /// List of Measurement Id's
        /// </summary>
        private IList<Guid> measurementIdList = new List<Guid>();

        /// <summary>
        /// Either exception service may be null; a null service is treated as not transient.
        /// </summary>
        private IExceptionDeviationService adaptiveExceptionDeviationService;

        private IExceptionDeviationService piExceptionDeviationService;

        /// <summary>
        /// Initializes this AF data intake service
        /// </summary>
        /// <param name="configRecords">List of config records</param>
        /// <param name="adaptiveException">Current adaptive subscription service</param>
        /// <param name="piException">Current pi subscription service</param>
        /// <param name="lastTimestampMap">Last Timestamp Map</param>
        /// <param name="afManager">AF Manager</param>
        public void Initialize(IList<Record> configRecords, IExceptionDeviationService adaptiveException, IExceptionDeviationService piException, IDictionary<Guid, Tuple<long, DateTime>> lastTimestampMap, IAFManager afManager)
        {
            adaptiveExceptionDeviationService = adaptiveException;
            piExceptionDeviationService = piException;
            // The timestamp map is shared with the caller, so updates and the clear below are seen
            // by every user of the same map.
            lastValueTimestamp = lastTimestampMap;
            // Only records of type Measurement are tracked; fast-trend data for other ids is
            // ignored in ProcessData.
            measurementIdList = configRecords.Where(rec => rec is Measurement).ToList().ConvertAll(rec => rec.Id);
        }

        /// <summary>
        /// Processes Fast Trend Data
        /// </summary>
        /// <param name="dataRecords">List of data records</param>
        /// <param name="compressedData">List of compressed TimeSeriesData records</param>
        /// <param name="uncompressedData">List of uncompressed TimeSeriesData records</param>
        /// <param name="displayName">Display Name</param>
        /// <param name="forceProcessing">Flag forcing data processing even if observed</param>
        /// <returns>Range of DateTimes</returns>
        public Range<DateTime> ProcessData(IList<Record> dataRecords, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName, bool forceProcessing)
        {
            // Starting with Max/Min means an unchanged pair signals that no valid sample was
            // processed.
            DateTime minDateTime = DateTime.MaxValue;
            DateTime maxDateTime = DateTime.MinValue;

            // filter ftRecords by measurement list
            var filteredFtList = dataRecords.OfType<IFastTrend>();
            foreach (var ftData in filteredFtList)
            {
                if (measurementIdList.Contains(ftData.Id))
                {
                    // Setup primary data db
                    var primaryData = compressedData;
                    // Check if measurement is transient.
                    var isAnyExceptionServiceTransient =
                        (adaptiveExceptionDeviationService != null && adaptiveExceptionDeviationService.IsTransient(ftData.Id))
                        || (piExceptionDeviationService != null && piExceptionDeviationService.IsTransient(ftData.Id));

                    // Transient measurements follow NoCompressionInTransient, steady ones
                    // NoCompressionInSteadyState; otherwise values go to the compressed list.
                    if (isAnyExceptionServiceTransient)
                    {
                        // Uncompress primary data db
                        if (NoCompressionInTransient)
                        {
                            primaryData = uncompressedData;
                        }
                    }
                    else
                    {
                        // Uncompress primary data db
                        if (NoCompressionInSteadyState)
                        {
                            primaryData = uncompressedData;
                        }
                    }

                    // Pull and store FT values
                    var normevexValues = ftData.GetAll().ToList();
                    if (normevexValues.Any())
                    {
                        // Null when the measurement has never been seen, which lets the filter
                        // below keep every sample.
                        Tuple<long, DateTime> previousSampleTimestamp;
                        var newestFtData = normevexValues.Last();
                        // Compare FT data timestamp against the last value timestamp we've seen for this measurement.
                        if ((!lastValueTimestamp.TryGetValue(ftData.Id, out previousSampleTimestamp) || previousSampleTimestamp.Item2 < newestFtData.TimeValue) || forceProcessing)
                        {
                            // The above if statement updates values we've never seen before (first condition)
                            // or when the timestamp of the newest FT data is later than what we've already publish (second condition).
                            // If the timestamp of the latest FT data is the same as the last timestamp we've seen
                            // then that means we already processed that entry.
                            // Filter out all values that were already processed (through probably they all should have been processed...)
                            normevexValues = normevexValues.Where(pt => previousSampleTimestamp == null || forceProcessing || pt.TimeValue > previousSampleTimestamp.Item2).ToList();
                            // Cannot be empty: the newest sample is strictly later than the stored
                            // time, or forcing keeps all samples.
                            var currentFirstFtData = normevexValues.First();

                            // If the data is stale, then calling normevexValues.First(i => i.TimeValue != DateTime.MinValue) will throw an Exception.
                            // Instead, we will verify the first value is valid, and not report as stale if not
                            if (currentFirstFtData.TimeValue != DateTime.MinValue && currentFirstFtData.TimeValue != FastTrendData.BaseTime)
                            {
                                // MinDateTime is the time stamp of the last sample processed for this Fast Trend Value
                                // It's the first sample in the array of data returned
                                // The loop filtered out records that we already processed.
                                // MaxDateTime is the time stamp of the last sample processed which is the last record in
                                // the array of data returned by GetAll.
                                if (newestFtData.TimeValue > maxDateTime) { maxDateTime = newestFtData.TimeValue; }
                                // Example: two measurements spanning 10:00:01-10:00:02 and
                                // 10:00:00-10:00:03 give the range 10:00:00 to 10:00:03.
                                if (currentFirstFtData.TimeValue < minDateTime) { minDateTime = currentFirstFtData.TimeValue; }

                                // Update stored timestamp of what's been processed so far.
                                lastValueTimestamp[ftData.Id] = Tuple.Create(FastTrendData.ToFirmwareTime(newestFtData.TimeValue), newestFtData.TimeValue);
                            }
                        }
                        else
                        {
                            // We've already processed this data.
                            normevexValues.Clear();
                            Diagnostics.IncrementResetMapBy(displayName + " Obsolete Data Count " + ftData.Id, 1);
                            Diagnostics.Set(displayName + " Obsolete Current Sample Time " + ftData.Id, newestFtData.TimeValue.Ticks);
                            Diagnostics.Set(displayName + " Obsolete Last Processed Sample Time " + ftData.Id, previousSampleTimestamp.Item2.Ticks);
                            Diagnostics.IncrementResetMapBy(displayName + " FastTrendRecordsInError", 1);
                            // Example: with a 10 s threshold, a newest sample 4 s behind is only
                            // counted, while one 15 s behind clears the map for all measurements.
                            if (Math.Abs(newestFtData.TimeValue.Subtract(previousSampleTimestamp.Item2).TotalSeconds) > ObsoleteThresholdInSeconds)
                            {
                                // In some scenarios the time can go back... force LastTimestampMap to be cleared.
                                // This has since been updated to ignore minor differences in time
                                Log.AtError("Sample timestamp for " + ftData.Id + " (" + newestFtData.TimeValue
                                        + ") is more than " + ObsoleteThresholdInSeconds + " behind last processed sample timestamp ("
                                        + previousSampleTimestamp.Item2 + ").  Clearing the LastValueTimestamp map.",
                                        displayName);
                                // Clearing drops the timestamps of every measurement, so the next
                                // call reprocesses all of them.
                                lastValueTimestamp.Clear();
                            }
                        }
                    }

                    // Add primary data (either primary or redundant).
                    primaryData.Add(new TimeSeriesData(new CacheId(ftData.Id, DataReference.HasData), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow) { Points = normevexValues });
                    // Add status data (either primary or redundant).
                    compressedData.Add(new TimeSeriesData(new CacheId(ftData.Id, DataReference.HasStatus), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow) { Points = normevexValues.ConvertAll(d => new NormevexValue(d.TimeValue, d.Status, (uint)DataStatus.Valid)) });
                    
                }
            }

            return new Range<DateTime>(minDateTime, maxDateTime);
        }

        /// <summary>
        /// Extent Compatibility -> NA
        /// Store raw FT values 
        /// </summary>
        /// <param name="dataTime">Data time</param>
        /// <param name="compressedData">List of compressed TimeSeriesData records</param>
        /// <param name="uncompressedData">List of uncompressed TimeSeriesData records</param>
        /// <param name="displayName">Display Name</param>
        public void PostProcessData(Range<DateTime> dataTime, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName)
        {
            // NOP
        }
    }
}
