using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.SensorAirGap;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Turns one X series and one Y series of a trace into X/Y chart samples; only the first
    /// HasSingleX and first HasSingleY series are used.
    /// </summary>
    public class StaticCurveConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            // Errors are cleared before any early return, so a trace with no usable data ends up
            // with no stale errors.
            trace.ClearErrors();

            // Only need to work with the trace's relationship series
            var series = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            // There should always be exactly one X and one Y from this time series data
            var xData = series.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleX);
            var yData = series.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleY);

            if (xData == null || yData == null || xData.Points.Count == 0 || yData.Points.Count == 0 ||
                !xData.Points.Any(pt => pt != null) || !yData.Points.Any(pt => pt != null))
            {
                // Leaves NextSamples unchanged when either axis has no non-null point.
                return;
            }

            // A null point on either axis drops the whole X/Y pair at that index, so later X and Y
            // values keep their partners.
            var pairs = xData.Points.Zip(yData.Points, (x, y) => (x, y)).Where(pair => pair.x != null && pair.y != null).ToList();

            // Pre-multiply X data, since trace.NextSamples can't do that itself
            var samplesX = pairs.ConvertAll(pair => pair.x.DataValue * trace.XScalingFactor);
            var samplesY = pairs.ConvertAll(pair => pair.y.DataValue);

            trace.NextSamples = GetSamples(samplesX, samplesY);
        }

        /// <summary>
        ///     Converts two lists of data into lists of DataSamples
        /// </summary>
        /// <param name="xValues"> The x values </param>
        /// <param name="yValues"> The y values </param>
        /// <returns> A list of data samples </returns>
        private static List<DataSample> GetSamples(IList<double> xValues, IList<double> yValues)
        {
            var samples = new List<DataSample>();
            if (xValues != null && yValues != null)
            {
                // Extra values on the longer axis are dropped: 5 X values and 3 Y values give 3
                // samples.
                var count = Math.Min(xValues.Count, yValues.Count);
                for (var i = 0; i < count; i++)
                {
                    samples.Add(CreateSample(xValues[i], yValues[i]));
                }
            }

            return samples;
        }

        /// <summary>
        ///     Creates a new DataSample and adds it to the sample list being created
        /// </summary>
        /// <param name="sampleX"> The sampleX value for the DataSample </param>
        /// <param name="sampleY"> The sampleY value for the DataSample </param>
        /// <returns> The new sample </returns>
        private static DataSample CreateSample(double sampleX, double sampleY) =>
            new DataSample(DateTime.Now, sampleX) { Y = sampleY };
    }
}
