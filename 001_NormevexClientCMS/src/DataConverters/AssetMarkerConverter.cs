/*
 * Produces one marker sample for an asset's trace. The newest non-null point of the first
 * non-speed related series gives the marker's value and time, and the speed series supplies the
 * speed found at that time. Convert picks the series and updates the trace's time range and
 * ClearData flag. PopulateTrace then builds the sample, lets the status converter set its statuses
 * and converts the value into the unit of the trace's x axis.
 */
using Autofac;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class AssetMarkerConverter : IDataConverter
    {
        /// <summary>
        /// One instance is held per converter and reused for every sample it builds.
        /// </summary>
        private readonly StatusEventConverter statusConverter =
            new StatusEventConverter(ActiveStatusType.Status, true, "validColorBrush");

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            var series = DataConverterHelpers.GetLatestUniqueSeries(
                DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData)
            );

            if ((series == null) || series.Count <= 0)
                return;

            var speedSeries = DataConverterHelpers.GetSeriesWithTypeIds(series,
                new[]
                {
                    DataReference.HasManySpeeds, DataReference.HasSpeed,
                    DataReference.HasSampleSpeed
                });
            // Only the first speed series is removed, so that the series chosen next is a
            // non-speed one.
            if (speedSeries.Count != 0)
                series.Remove(series.FirstOrDefault(ts => ts == speedSeries.First()));

            var orderTimeSeriesData = series.FirstOrDefault();
            // Returns when every related series was a speed series.
            if (orderTimeSeriesData == default)
                return;

            trace.ClearErrors();

            // When the trace's ClearData flag is set, the range restarts at the requested start.
            // Otherwise the old start is kept and only the end moves, unless the trace has no
            // range yet.
            var endTime = orderTimeSeriesData.RequestedTimeRange.End;
            //Adjust TimeRange for splits
            if (trace.ClearData)
            {
                var startTime = orderTimeSeriesData.RequestedTimeRange.Start;
                trace.TimeSeriesRange = new Range<DateTime>(startTime, endTime);
            }
            else
            {
                trace.TimeSeriesRange = trace.TimeSeriesRange != null
                    ? new Range<DateTime>(trace.TimeSeriesRange.Start, endTime)
                    : new Range<DateTime>(orderTimeSeriesData.RequestedTimeRange.Start,
                        orderTimeSeriesData.RequestedTimeRange.End);
            }

            // The series' flag is stored on the trace, so it decides how the range is built on the
            // next call.
            trace.ClearData = orderTimeSeriesData.ClearData;

            // Only HasManySpeeds series are filtered here; the speed series removed above is
            // already gone.
            var seriesWithoutSpeed = series.Where(t => t.RelationshipTypeID != DataReference.HasManySpeeds).ToList();
            // Null when there is no speed series.
            var speedPoints = speedSeries.FirstOrDefault()?.Points;
            PopulateTrace(trace, seriesWithoutSpeed, speedPoints);
        }

        private void PopulateTrace(Trace trace, IList<TimeSeriesData> series,
            IList<NormevexValue> piSpeedTracePoints)
        {
            var primSpeedHzPoint = series.FirstOrDefault()?.Points?.LastOrDefault(p => p != null);
            // With no usable point, the marker is cleared to an empty list.
            if (primSpeedHzPoint == null)
            {
                trace.NextSamples = new List<DataSample>();
                return;
            }

            var mediaFileTimeIdAdapter = new MediaFileTimeIdAdapter();
            var speedPiFastTrend = FastTrendData.Create(Guid.Empty, piSpeedTracePoints);
            var speedOnlyFastTrendList = new FastTrendList(new List<IFastTrend> {speedPiFastTrend});
            var finalFastTrendList = new FastTrendList(speedOnlyFastTrendList.Compress(mediaFileTimeIdAdapter));

            // The speed sample is looked up at the marker's time in the compressed trend list; if
            // none is found, Speed and SpeedStatus fall back to 0.
            var speedValues = finalFastTrendList.FindSample(primSpeedHzPoint.TimeValue, 3600);
            var dataSample = new DataSample(primSpeedHzPoint.TimeValue, primSpeedHzPoint.DataValue)
            {
                Description = primSpeedHzPoint.Description,
                Status = primSpeedHzPoint.Status,
                Speed = speedValues?.DataValue ?? 0,
                SpeedStatus = speedValues?.Status ?? 0
            };

            // When the bit with value 2 is clear in Status, the value is zeroed before the
            // statuses are set.
            if ((dataSample.Status & 2u) == 0u)
                dataSample.Double = 0.0;

            statusConverter.SetDataStatus(dataSample);

            statusConverter.SetChannelStatus(dataSample, null);

            // On an orders axis the value is divided by the speed, and the speed is first divided
            // by 60 when the marker is in hertz: a marker of 120 at speed 1800 gives 120 / 30 = 4.
            // With speed 0 no branch applies and the value stays unconverted.
            if (trace.XScaleType.UnitId == (Guid)Unit.OrdersId && dataSample.Speed != 0)
            {
                var speed = dataSample.Speed;
                if (IsRebMarkerInHertz(trace))
                {
                    speed /= 60;
                }

                dataSample.Double = dataSample.Double / speed;
            }
            else if (trace.XScaleType.UnitId == (Guid)Unit.HertzId && !IsRebMarkerInHertz(trace))
            {
                dataSample.Double = dataSample.Double / 60;
            }
            else if (trace.XScaleType.UnitId == (Guid)Unit.CPMId && IsRebMarkerInHertz(trace))
            {
                dataSample.Double = dataSample.Double * 60;
            }

            Log.AtDebug($"plot unit {trace.XScaleType.Unit.DisplayName} ({trace.XScaleType.DisplayName}): {trace.Name} {dataSample.Double} (speed {dataSample.Speed})");
            trace.NextSamples = new List<DataSample> {dataSample};
        }

        /// <summary>
        /// Compares the trace's RebFreqUnitId with the hertz unit id.
        /// </summary>
        private static bool IsRebMarkerInHertz(Trace trace)
        {
            return trace.RebFreqUnitId == (Guid)Unit.HertzId;
        }
    }
}
