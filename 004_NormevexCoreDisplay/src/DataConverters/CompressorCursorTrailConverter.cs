/*
 * Builds an X–Y trace by pairing two related series: the one tagged HasManyNonTransientValuesA
 * supplies X and the one tagged HasManyNonTransientValuesB supplies Y. PopulateTrace finds the
 * pair, and GetSamples time-correlates their non-null points into samples stamped with the X time,
 * using NewSample to store both values. The finished list replaces the trace's samples when the X
 * series asks to clear data; otherwise it is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.DataConverters
{
    public class CompressorCursorTrailConverter : TrendAdderConverter
    {
        /// <summary>
        /// Replaces the base behaviour completely: the speed and event arguments are ignored and
        /// the base method is never called.
        /// </summary>
        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> speed_series, IList<NormevexValue> eventPoints, Container container)
        {
            trace.ClearErrors();

            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, series);

            var xSeries = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasManyNonTransientValuesA);
            var ySeries = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasManyNonTransientValuesB);


            // Both series are required; if either is missing, the trace is left alone apart from
            // its cleared errors.
            if (xSeries.IsNull() || ySeries.IsNull())
            {
                return;
            }

            var samples = GetSamples(xSeries.Points, ySeries.Points);

            // Only the X series' ClearData flag chooses between a full replacement (NextSamples)
            // and an append (AddSamples).
            if (xSeries.ClearData)
            {
                trace.NextSamples = samples;
            }
            else
            {
                trace.AddSamples = samples;
            }
        }

        protected List<DataSample> GetSamples(IList<NormevexValue> xValues, IList<NormevexValue> yValues)
        {
            var samples = new List<DataSample>();

            xValues = xValues.Where(value => value.IsNotNull()).ToList();
            yValues = yValues.Where(value => value.IsNotNull()).ToList();

            if (xValues.Count == 0)
            {
                Log.AtInfo("X values list is empty");
                return new List<DataSample>();
            }

            if (yValues.Count == 0)
            {
                Log.AtInfo("Y values list is empty");
                return new List<DataSample>();
            }

            NormevexValue xValue = null, yValue = null;

            // Each correlated group holds one entry per TimeSearch in list order, so the first is
            // X and the second is Y; a group missing either side gives no sample.
            foreach (var valueGroup in new TimeSeriesCorrelation(new List<TimeSearch>() { new TimeSearch(xValues, null, null), new TimeSearch(yValues, null, null) }))
            {
                xValue = valueGroup.First();
                yValue = valueGroup.Skip(1).First();

                if (xValue != null && yValue != null)
                {
                    var sample = NewSample(xValue, yValue, xValue.TimeValue);
                    samples.Add(sample);
                }
            }

            var lastXValue = xValues.Last();
            var lastYValue = yValues.Last();
            // If no group held both values there is no paired sample to extend.
            if (samples.Count == 0)
            {
                return samples;
            }

            var lastSample = samples.Last();

            // xValue and yValue still hold the last group's values. lastSample is read once, so
            // both extensions compare against the same time: if the pairs end at 10:00, the last X
            // is at 10:05 and the last Y at 10:03, a 10:05 sample is appended and then a 10:03
            // one.
            if (lastXValue.TimeValue > lastSample.DateTime && yValue != null)
            {
                var sample = NewSample(lastXValue, yValue, lastXValue.TimeValue);
                samples.Add(sample);
            }

            if (lastYValue.TimeValue > lastSample.DateTime && xValue != null)
            {
                var sample = NewSample(xValue, lastYValue, lastYValue.TimeValue);
                samples.Add(sample);
            }

            return samples;
        }

        private static DataSample NewSample(NormevexValue x_value, NormevexValue y_value, DateTime timeStamp)
        {
            // X goes in the third argument and Y in the seventh, a slot GetDataSamples leaves at
            // zero; the raw fields keep both values as received.
            var sample = DataSample.Create(timeStamp, timeStamp, x_value.DataValue, x_value.Status, 0, 0, y_value.DataValue, false, 0);

            sample.RawDouble = x_value.DataValue;
            sample.RawY = y_value.DataValue;
            return sample;
        }
    }
}
