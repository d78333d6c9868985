/*
 * Merges event points from a trace's related time series into the trace's samples. New events are
 * added to a pending list, and events already on the trace, matched by description type and Id,
 * only have their description replaced. The first series with a speed type Id is taken out of the
 * related set and supplies a speed for each point by index. If any related series asks for cleared
 * data, the pending list is NextSamples, which replaces the data; otherwise it is AddSamples,
 * which is appended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class EventDataConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            bool shouldReplaceData;
            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();
            var speedSeries = DataConverterHelpers.GetSeriesWithTypeIds(relatedSeries, DataReference.HasManySpeeds, DataReference.HasSpeed, DataReference.HasSampleSpeed);
            if (speedSeries.Count > 0)
            {
                // Taking the speed series out keeps its values from being turned into events; only
                // the first speed series found is removed.
                relatedSeries.Remove(relatedSeries.FirstOrDefault(ts => ts == speedSeries.First()));
            }

            // Returns early when no series remain, for example when the only related series was
            // the speed series.
            if (relatedSeries == null || relatedSeries.Count <= 0)
            {
                return;
            }

            // One series flagged ClearData is enough to switch the whole trace to replacement
            // mode.
            shouldReplaceData = relatedSeries.Any(tsd => tsd.ClearData);
            Debug.Assert(shouldReplaceData || trace.DataSamples.Count > 0 || trace.AddSamples != null || trace.NextSamples != null, "No Samples To Append To - No Roll");
            // An existing NextSamples or AddSamples list is reused as it is; a new list is made
            // only when neither is set, and the clear flag picks which one.
            if (trace.NextSamples == null && trace.AddSamples == null)
            {
                if (shouldReplaceData)
                    trace.NextSamples = new List<DataSample>();
                else
                    trace.AddSamples = new List<DataSample>();
            }

            // NextSamples takes priority when both lists are set, so points go into it even when
            // the mode is append.
            var eventSamples = trace.NextSamples ?? trace.AddSamples;

            trace.ClearData = shouldReplaceData;
            // Errors are cleared only when appending, not when the data is being replaced.
            if (!trace.ClearData)
            {
                trace.ClearErrors();
            }

            bool updated = false;

            foreach (var timeSeries in relatedSeries)
            {
                // This snapshot is taken again for each series; the lookups below search it, and
                // edits to its items are written back through ReplaceRange.
                var existingSamples = trace.GetEffectiveSamples().ToList();
                for (int i = 0; i < timeSeries.Points.Count; i++)
                {
                    NormevexValue speedNormevexValue = null;
                    var speedTimeSeries = speedSeries.FirstOrDefault();
                    // Speed is paired with event points by index; when the speed series is missing
                    // or shorter, the speed stays null and the new sample's Speed is 0.
                    if (speedTimeSeries != null && speedTimeSeries.Points != null && speedTimeSeries.Points.Count > i)
                    {
                        speedNormevexValue = speedTimeSeries.Points[i];
                    }
                    var normevexValue = timeSeries.Points[i];
                    DataSample existingSample = null;
                    // A match needs the same description type and Id; existing samples of another
                    // description type are skipped in the lookup.
                    if (normevexValue.Description is CmsEventRecordView cmsEventRecord)
                        existingSample = existingSamples.FirstOrDefault(ds => ds.Description is CmsEventRecordView dsRecord && dsRecord.Id == cmsEventRecord.Id);
                    else if (normevexValue.Description is ReferenceData refData)
                        existingSample = existingSamples.FirstOrDefault(ds => ds.Description is ReferenceData dsRefData && dsRefData.Id == refData.Id);


                    // Unmatched points become new samples that take the point's time, value and
                    // description.
                    if (existingSample == null)
                        eventSamples.Add(new DataSample(normevexValue.TimeValue, normevexValue.DataValue)
                        {
                            Description = normevexValue.Description, 
                            Speed = (speedNormevexValue != null ? speedNormevexValue.DataValue : 0.0d)
                        });
                    else
                    {
                        // A matched sample keeps its own time and value; only its description
                        // changes.
                        existingSample.Description = normevexValue.Description;
                        updated = true;
                    }
                }

                // updated is never reset, so after the first match DataSamples is replaced again
                // after every later series.
                if (updated)
                {
                    trace.DataSamples.ReplaceRange(existingSamples);
                }
            }
        }
    }
}
