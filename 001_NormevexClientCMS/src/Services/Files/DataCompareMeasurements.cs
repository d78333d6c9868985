/*
 * Compares each measurement's values read from a crash performance file against the values the
 * data store returns for the matching asset over the same time range, and reports where they
 * disagree. CompareData sets the time range and loads one speed series, then runs
 * CompareMeasurement for every measurement. CompareMeasurement gathers both sources, checks the
 * store samples for ordering and time gaps, and walks a time-correlated set of file, speed and
 * store values. It writes FAIL and OKAY lines around each run of mismatches. Its buffered output
 * is flushed only when a mismatch or data error was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.Variables;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Utilities;

namespace Normevex.Client.CMS.Services.Files
{
    public class DataCompareMeasurements : DataCompare
    {
        public DataCompareMeasurements(IDataStore dataStore, IProvider provider): base(dataStore, provider)
        {
        }

        protected override bool CompareData()
        {
            var timeRange = GetRange();
            // The speed series comes from the first measurement whose name contains "speed",
            // matched case-insensitively, and is shared by every measurement's comparison.
            var speedSeries = GetFileValues(CrashFileTypes.Perf, timeRange.Start, timeRange.End, Measurements.FirstOrDefault(x => x.Name.ToLower().Contains("speed")).Id);
            foreach (var measurement in Measurements)
            {
                CompareMeasurement(timeRange, speedSeries, measurement);
            }

            // Returns false once every measurement has been compared, whatever the results were.
            return false;
        }

        private void CompareMeasurement(Range<DateTime> fileTimeRange, TimeSeriesData speedSeries, Measurement measurement)
        {
            // Clears the output buffer, so each measurement's lines are flushed or dropped on
            // their own.
            ClearResultBuffer();

            var foundCrash = false;
            var path = GetPath(measurement.Id, Records);
            var cmsAssetId = LookupAssetId(path);
            var fileValues = GetFileValues(CrashFileTypes.Perf, fileTimeRange.Start, fileTimeRange.End, measurement.Id);

            // The request window is given in local time, matching the local timestamps
            // GetFileValues produces for the file points.
            var cmsRequestTimeRange = TimeAndModeService.CreateTemporary(Provider, fileTimeRange.Start.ToLocalTime(), fileTimeRange.End.ToLocalTime());
            var cmsSamples = new List<NormevexValue>();
            Log.It("Connected Source Static Data Retrieval", () =>
            {
                var subscribers = new List<SubscriberPreferences>() { new SubscriberPreferences(cmsAssetId,"","",Guid.Empty,DataReference.HasManyValues, Guid.Empty,0,"")};
                var timeServices = new List<ITimeService>() { cmsRequestTimeRange };
                var subscriberData = DataStore.GetData(Guid.NewGuid(), subscribers, timeServices, int.MaxValue, int.MaxValue, DataRetrievalAlgorithm.Interpolated);
                foreach (var series in subscriberData)
                {
                    foreach (var timeSeriesData in series)
                    {
                        cmsSamples.Append(timeSeriesData.Points);
                    }
                }
            });

            // Keeps only store samples inside the file's time range, then collapses adjacent equal
            // timestamps so the counts and checks below see one sample per time.
            var detSamples = RemoveDuplicates(cmsSamples.Where(x => x.TimeValue >= fileTimeRange.Start && x.TimeValue <= fileTimeRange.End).ToList());

            var deviation = new ExceptionDeviationHelper().CreateExceptionDeviation(new Location() { AssetId = cmsAssetId, AssetType = NormevexAFElementType.Channel }, Provider);
            Write("");
            Write("Measurement: (" + measurement.Id + ") " + path + "(cms: " + detSamples.Count + ") (file: " + fileValues.Points.Count + ") ED:  " + deviation.ExceptionDeviation);

            // Both checks are evaluated only if the first finds nothing, because ||
            // short-circuits, so a series with out-of-order data is not also scanned for gaps.
            var foundError = CheckForOutOfOrderData("CMS", detSamples) || CheckForTimeGapsInData("CMS", detSamples);

            // Paths ending in "phase" fold values into the 0..360 range before comparison; all
            // others are compared unchanged.
            var transform = path.ToLower().EndsWith("phase") ? (Func<double, double, Tuple<double, double>>)PhaseHandler : PassThrough;
            var series = new List<TimeSearch>
            {
                new TimeSearch(fileValues.Points, null, transform),
                new TimeSearch(speedSeries.Points, null, null),
                new TimeSearch(detSamples.ToList(), null, transform)
            };

            var correlation = new TimeSeriesCorrelation(series);

            var index = 1;
            var failCount = 0;
            IEnumerable<NormevexValue> canidateCrashsample = null;
            var passing = false;
            foreach (var sets in correlation)
            {
                var speedSample = sets.First();
                var crashSample = sets.Skip(1).First();
                var cmsSample = sets.Last();

                // The tolerance is widened by 10% when the second value in the set is above 300,
                // and by 2% otherwise. For example, with an exception deviation of 0.5 and a
                // second value of 400, the threshold is 0.55.
                var multiplier = crashSample.DataValue > 300 ? 1.1 : 1.02;

                if (Math.Abs(cmsSample.DataValue - speedSample.DataValue) > deviation.ExceptionDeviation * multiplier || cmsSample.Status != speedSample.Status)
                {
                    foundCrash = true;
                    // On the first mismatch after a passing stretch, the last passing set is
                    // printed as OKAY with the previous index, but only if either compared value
                    // has an exact timestamp in its own series.
                    if (passing)
                    {
                        if (IsReal(fileValues.Points, speedSample) || IsReal(detSamples, cmsSample))
                            OutputSample("OKAY", fileValues, canidateCrashsample, index - 1, detSamples);
                    }

                    OutputSample("FAIL", fileValues, sets, index, detSamples);
                    failCount++;
                    passing = false;
                }
                else
                {
                    // On the first match after a mismatch, a single OKAY line marks where
                    // agreement resumes; later matches print nothing.
                    if(!passing && foundCrash)
                        OutputSample("OKAY", fileValues, sets, index, detSamples);
                    
                    passing = true;
                }

                index++;

                // The walk stops once the failure count reaches 11, which bounds the output per
                // measurement.
                if (failCount > 10)
                    break;

                // Remembers this set so that a later mismatch can print it as the last passing
                // point.
                canidateCrashsample = sets;
            }
            
            if(foundCrash || foundError)
                FlushResults();
        }

        private void OutputSample(string description, TimeSeriesData fileSeries, IEnumerable<NormevexValue> samples, int index, List<NormevexValue> cmsSeries)
        {
            // Tags each side "r" when its exact timestamp exists in the source series, and "i"
            // otherwise. The bracket shows the index and the second value of the set.
            var realPair = IsReal(fileSeries, cmsSeries, samples.Last(), samples.First());
            Write("   " + description + ": [" + index + " @ " + samples.Skip(1).First().DataValue.ToString("F0") + "] (cms/" + realPair.Item1 + ") " + samples.Last() + " >> (file/" + realPair.Item2 + ") " + samples.First());
        }

        private bool IsReal(IList<NormevexValue> series, NormevexValue sample)
        {
            return series.Any(x => x.TimeValue == sample.TimeValue);
        }
        private Tuple<string, string> IsReal(TimeSeriesData fileSeries, List<NormevexValue> cmsSeries, NormevexValue cmsSample, NormevexValue fileSample)
        {
            var cmsReal = IsReal(cmsSeries, cmsSample) ? "r" : "i";
            var fileReal = IsReal(fileSeries.Points, fileSample) ? "r" : "i";
            return Tuple.Create(cmsReal, fileReal);
        }

        public static Tuple<double, double> PhaseHandler(double yValue1, double yValue2)
        {
            // C# % keeps the sign of the dividend, so -370 gives -10, and Abs turns that into 10.
            return Tuple.Create(Math.Abs(yValue1 % 360), Math.Abs(yValue2 % 360));
        }

        public static Tuple<double, double> PassThrough(double yValue1, double yValue2)
        {
            return Tuple.Create(yValue1, yValue2);
        }

        private bool CheckForTimeGapsInData(string source, IList<NormevexValue> values)
        {
            var index = 0;
            var foundError = false;
            var previousValue = DateTime.MinValue;
            foreach (var value in values)
            {
                // DateTime.MinValue marks that there is no previous point yet, so the first value
                // is never flagged. After that, any step of more than one minute is reported.
                if (previousValue != DateTime.MinValue && (value.TimeValue - previousValue).TotalMinutes > 1)
                {
                    foundError = true;
                    Write("   FAIL: (" + source + ") Time Gap [" + index + "] " + previousValue + " >> " + value);
                }

                previousValue = value.TimeValue;
                index++;
            }

            return foundError;
        }

        private bool CheckForOutOfOrderData(string source, IList<NormevexValue> values)
        {
            var index = 0;
            var foundError = false;
            var previousValue = DateTime.MinValue;
            foreach (var value in values)
            {
                // Because the sentinel is DateTime.MinValue, the first value can never count as
                // out of order.
                if (previousValue > value.TimeValue)
                {
                    foundError = true;
                    Write("   FAIL: (" + source + ") Out of order data at [" + index + "] " + previousValue + " >> " + value);
                }

                previousValue = value.TimeValue;
                index++;
            }

            return foundError;
        }

        private TimeSeriesData GetFileValues(CrashFileTypes type, DateTime start, DateTime end, Guid assetId)
        {
            // The range is requested in UTC, and only the first returned series is used
            // afterwards.
            var cmsFileValues = CmsFile.GetValues(type, new List<CacheId> { new CacheId(assetId, Guid.Empty) }, start.ToUniversalTime(), end.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.Interpolated, new CancellationTokenSource());
            // Converts the point timestamps to local time in place, so the returned series carries
            // local times.
            cmsFileValues.First().Points.Each(x => x.TimeValue = x.TimeValue.ToLocalTime());
            var distinctFileValues = cmsFileValues.First().Points.Distinct(NormevexValueComparer.Compare).ToList();
            // Duplicate points are only logged; the returned series still contains them.
            if (distinctFileValues.Count != cmsFileValues.First().Points.Count)
            {
                Log.AtError("Points are not distinct: " + distinctFileValues.Count + " to " + cmsFileValues.First().Points.Count);
            }
            return cmsFileValues.First();
        }

        /// <summary>
        /// Keeps the last value of each run of adjacent equal timestamps; non-adjacent repeats
        /// survive. For times t1, t1, t2, the second t1 is added when t2 arrives, and the final t2
        /// is added after the loop. An empty list returns empty.
        /// </summary>
        private List<NormevexValue> RemoveDuplicates(List<NormevexValue> values)
        {
            var noDupes = new List<NormevexValue>();
            NormevexValue previousValue = null;
            foreach (var value in values)
            {
                if (previousValue != null && previousValue.TimeValue != value.TimeValue)
                {
                    noDupes.Add(previousValue);
                }
                previousValue = value;
            }

            if (values.Count > 0)
                noDupes.Add(values.Last());

            return noDupes;
        }
    }
}
