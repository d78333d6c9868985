/*
 * Turns a pair of related series into x/y samples for a line plot. The HasSingleX series gives the
 * x values, scaled by the trace's XScalingFactor, and the HasSingleY series gives the y values.
 * Points are paired by index, pairs with a null on either side are dropped, and every sample gets
 * the same timestamp. Missing or empty input leaves trace.NextSamples as it was.
 */
using Autofac;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.ZedGraph;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Normevex.Client.CMS.DataConverters
{
    public class ArrayLineConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            trace.ClearErrors();

            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            var x = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleX);
            var y = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleY);

            // Returns early, after the errors were already cleared, if either series is missing,
            // empty or holds only nulls.
            if (x == null || y == null || x.Points.Count == 0 || y.Points.Count == 0 ||
                !x.Points.Any(pt => pt != null) || !y.Points.Any(pt => pt != null))
                return;

            // The timestamp comes from the first entry of the full input list, not from the x or y
            // series.
            var earliestTimestamp = timeSeriesData.First().TimeSeriesDynamicTimestamp;
            // A factor of 0 means no scaling, so x 3.5 stays 3.5; a factor of 2 makes it 7.
            var scaling = trace.XScalingFactor == 0 ? 1 : trace.XScalingFactor;
            // Zip stops at the shorter series, and dropping a whole pair keeps the x and y values
            // aligned.
            var pairs = x.Points.Zip(y.Points, (xPoint, yPoint) => (xPoint, yPoint)).Where(pair => pair.xPoint != null && pair.yPoint != null).ToList();
            var xValues = pairs.ConvertAll(pair => pair.xPoint.DataValue * scaling);
            var yValues = pairs.ConvertAll(pair => pair.yPoint.DataValue);
            trace.NextSamples = Create(xValues, yValues, earliestTimestamp);
        }
        private static List<DataSample> Create(IList<double> xValues, IList<double> yValues, DateTime timestamp)
        {
            var samples = new List<DataSample>();
            if (xValues.Count == 0 || yValues.Count == 0)
                return samples;

            var count = Math.Min(xValues.Count, yValues.Count);

            for (var i = 0; i < count; i++)
            {
                var x = xValues[i];
                var y = yValues[i];
                // The x value becomes the sample's main value and y goes into Y.
                samples.Add(new DataSample(timestamp, x) {Y = y});
            }

            return samples;
        }
    }
}
