/*
 * Turns event records from the trace's many-event series into samples of value 1.0 with User
 * status, newest first, on a fixed 0 to 1 scale. Only CmsUserEvent and CmsEvent records are kept.
 * When no matching series is found, the trace is told to clear and gets an empty range at the
 * current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.RuleSupport;
using Normevex.Core.Client.Serialization;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

using Trace = Normevex.Core.Domain.CMS.Trace;

namespace Normevex.CoreDisplay.DataConverters
{
    public class UserEventConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var relSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var series = DataConverterHelpers.GetSeriesWithWhereTypeIsTrue(relSeries, g => DataReference.IsManyEventReference(g));
            if (series.IsNotNull())
            {
                bool clearData = false;
                // Stays an empty range at the current time if the series list has no items.
                Range<DateTime> range = new Range<DateTime>(DateTime.Now, DateTime.Now);
                List<DataSample> dataSamples = new List<DataSample>();

                foreach (var item in series)
                {
                    // The trace clears if any series asks to clear, while the time range is taken
                    // from the last series.
                    clearData |= item.ClearData;
                    range = item.RequestedTimeRange;
                    foreach (var pt in item.Points.Where(pt => pt != null && pt.Description is CmsEventRecordView && this.IsDisplayableEventType((pt.Description as CmsEventRecordView).EventType)))
                    {
                        // Events earlier than the requested start, compared in UTC, are placed at
                        // the requested start instead.
                        DateTime sampleTime = (pt.TimeValue.ToUniversalTime() < item.RequestedStart.ToUniversalTime()) ? item.RequestedStart : pt.TimeValue;
                        dataSamples.Add(new DataSample(sampleTime, 1.0) { Description = pt.Description, Status = (uint)DataStatus.User });
                    }
                }

                trace.ClearData = clearData;
                trace.TimeSeriesRange = range;

                // Order the data samples newest first
                var sortedSamples = dataSamples.OrderBy(item => item.DateTime);
                trace.NextSamples = sortedSamples.Reverse().ToList();
                // The amplitude range is fixed at 0 to 1, matching the constant sample value.
                trace.AmplitudeMaximum = 1.0d;
                trace.AmplitudeMinimum = 0.0d;
            }
            else
            {
                trace.ClearData = true;
                trace.TimeSeriesRange = new Range<DateTime>(DateTime.Now, DateTime.Now);
            }
        }

        protected bool IsDisplayableEventType(EventType eventType)
        {
            return eventType == EventType.CmsUserEvent || eventType == EventType.CmsEvent;
        }
    }
}
