/*
 * Reduces a trace's first time series to one display sample: the last non-null point, paired with
 * the speed point found near its time. The sample's value is zeroed when the valid status bit is
 * clear, and a shared status converter then sets its data and channel status. The result replaces
 * trace.NextSamples as a one-item list. An empty list is stored when the series holds no non-null
 * point, and with no series at all the trace is left untouched.
 */
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class SingleSampleConverter : TrendAdderConverter
    {
        /// <summary>
        /// Bit value 2 of a sample's Status marks its primary value as valid; when the bit is clear
        /// the value is shown as 0.0.
        /// </summary>
        private const uint ValidStatus = 2u;

        private readonly StatusEventConverter statusConverter = new StatusEventConverter(ActiveStatusType.FilterAndChannel, true, "validColorBrush");

        public SingleSampleConverter() : base(null, false, true) { }

        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<Normevex.Core.Domain.NormevexValue> piSpeedTracePoints, IList<Normevex.Core.Domain.NormevexValue> statePoints, Container container)
        {
            TimeSeriesData points = series.FirstOrDefault();
            // No series at all returns without touching NextSamples, unlike the all-null case
            // below, which clears it.
            if (points == null) { return; }
            Normevex.Core.Domain.NormevexValue lastSample = points.Points.LastOrDefault(p => p != null);
            if (lastSample == null)
            {
                trace.NextSamples = new List<DataSample>();
                return;
            }

            //find speed
            Normevex.Core.Interfaces.IFileTimeHelper timeIdHelper = new Normevex.Core.DataTranslator.MediaFileTimeIdAdapter();
            FastTrendList speedTrend = new FastTrendList(new List<Normevex.Core.Interfaces.IFastTrend>() { FastTrendData.Create(Guid.Empty, piSpeedTracePoints) });
            FastTrendList compressedSpeedTrend = new FastTrendList(speedTrend.Compress(timeIdHelper));
            // The speed is matched to the timestamp of the chosen sample. When no speed sample is
            // found, Speed and SpeedStatus both fall back to 0.
            Normevex.Core.Domain.NormevexValue speedSample = compressedSpeedTrend.FindSample(lastSample.TimeValue, 3600);

            //make sample
            DataSample mostRecentSample = new DataSample(lastSample.TimeValue, lastSample.DataValue)
            {
                Description = lastSample.Description,
                Status = lastSample.Status,
                Speed = speedSample?.DataValue ?? 0,
                SpeedStatus = speedSample?.Status ?? 0u
            };

            //null primary if not valid
            if ((mostRecentSample.Status & ValidStatus) == 0) { mostRecentSample.Double = 0.0; }

            //update statuses
            this.statusConverter.SetDataStatus(mostRecentSample);
            // Data status is set before channel status, both on the same new sample, before it is
            // published.
            this.statusConverter.SetChannelStatus(mostRecentSample, null);

            trace.NextSamples = new List<DataSample>() { mostRecentSample };
        }
    }
}
