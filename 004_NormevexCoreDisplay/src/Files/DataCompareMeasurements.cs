/*
 * Compares every measurement's fast-trend file values against the same measurement's values from
 * the data store, writing a line per mismatch. CompareData fetches one speed series and passes it
 * with the shared time range to CompareMeasurement for each measurement. That method aligns file,
 * speed and store samples through a TimeSeriesCorrelation and tests each aligned triple against
 * the asset's exception deviation. It also reports out-of-order data and time gaps.
 * Per-measurement output is cleared first and flushed only when a problem was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using NormevexValue = Normevex.Core.Domain.NormevexValue;
using TimeSeriesData = Normevex.Core.TimeSeriesData;
using ITimeService = Normevex.Core.Interfaces.ITimeService;
using IEnumerableSeries = System.Collections.Generic.IList<Normevex.Core.TimeSeriesData>;
using DataRetrievalAlgorithm = Normevex.Core.Interfaces.DataRetrievalAlgorithm;
using SubscriberPreferences = Normevex.CoreDisplay.Services.SubscriberPreferences;
using DataReference = Normevex.Core.Domain.CMS.DataReference;
using CrashFileTypes = Normevex.Core.DataTranslator.CrashFileTypes;
using Normevex.Core.Extensions;
using Normevex.Core.Client.Helpers;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.DataTranslator;
using Normevex.Core.Service;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;


namespace Normevex.CoreDisplay.Files
{
    public class DataCompareMeasurements : DataCompare
    {
        public DataCompareMeasurements(IDataStore data_store, IProvider provider) : base(data_store, provider)
        {
        }

        protected override bool CompareData()
        {
            // The same range bounds both the speed query and every measurement query, so all
            // series cover one window.
            var range = GetRange();

            // The first measurement whose lower-cased name contains "speed" supplies the speed
            // series used by every comparison.
            var measurement = measurements.FirstOrDefault(x => x.Name.ToLower().Contains("speed"));
            var speed_series = GetFileValues(CrashFileTypes.FastTrend, range.Start, range.End, measurement.Id);

            foreach (var measure in measurements)
            {
                CompareMeasurement(range, speed_series, measure);
            }
            // Always returns false; results reach the caller only through Write and FlushResults.
            return false;
        }

        private void CompareMeasurement(Range<DateTime> file_time_range, TimeSeriesData speed_series, Measurement measurement)
        {
            // Clearing here keeps a previous measurement's lines out of this one's flush.
            ClearResultBuffer();
            var has_fail = false;
            var channel = channels.FirstOrDefault(ch => ch.Id == measurement.ChannelId);
            var path = GetPath(measurement.Id, records);
            var cms_asset_id = LookupAssetId(path);

            var file_series = GetFileValues(CrashFileTypes.FastTrend, file_time_range.Start, file_time_range.End, measurement.Id);
            var request = Normevex.Core.Service.TimeAndModeService.CreateTemporary(provider, file_time_range.Start.ToLocalTime(), file_time_range.End.ToLocalTime());

            // Paths ending in "phase" are compared modulo 360 through PhaseHandler; all others
            // pass through unchanged.
            Func<double, double, Tuple<double, double>> value_handler = path.ToLower().EndsWith("phase") ? new Func<double, double, Tuple<double, double>>(PhaseHandler) : PassThrough;

            var cms_samples = new List<NormevexValue>();
            Log.It("Connected Source Static Data Retrieval", () =>
            {
                foreach (var block in data_store.GetData(Guid.NewGuid(), new[] { new SubscriberPreferences(cms_asset_id, "", "", Guid.Empty, DataReference.HasManyValues, Guid.Empty, 0, "") }, new[] { request }, int.MaxValue, int.MaxValue, DataRetrievalAlgorithm.Interpolation))
                {
                    foreach (var item in block.ToList())
                        cms_samples.Append(item.Points);
                }
            },0);
            // The store query uses local times, so its samples are trimmed back to the exact file
            // range before duplicates are removed.
            var cms_series = RemoveDuplicates(cms_samples.Where(x => x.TimeValue >= file_time_range.Start && x.TimeValue <= file_time_range.End).ToList());
            var deviation = new ExceptionDeviationHelper().CreateExceptionDeviation(new Location { AssetId = (Guid<IAsset>)cms_asset_id, AssetType = NormevexAFElementType.Measurement }, provider);

            Write("");
            Write("Measurement: (" + measurement.Id + ") " + path + "(cms: " + cms_series.Count + ") (file: " + file_series.Points.Count + ") ED:  " + deviation.ExceptionDeviation);
            // The || short-circuits: when out-of-order data is found, the time-gap check does not
            // run, so gap lines are not written.
            var has_out_of_order_data = CheckForOutOfOrderData("CMS", cms_series) || CheckForTimeGapsInData("CMS", cms_series);

            // Each aligned sample list follows this order: file value first, speed second, store
            // value last.
            var correlation = new TimeSeriesCorrelation(new List<TimeSearch> {
                new TimeSearch(file_series.Points, null, value_handler),
                new TimeSearch(speed_series.Points, null, null),
                new TimeSearch(cms_series.ToList(), null, value_handler)});
            var index = 1;
            IList<NormevexValue> last_samples = null;
            var previous_returned_was_fail = false;
            var consecutive_fail_count = 0;

            foreach (var samples in correlation)
            {
                var cms_first = samples.First();
                // Despite the names, cms_first is the file sample and cms_second is the speed
                // sample.
                var cms_second = samples.Skip(1).First();
                var cms_last = samples.Last();
                // Tolerance widens when speed exceeds 300: with an exception deviation of 0.5,
                // speed 400 allows 0.55, and speed 200 allows 0.51.
                var adj = cms_second.DataValue > 300 ? 1.1 : 1.02;

                // A sample passes only when the values are within tolerance and both statuses are
                // equal.
                if ((Math.Abs(cms_last.DataValue - cms_first.DataValue) <= deviation.ExceptionDeviation * adj) && cms_last.Status == cms_first.Status)
                {
                    // previous_returned_was_fail is true after a pass. An OKAY line is written
                    // only for the first pass after a failure, which marks where agreement
                    // resumed.
                    if(!previous_returned_was_fail)
                        if (has_fail)
                            OutputSample("OKAY", file_series, samples, index, cms_series);

                    // Despite its name, this flag records that this sample passed.
                    previous_returned_was_fail = true;
                }
                else
                {
                    has_fail = true;
                    if (previous_returned_was_fail)
                    {
                        // Before a failure that follows a pass, the preceding pass is written as
                        // OKAY for context, if the file or store point at this failure is an
                        // actual point in its series.
                        if (IsReal(file_series.Points, cms_first) || IsReal(cms_series, cms_last))
                            OutputSample("OKAY", file_series, last_samples, index - 1, cms_series);
                    }

                    OutputSample("FAIL", file_series, samples, index, cms_series);
                    // This count is never reset on a pass, so it counts all failures. The loop
                    // stops after the eleventh.
                    consecutive_fail_count++;
                    previous_returned_was_fail = false;
                }
                index++;

                if (consecutive_fail_count > 10)
                    break;

                last_samples = samples;
            }
           // A measurement with no failed sample, no out-of-order data and no gap is not flushed.
           if (has_fail||has_out_of_order_data)
                FlushResults();
        }

        /// <summary>
        /// The line holds the index, speed with no decimals, then the store and file samples, each
        /// tagged "r" or "i".
        /// </summary>
        private void OutputSample(string description, TimeSeriesData file_series, IEnumerable<NormevexValue> samples, int index, List<NormevexValue> cms_series)
        {
            var info = IsReal(file_series, cms_series, samples.Last(), samples.First());
            Write("   " + description + ": [" + index + " @ " +
                samples.Skip(1).First().DataValue.ToString("F0") + "] " +
                "(cms/" + info.Item1 + ") " + samples.Last() + " >> " +
                "(file/" + info.Item2 + ") " + samples.First());
        }

        /// <summary>
        /// Matches on exact timestamp equality only.
        /// </summary>
        private bool IsReal(IList<NormevexValue> series, NormevexValue sample)
        {
            return series.Any(x => x.TimeValue == sample.TimeValue);
        }

        /// <summary>
        /// Item1 describes the store sample and Item2 the file sample. Each is "r" when its series
        /// holds a point at exactly that timestamp, "i" otherwise.
        /// </summary>
        private Tuple<string, string> IsReal(TimeSeriesData file_series, List<NormevexValue> cms_series, NormevexValue cms_sample, NormevexValue file_sample)
        {
            var cms = IsReal(cms_series, cms_sample) ? "r" : "i";
            var file = IsReal(file_series.Points, file_sample) ? "r" : "i";
            return Tuple.Create(cms, file);
        }

        /// <summary>
        /// Takes the remainder and then the absolute value: -370 gives 10, and 725 gives 5.
        /// </summary>
        public static Tuple<double, double> PhaseHandler(double y_value1, double y_value2)
        {

            return Tuple.Create(Math.Abs(y_value1 % 360), Math.Abs(y_value2 % 360));
        }

        public static Tuple<double, double> PassThrough(double y_value1, double y_value2)
        {
            return Tuple.Create(y_value1, y_value2);
        }

        /// <summary>
        /// Flags a step of more than one minute between neighbouring samples: 10:00:00 then
        /// 10:01:30 is a gap. Backward steps are not counted here. An empty list returns false.
        /// </summary>
        private bool CheckForTimeGapsInData(string source, IList<NormevexValue> values)
        {
            int index = 0;
            bool has_time_gap = false;
            var lastDateValue = DateTime.MinValue;
            foreach (var value in values)
            {
                // The index check keeps the first sample from being measured against
                // DateTime.MinValue.
                if (index > 0 && (value.TimeValue - lastDateValue).TotalMinutes > 1)
                {
                    has_time_gap = true;
                    Write("   FAIL: (" + source + ") Time Gap [" + index + "] " + lastDateValue + " >> " + value);
                }
                lastDateValue = value.TimeValue;
                index++;
            }
            return has_time_gap;
        }

        /// <summary>
        /// Only a strictly earlier timestamp counts. Equal timestamps pass, and the first sample
        /// can never fail against DateTime.MinValue.
        /// </summary>
        private bool CheckForOutOfOrderData(string source, IList<NormevexValue> values)
        {
            int index = 0;
            bool is_out_of_order = false;
            var lastDateValue = DateTime.MinValue;
            foreach (var value in values)
            {
                if (lastDateValue > value.TimeValue)
                {
                    is_out_of_order = true;
                    Write("   FAIL: (" + source + ") Out of order data at [" + index + "] " + lastDateValue + " >> " + value);
                }
                lastDateValue = value.TimeValue;
                index++;
            }
            return is_out_of_order;
        }

        private TimeSeriesData GetFileValues(CrashFileTypes type, DateTime start, DateTime end, Guid asset_id)
        {
            // The query runs in UTC; start and end are converted whatever their kind.
            var file_series = cms_file.GetValues(type, new List<CacheId> { new CacheId(asset_id, Guid.Empty) }, start.ToUniversalTime(), end.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.Interpolation, new System.Threading.CancellationTokenSource());
            // Returned points are converted to local time in place, to match the local range used
            // elsewhere.
            file_series.First().Points.Each((x) => { x.TimeValue = x.TimeValue.ToLocalTime(); });
            // The distinct list is only counted for the log message; the returned series keeps any
            // duplicates.
            var values = file_series.First().Points.Distinct(NormevexValueComparer.Compare).ToList();
            if (values.Count != file_series.First().Points.Count)
                Log.AtError("Points are not distinct: " + values.Count.ToString() + " to " + file_series.First().Points.Count.ToString());
            return file_series.First();
        }

        /// <summary>
        /// Keeps the last sample of each run of equal adjacent timestamps: a@t1, b@t1, c@t2 yields
        /// b, c. Equal timestamps that are not adjacent all stay, so this relies on time order. An
        /// empty list returns empty.
        /// </summary>
        private List<NormevexValue> RemoveDuplicates(List<NormevexValue> values)
        {
            var result = new List<NormevexValue>();
            NormevexValue lastDataValue = null;
            foreach (var value in values)
            {
                if (lastDataValue != null && lastDataValue.TimeValue != value.TimeValue)
                    result.Add(lastDataValue);
                lastDataValue = value;
            }

            // The loop only adds a sample when the next timestamp differs, so the final sample is
            // added here.
            if (values.Count > 0)
                result.Add(values.Last());
            return result;
        }
    }
}
