/*
 * Fills a trace from the latest of its related series by turning points into samples and folding
 * each amplitude into 0 to 100. Negatives are made positive and values above 100 are capped. The
 * result is passed to NextSamples when the series clears data, and to AddSamples otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core;

namespace Normevex.CoreDisplay.DataConverters
{
    public class PositiveWaveformTickConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Core.Domain.CMS.Trace trace, Container container, IObjectIndexer config)
        {
            trace.ClearErrors();
            var list = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var relationedSeries = DataConverterHelpers.GetLatestUniqueSeries(list);

            // With no related series, the trace only has its errors cleared.
            if (relationedSeries.IsNotNull() && relationedSeries.FirstOrDefault().IsNotNull())
            {
                var series = relationedSeries.First();
                trace.ClearData = series.ClearData;
                trace.TimeSeriesRange = relationedSeries.FirstOrDefault().RequestedTimeRange;
                var origin = TrendAdderConverter.GetDataSamples(null, relationedSeries.First().Points, null);
                var modified = new List<DataSample>();

                // Creates the target list only when missing, so an existing list for this mode is
                // kept.
                if (trace.ClearData && trace.NextSamples == null)
                {
                    trace.NextSamples = new List<DataSample>();
                }
                else if (!trace.ClearData && trace.AddSamples == null)
                {
                    trace.AddSamples = new List<DataSample>();
                }

                foreach (var sample in origin)
                {
                    Update(trace, sample);
                    modified.Add(sample);
                }

                // NextSamples is checked first, so a list already set there takes the samples even
                // when ClearData is false.
                if (trace.NextSamples != null)
                {
                    trace.NextSamples.Append(modified);
                }
                else if (trace.AddSamples != null)
                {
                    trace.AddSamples.Append(modified);
                }
            }
        }

        private static void AddHalfTick(Core.Domain.CMS.Trace trace, List<DataSample> modified, DataSample sample)
        {
            Update(trace, sample);
            modified.Add(sample);
        }

        private static void AddStartTick(Core.Domain.CMS.Trace trace, List<DataSample> modified, DataSample sample)
        {
            Update(trace, sample);
            modified.Add(sample);
        }

        private static void AddTick(Core.Domain.CMS.Trace trace, List<DataSample> modified, DataSample sample)
        {
            Update(trace, sample);
            modified.Add(sample);
        }

        /// <summary>
        /// Example: -130 becomes 130, then is capped to 100; 42 is unchanged. Null samples are
        /// skipped.
        /// </summary>
        private static void Update(Trace trace, DataSample sample)
        {
            if (sample != null)
            {
                if (sample.Double < 0.0)
                {
                    sample.Double = Math.Abs(sample.Double);
                }

                if (sample.Double > 100)
                {
                    sample.Double = 100;
                }
            }
        }
    }
}
