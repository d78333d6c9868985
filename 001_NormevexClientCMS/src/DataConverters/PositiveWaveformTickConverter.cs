/*
 * Turns the newest time series linked to a trace into waveform tick samples and appends them to
 * one of the trace's sample buffers. The series' ClearData flag chooses the buffer. When it is
 * set, NextSamples is used and the buffer replaces the trace's data; otherwise samples go into
 * AddSamples. Points outside the requested time range are dropped. The buffer is capped at 500
 * samples, and each value is clamped to a magnitude between 0 and 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;

namespace Normevex.Client.CMS.DataConverters
{
    public class PositiveWaveformTickConverter:IDataConverter
    {
        private const int MaxNumberOfVisibleWaveformTicksPerTrace = 500;

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Errors are reset on every call, so a truncation message only describes this
            // conversion.
            trace.ClearErrors();

            var timeSeriesRelation = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var timeSeries = DataConverterHelpers.GetLatestUniqueSeries(timeSeriesRelation)?.FirstOrDefault();
            if (timeSeries == null)
            {
                return;
            }

            trace.ClearData = timeSeries.ClearData;
            trace.TimeSeriesRange = timeSeries.RequestedTimeRange;
            if (trace.ClearData && trace.NextSamples == null)
            {
                trace.NextSamples = new List<DataSample>();
            }
            else if (!trace.ClearData && trace.AddSamples == null)
            {
                trace.AddSamples = new List<DataSample>();
            }

            // NextSamples takes priority whenever it exists, even if ClearData is false.
            var samples = trace.NextSamples ?? trace.AddSamples;
            if (samples == null)
            {
                return;
            }
            
            var dataSamples = TrendAdderConverter
                .GetDataSamples(null, timeSeries.Points, false)
                .Where(x => x != null && x.DateTime >= trace.TimeSeriesRange.Start && x.DateTime <= trace.TimeSeriesRange.End)
                .ToList();
            
            // The cap counts samples already in the buffer. With 480 buffered and 50 new,
            // maxSamples is 20, so only the first 20 are kept and an error is added. If the buffer
            // is already full, Take gets zero or less and keeps nothing.
            var maxSamples = MaxNumberOfVisibleWaveformTicksPerTrace - samples.Count;
            if (maxSamples < dataSamples.Count)
            {
                dataSamples = dataSamples.Take(maxSamples).ToList();
                trace.AppendError($"{Strings.TooManyWaveformsInRange} {trace.AssetName}\\{trace.TraceTitle}");
            }

            dataSamples.Each(Update);
            samples.AddRange(dataSamples);
        }

        private static void Update(DataSample sample)
        {
            if (sample != null)
            {
                // Negative ticks are mirrored and large ones are capped: -30 becomes 30, and -150
                // or 150 becomes 100.
                sample.Double = Math.Min(Math.Abs(sample.Double), 100);
            }
        }
    }
}
