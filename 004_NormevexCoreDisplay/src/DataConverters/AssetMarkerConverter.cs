/*
 * Turns the time series related to a trace into one marker sample for an asset. Convert takes the
 * latest unique related series and pulls the first speed series out of the list, keeping its
 * points aside. It then updates the trace's time range and clear flag from the first remaining
 * series and calls PopulateTrace. PopulateTrace takes the last non-null point of the first series
 * and attaches the matching speed. It applies status through the shared StatusEventConverter
 * field, rescales the X value to the trace's unit and stores the result as the trace's only next
 * sample.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Dynamic;
using Normevex.Core.TimeSeries.Keys;
using Normevex.Core.Extensions;
using Normevex.Core.Client.Helpers;
using Normevex.Core.TimeSeriesCache;
using Normevex.Core.Domain;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    class AssetMarkerConverter : IDataConverter
    {
        /// <summary>
        /// One instance per converter, reused on every PopulateTrace call to set data and channel
        /// status on the sample.
        /// </summary>
        private StatusEventConverter status = new StatusEventConverter(ActiveStatusType.Event, true, "validColorBrush");

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var asset_series = DataConverterHelpers.GetLatestUniqueSeries(DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData)).ToList();
            if (asset_series != null && asset_series.Count > 0)
            {
                // remove speed series from list
                var speed_series = DataConverterHelpers.GetSeriesWithTypeIds(asset_series, new List<System.Guid> { DataReference.HasManySpeeds, DataReference.HasSpeed, DataReference.HasSampleSpeed });
                if (speed_series.Count > 0)
                    asset_series.Remove(asset_series.FirstOrDefault(ts => ts == speed_series.First()));

                if (asset_series.Count > 0)
                {
                    trace.ClearErrors();


                    var endTime = asset_series.FirstOrDefault().RequestedTimeRange.End;

                    // On a clearing update the range restarts at the requested range; otherwise
                    // the existing start is kept and only the end moves, so the range grows across
                    // appended updates.
                    if (trace.ClearData)
                    {
                        var startTime = asset_series.FirstOrDefault().RequestedTimeRange.Start;
                        trace.TimeSeriesRange = new Range<System.DateTime>(startTime, endTime);
                    }
                    else
                    {
                        if (trace.TimeSeriesRange.IsNotNull())
                        {
                            trace.TimeSeriesRange = new Range<System.DateTime>(trace.TimeSeriesRange.Start, endTime);
                        }
                        else
                        {
                            trace.TimeSeriesRange = new Range<System.DateTime>(asset_series.FirstOrDefault().RequestedTimeRange.Start, asset_series.FirstOrDefault().RequestedTimeRange.End);
                        }
                    }
                    // The flag for the next call comes from the incoming series, after the range
                    // has been set using the previous value.
                    trace.ClearData = asset_series.FirstOrDefault().ClearData;

                    var series = asset_series.Where(t => t.RelationshipTypeID != DataReference.HasManySpeeds).ToList();
                    // Without a speed series the speed points are null and no speed is found for
                    // the snapshot.
                    var speed_points = speed_series.Count > 0 ? speed_series.FirstOrDefault().Points : null;
                    PopulateTrace(trace, series, speed_points, container);
                }
            }
        }

        

        public void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, Container container)
        {
            var assetSnapshot = series.FirstOrDefault().Points.LastOrDefault(p => p != null);
            if (assetSnapshot != null)
            {
                IFileTimeHelper fileTimeHelper = new MediaFileTimeIdAdapter();
                var speedFastTrendList = new FastTrendList(new List<IFastTrend> { FastTrendData.Create(System.Guid.Empty, piSpeedTracePoints) });
                var compressedSpeedFastTrendList = new FastTrendList(speedFastTrendList.Compress(fileTimeHelper));


                // When no speed sample is found near the snapshot time, Speed and SpeedStatus fall
                // back to 0.
                var speed_value = compressedSpeedFastTrendList.FindSample(assetSnapshot.TimeValue, 3600);
                var speed = new DataSample(assetSnapshot.TimeValue, assetSnapshot.DataValue) { Description = assetSnapshot.Description, Status = assetSnapshot.Status, Speed = speed_value.IsNotNull() ? speed_value.DataValue : 0.00, SpeedStatus = speed_value.IsNotNull() ? speed_value.Status : 0 };

                // When the status bit with value 2 is clear, the X value is forced to 0 before
                // statuses are set.
                if ((speed.Status & 2u) == 0)
                    speed.Double = 0;

                status.SetDataStatus(speed);

                status.SetChannelStatus(speed, null);

                // For example, a value of 3000 with speed 1500 becomes 2 in Orders; 3000 becomes
                // 50 in Hertz; CPM, or Orders with zero speed, leaves it unchanged.
                if (trace.XScaleType.UnitId != Unit.CPMId)
                {
                    if (trace.XScaleType.UnitId == Unit.OrdersId && speed.Speed != 0)
                    {
                        speed.Double /= speed.Speed;
                    }
                    else if (trace.XScaleType.UnitId == Unit.HertzId)
                    {
                        speed.Double /= 60;
                    }
                }



                trace.NextSamples = new List<DataSample>(){speed};
            }
            else
            {
                // Replaces any previous sample with an empty list when the series has no non-null
                // point.
                trace.NextSamples = new List<DataSample>();
            }
        }
    }
}
