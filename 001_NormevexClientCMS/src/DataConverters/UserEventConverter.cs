/*
 * Builds a trace's list of event markers from event-type series, one sample of value 1 per
 * displayable CMS event. An event is kept only if its source is one of the trace's relationship
 * children. The trace range is the union of the requested ranges, and event times before its start
 * are clamped to it. Markers are de-duplicated by event id and sorted by cursor time. An error is
 * appended once there are 500 or more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Setpoint.Core;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using log = Normevex.Core.Log;

namespace Normevex.Client.CMS.DataConverters
{
    public class UserEventConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var timeSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).GetSeriesWithWhereTypeIsTrue(DataReference.IsManyEventReference);

            // Only a null result is handled here. An empty list passes through, leaves range null
            // and ends with the same now-to-now range on the last lines.
            if (timeSeries == null)
            {
                trace.ClearData = true;
                trace.TimeSeriesRange = new Range<DateTime>(DateTime.Now, DateTime.Now);
                return;
            }

            var clearData = false;
            var events = new List<DataSample>();
            // Folds the requested ranges into one superset, starting from null.
            var range = timeSeries.Aggregate((Range<DateTime>) null, (a, b) => Range<DateTime>.GetSuperset(a, b.RequestedTimeRange));

            foreach (var tsd in timeSeries)
            {
                // One clearing series makes the whole update clear the trace.
                clearData |= tsd.ClearData;
                foreach (var value in tsd.Points.Where(IsDisplayableValue))
                {
                    // The cast is safe here because IsDisplayableValue accepted only values whose
                    // Description is a CmsEventRecordView.
                    var eventView = (CmsEventRecordView) value.Description;
                    var @event = eventView.Event;
                    var @type = @event.IsEditable? "user-defined":"automated";

                    var relevantSources = trace.Relationships.Select(x => x.ChildId).ToArray();
                    if (!relevantSources.Contains(eventView.Source))
                    {
                        log.AtDebug($"skipped event {@event.Name} ({@type}) @ {@event.CursorTime}.{@event.CursorTime.Millisecond}" +
                                  $" | {eventView.AssetPath} ({eventView.Source})" +
                                  $" | {container.NameId}/{trace.TraceTitle}: {trace.RelationshipsToString()}");
                        continue;
                    }
                    
                    // Events stamped before the window start are drawn at the window start, so
                    // they stay visible.
                    var occurred = value.TimeValue < range.Start ? range.Start : value.TimeValue;
                    events.Add(new DataSample(occurred, 1)
                    {
                        Description = value.Description,
                        Status = (uint)DataStatus.Valid,
                    });
                    log.AtDebug($"created event {@event.Name} ({@type}) @ {occurred}.{occurred.Millisecond}");
                }
            }

            trace.ClearData = clearData;
            trace.TimeSeriesRange = range ?? new Range<DateTime>(DateTime.Now, DateTime.Now);
            // The first sample kept for each event id wins; the rest are sorted by the event's
            // cursor time, not by the clamped sample time.
            trace.NextSamples = events.DistinctBy(s => ((CmsEventRecordView)s.Description).Event.Id).OrderBy(s => ((CmsEventRecordView)s.Description).Event.CursorTime).ToList();
            trace.AmplitudeMaximum = 1;
            trace.AmplitudeMinimum = 0;
            if (trace.NextSamples.Count >= 500)
            {
                var error = String.Format(Strings.TooManyStatesInRange, trace.NextSamples.Count);
                trace.AppendError(error);
            }
        }

        /// <summary>
        /// Rejects null values and values whose Description is not an event record view, then
        /// accepts only CmsUserEvent and CmsEvent types.
        /// </summary>
        private static bool IsDisplayableValue(NormevexValue value)
        {
            var eventRecordView = value?.Description as CmsEventRecordView;
            if (eventRecordView == null)
            {
                return false;
            }

            return IsDisplayableEventType(eventRecordView.EventType);
        }

        private static bool IsDisplayableEventType(Normevex.Core.Domain.EventType eventType)
        {
            return eventType == Core.Domain.EventType.CmsUserEvent || eventType == Core.Domain.EventType.CmsEvent;
        }
    }
}
