/*
 * Turns waveform data records into time-series entries: the sample values and an interestingness
 * series go to the uncompressed list, and a status series goes to the compressed list. A record is
 * rejected as out of order when its start is not later than the end last recorded for the same id,
 * unless processing is forced. The last-timestamp dictionary comes from Initialize and is updated
 * in place, and PostProcessData does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFWaveformData : IAFData
    {
        private readonly IDataTranslationHelper dataHelper = new Core.DataTranslator.DataTranslationHelper();
        private IDictionary<Guid, Tuple<long, DateTime>> lastValueTimestamp = new Dictionary<Guid, Tuple<long, DateTime>>();

        public void Initialize(IList<Record> configRecords, Core.Interfaces.IExceptionDeviationService adaptiveException, Core.Interfaces.IExceptionDeviationService piException, IDictionary<Guid, Tuple<long, DateTime>> lastTimestampMap, IAFManager afManager)
        {
            lastValueTimestamp = lastTimestampMap;
        }

        public Range<DateTime> ProcessData(IList<Record> dataRecords, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName, bool forceProcessing)
        {
            foreach (var waveform in dataRecords.OfType<WaveformData>())
            {
                // A record with no timestamps keeps its start at DateTime.MaxValue, which passes
                // the ordering test against any earlier recorded end.
                DateTime start = DateTime.MaxValue, end;
                if (waveform.TimeStamps.Count > 0)
                {
                    var baseTime = FastTrendData.BaseTime;
                    start = baseTime.AddTicks(waveform.TimeStamps[0]);
                }

                // A record is accepted when its id has no recorded end, the recorded end is before
                // this start, or processing is forced. For example, a recorded end of 08:00:01
                // with a start of 08:00:01 is rejected.
                if (!lastValueTimestamp.TryGetValue(waveform.Id, out var tuple) || tuple.Item2 < start || forceProcessing)
                {
                    var values = dataHelper.WaveformToNormevexValues(waveform);
                    if (values.Count > 0)
                    {
                        var processedPoints = new List<NormevexValue>();
                        var interestingnessPoints = new List<NormevexValue>();

                        // Start and end are taken again from the converted values, replacing the
                        // start based on the record's timestamps.
                        start = values[0].TimeValue;
                        end = values[values.Count - 1].TimeValue;

                        var interestingness = Math.Abs(waveform.InterestingNess);
                        // The sign marks whether the record is synchronous (+) or not (-): an
                        // InterestingNess of 7 on a non-synchronous record gives -7. A negative
                        // InterestingNess adds no point, which leaves that series empty.
                        var polarity = (waveform.IsSynchronous) ? 1 : -1;
                        // A point with a fixed value is appended at the end time only after start
                        // and end have been read from the list, so it does not change them.
                        values.Add(new NormevexValue(end, 810002, (uint)DataStatus.Valid));
                        if (waveform.InterestingNess >= 0)
                        {
                            processedPoints.Add(new NormevexValue(start, interestingness * polarity, (uint)DataStatus.Valid));
                        }
                        // This list is filled with the record's Status, not its interestingness,
                        // and becomes the HasStatus series.
                        interestingnessPoints.Add(new NormevexValue(start, waveform.Status, (uint)DataStatus.Valid));

                        uncompressedData.Add(new TimeSeriesData(new CacheId(waveform.Id, DataReference.HasWaveformData), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow)
                        { Points = values });
                        uncompressedData.Add(new TimeSeriesData(new CacheId(waveform.Id, DataReference.HasInterestingness), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow)
                        { Points = processedPoints.ToList() });
                        compressedData.Add(new TimeSeriesData(new CacheId(waveform.Id, DataReference.HasStatus), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow)
                        { Points = interestingnessPoints.ToList() });

                        // Records the start ticks and the last sample time, so the next record for
                        // this id must begin after this end.
                        lastValueTimestamp[waveform.Id] = Tuple.Create(start.Ticks, end);
                    }
                }
                else
                {
                    var data = tuple;

                    // A rejected record is logged with both times and counted under the display's
                    // WaveformRecordsInError diagnostic.
                    var error = start; Log.AtWarning("out of order WF " + error.ToLocalTime().ToString("MM/dd/yy H:mm:ss.fff") + " cur at! " + error.Ticks + " prev " + data.Item2.ToLocalTime().ToString("MM/dd/yy H:mm:ss.fff") + " prev at! " + "" + data.Item2.Ticks + " " + waveform.Id, displayName);
                    Diagnostics.IncrementResetMapBy(displayName + " WaveformRecordsInError", 1);
                }
            }

            // Returns an inverted range whatever was processed; the series are passed back only
            // through the two lists.
            return new Range<DateTime>(DateTime.MaxValue, DateTime.MinValue);
        }

        public void PostProcessData(Range<DateTime> dataTime, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName)
        {
        }
    }
}
