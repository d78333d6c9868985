/*
 * Turns the last non-null point of the first series into a single DataSample, adds the speed found
 * near that point's time in the speed trend points, and colours it through a StatusEventConverter.
 * The result replaces trace.NextSamples. If the series list is empty, the trace is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    public class SingleSampleConverter : TrendAdderConverter
    {
        /// <summary>
        /// One instance is shared by every call. It rates samples by ExceedanceLevel and names
        /// "validColorBrush" for valid data.
        /// </summary>
        private StatusEventConverter status = new StatusEventConverter(ActiveStatusType.ExceedanceLevel, validBrushName: "validColorBrush"); 
        public SingleSampleConverter() : base(null, useNextSpeed: false, hideIncompleteData: true)
        {
        }

        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, IList<NormevexValue> eventPoints, Container container)
        {
            // Only the first series is read, and eventPoints is ignored.
            var eventSeries = series.FirstOrDefault();
            if (eventSeries != null)
            {
                var lastEvent = eventSeries.Points.LastOrDefault(p => p != null);
                if (lastEvent != null)
                {
                    IFileTimeHelper firstSpeedFile = new MediaFileTimeIdAdapter();
                    // The speed points are wrapped, compressed with the media-file time adapter,
                    // and wrapped again so FindSample can look up the speed by time. 3600 is
                    // passed as FindSample's second argument.
                    var speedTracePoints = new FastTrendList(
                        new List<IFastTrend>
                        {
                            FastTrendData.Create(Guid.Empty, piSpeedTracePoints)
                        }).Compress(firstSpeedFile);
                    var speedFastList = new FastTrendList(speedTracePoints);
                    var speedSample = speedFastList.FindSample(lastEvent.TimeValue, 3600);
                    // When no speed sample is found, Speed and SpeedStatus fall back to 0.
                    var dataSample = new DataSample(lastEvent.TimeValue, lastEvent.DataValue)
                    {
                        Description = lastEvent.Description,
                        Status = lastEvent.Status,
                        Speed = speedSample.IsNotNull() ? speedSample.DataValue : 0,
                        SpeedStatus = speedSample.IsNotNull() ? (uint)speedSample.Status : 0
                    };
                    // If the Status bit with value 2 is clear, the plotted value is zeroed.
                    if ((dataSample.Status & 2) == 0)
                    {
                        dataSample.Double = 0;
                    }
                    status.SetDataStatus(dataSample);
                    // With a null predecessor, a below-minimum sample whose value is 0 stays at 0.
                    status.SetChannelStatus(dataSample, null);
                    trace.NextSamples = new List<DataSample> { dataSample };
                }
                else
                {
                    // Clears the samples from an earlier call when the series holds only null
                    // points.
                    trace.NextSamples = new List<DataSample>();
                }
            }            
        }
    }
}
