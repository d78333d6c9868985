using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.DataConverters;
using Normevex.Core.Domain;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Converter that should be used in a trail converter by compressor consoles
    /// </summary>
    public class CompressorCursorTrailConverter : TrendAdderConverter
    {
        /// <summary>
        /// The flag passed to the base constructor is handled by TrendAdderConverter.
        /// </summary>
        public CompressorCursorTrailConverter() : base(null, false, true) { }

        public override void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<NormevexValue> speedSeries, IList<NormevexValue> statePoints, Container container)
        {
            trace.ClearErrors();
            var newSeries = DataConverterHelpers.GetRelationedSeries(trace, series);

            //Pick the first HasManyNonTransientValuesA-B
            var xAxis = newSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasManyNonTransientValuesA);
            var yAxis = newSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasManyNonTransientValuesB);

            // Both axes are needed to plot a trail; if either is missing the trace is left
            // untouched apart from its cleared errors.
            if (xAxis == null || yAxis == null) return;

            var samples = GetSamples(xAxis.Points, yAxis.Points);

            // ClearData replaces the trail; otherwise the new samples are appended to the existing
            // trail.
            if (xAxis.ClearData)
            {
                trace.NextSamples = samples;
            }
            else
            {
                trace.AddSamples = samples;
            }
        }

        /// <summary>
        /// Compressoe cursor bands shouldn't attach the first sample of the incomming data because
        /// there is no previous sample making the band pop back to the start to pick up the start.
        /// </summary>
        /// <param name="xValues"></param>
        /// <param name="yValues"></param>
        /// <returns></returns>
        protected List<DataSample> GetSamples(IList<NormevexValue> xValues, IList<NormevexValue> yValues)
        {
            var samples = new List<DataSample>();
            // Nulls are removed first so that the empty checks and the Last calls below only see
            // real values.
            xValues = xValues.Where(value => value != null).ToList();
            yValues = yValues.Where(value => value != null).ToList();

            if (xValues.Count == 0)
            {
                "X values list is empty".AtInfo();
                return new List<DataSample>();
            }
            if (yValues.Count == 0)
            {
                "Y values list is empty".AtInfo();
                return new List<DataSample>();
            }

            NormevexValue prevXValue = null;
            NormevexValue prevYValue = null;

            // Each correlated entry holds an x value followed by a y value matched in time. Either
            // can be null, and such entries are skipped.
            foreach (var correlatedList in new TimeSeriesCorrelation(new List<TimeSearch> { new TimeSearch(xValues, null), new TimeSearch(yValues, null) }))
            {
                var xValue = correlatedList.First();
                var yValue = correlatedList.Skip(1).First();
                prevXValue = xValue ?? prevXValue;
                prevYValue = yValue ?? prevYValue;


                if (yValue != null && xValue != null)
                {
                    var newSample = NewSample(xValue, yValue, xValue.TimeValue);
                    samples.Add(newSample);
                }
            }

            //Make sure we get the final point in the otherwise the very first sample will always be dangling in the air

            var lastX = xValues.Last();
            var lastY = yValues.Last();
            // If no correlated entry had both values, samples is empty and there is nothing to follow.
            if (samples.Count == 0) return samples;
            var existingLastSample = samples.Last();

            // Make sure we follow the last X value if Y ends early
            if (lastX.TimeValue > existingLastSample.DateTime && prevYValue != null)
            {
                var newSample = NewSample(lastX, prevYValue, lastX.TimeValue);
                samples.Add(newSample);
            }

            // Final tag of Y needs to be plotted with last sample of X
            if (lastY.TimeValue > existingLastSample.DateTime && prevXValue != null)
            {
                var newSample = NewSample(prevXValue, lastY, lastY.TimeValue);
                samples.Add(newSample);
            }

            return samples;
        }

        private static DataSample NewSample(NormevexValue x_value, NormevexValue y_value, System.DateTime timeStamp)
        {
            // X goes in as the main value and Y as the second value, and both raw values are also
            // kept.
            var newSample = DataSample.Create(timeStamp, timeStamp, x_value.DataValue, x_value.Status, 0, 0, y_value.DataValue, false, 0);
            newSample.RawDouble = x_value.DataValue;
            newSample.RawY = y_value.DataValue;
            return newSample;
        }
    }
}
