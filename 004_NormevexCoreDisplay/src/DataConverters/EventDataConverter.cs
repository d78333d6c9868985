namespace Normevex.CoreDisplay.DataConverters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay.Interfaces;
    using Normevex.Client.CMS.DataConverters;

    /// <summary>
    /// Converter that converts the results of a query in the CMS database into
    /// a samples for a Trace for charting.
    /// </summary>
    public class EventDataConverter : IDataConverter
    {
        /// <summary>
        /// Converts the data.
        /// </summary>
        /// <param name="timeSeriesData">The time series data.</param>
        /// <param name="trace">The trace.</param>
        /// <param name="container">The container containing this trace.</param>
        /// <param name="config">The configuration.</param>
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Only series tied to this trace by relationship are used.
            var series = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();

            // Track speeds coming in to output to the samples
            var speed_series = DataConverterHelpers.GetSeriesWithTypeIds(series, new List<Guid> { DataReference.HasManySpeeds, DataReference.HasSpeed, DataReference.HasSampleSpeed });
            if (speed_series.Count != 0)
            {
                // Only the first speed series is removed; it supplies per-point speeds, not event
                // points.
                series.Remove(series.FirstOrDefault(ts => ts == speed_series.First()));
            }

            if (series.IsNotNull() && series.Count > 0)
            {
                //// Check whether any element carries 
                //// information about clearing the data
                var newTrace = series.Any(tsd => tsd.ClearData);

                IList<DataSample> dataList = null;
                // A fresh list is created only when no pending list exists; ClearData chooses
                // between replacing samples and appending.
                if (trace.NextSamples == null && trace.AddSamples == null)
                {
                    // start with a new list
                    if (newTrace)
                    {
                        trace.NextSamples = new List<DataSample>();
                    }
                    else
                    {
                        trace.AddSamples = new List<DataSample>();
                    }
                }

                dataList = trace.NextSamples == null ? trace.AddSamples : trace.NextSamples;

                trace.ClearData = newTrace;
                if (!trace.ClearData)
                {
                    // Errors are cleared only when samples are being added, not replaced.
                    trace.ClearErrors();
                }

                bool updateTrace = false;

                foreach (var set in series)
                {
                    // Work on a copy of the effective samples, which may
                    // replace the trace samples
                    var dataSamples = trace.GetEffectiveSamples().ToList();

                    for (var j = 0; j < set.Points.Count; j++)
                    {
                        var point = set.Points[j];

                        NormevexValue pointSpeed = null;

                        if (speed_series.IsNotNull())
                        {
                            var speed_series_item = speed_series.FirstOrDefault();
                            // Speeds pair with event points by index; points past the end of the
                            // speed series get speed 0.
                            if (speed_series_item.IsNotNull() && speed_series_item.Points.IsNotNull() && speed_series_item.Points.Count > j)
                            {
                                pointSpeed = speed_series_item.Points[j];
                            }
                        }

                        // Need to find sample
                        DataSample sample = null;
                        // An existing sample with the same record id keeps its place and only
                        // takes the new description; current samples of the other description
                        // type are skipped.
                        if (point.Description is CmsEventRecordView)
                        {
                            sample = dataSamples.FirstOrDefault(ds => ds.Description is CmsEventRecordView && ((CmsEventRecordView)ds.Description).Id == ((CmsEventRecordView)point.Description).Id);
                        }
                        else if (point.Description is ReferenceData)
                        {
                            sample = dataSamples.FirstOrDefault(ds => ds.Description is ReferenceData && ((ReferenceData)ds.Description).Id == ((ReferenceData)point.Description).Id);
                        }
                        
                        

                        if (sample == null)
                        {
                            dataList.Add(new DataSample(point.TimeValue, point.DataValue) { Description = point.Description, Speed = pointSpeed.IsNotNull() ? pointSpeed.DataValue : 0 });
                        }
                        else
                        {
                            sample.Description = point.Description;
                            updateTrace = true;
                        }
                    }

                    // updateTrace is never reset, so once set the trace is refreshed after each
                    // later series too.
                    if (updateTrace)
                    {
                        trace.DataSamples.ReplaceRange(dataSamples);
                    }
                }
            }
        }
    }
}
