/*
 * Turns two related series, one supplying x values and one y values, into line-chart samples
 * paired by index. Convert finds the series through DataConverterHelpers.GetRelationedSeries and
 * the HasSingleX and HasSingleY relationship types. It drops incomplete pairs and hands the
 * aligned lists to Create, which builds each DataSample with x in Double and y in Y. All samples
 * share the dynamic timestamp of the first input series.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    ///     Converts two sets of continuous values (each value is an individual input) into
    ///     data samples that'll populate a line chart.
    /// </summary>
    public class ArrayLineConverter 
        : IDataConverter
    {
        public virtual void Convert(
            IList<TimeSeriesData> timeSeriesData, Trace trace,
            Container container, IObjectIndexer config)
        {
            // Errors are cleared before any check, so even an early return leaves the trace with
            // none.
            trace.ClearErrors();
            IList<TimeSeriesData> relationedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            TimeSeriesData xRelation = relationedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleX);
            TimeSeriesData yRelation = relationedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleY);

            // A missing series, an empty one, or one holding only nulls ends the call, and
            // NextSamples is left unchanged.
            if (xRelation.IsNull() || yRelation.IsNull() || xRelation.Points.Count == 0 || yRelation.Points.Count == 0 ||
                xRelation.Points.Where(pt => pt.IsNotNull()).Count() == 0 || yRelation.Points.Where(pt => pt.IsNotNull()).Count() == 0)
            {
                return;
            }

            // Every sample gets this single timestamp, so points keep index order rather than time
            // order.
            System.DateTime timestamp = timeSeriesData.First().TimeSeriesDynamicTimestamp;

            // A null point in either series drops the whole x/y pair at that index, so later points
            // keep their partners.
            var pairs = xRelation.Points.Zip(yRelation.Points, (x, y) => (x, y)).Where(pair => pair.x.IsNotNull() && pair.y.IsNotNull()).ToList();
            // Zip stops at the shorter series, so with 5 x points and 3 y points only 3 pairs are
            // considered before nulls are dropped.
            List<double> x_values = pairs.ConvertAll(pair => pair.x.DataValue);
            List<double> y_values = pairs.ConvertAll(pair => pair.y.DataValue);

            trace.NextSamples = Create(x_values, y_values, timestamp);
        }
                
        /// <summary>
        /// Pairs values by index up to the shorter list's length. From Convert the two lists always
        /// have equal length, so every pair is used.
        /// </summary>
        private List<DataSample> Create(IList<double> xValues, IList<double> yValues, System.DateTime timestamp)
        {
            var results = new List<DataSample>();

            if (xValues.Count == 0 || yValues.Count == 0)
            {
                return results;
            }

            var min = System.Math.Min(xValues.Count, yValues.Count);
            for (var i = 0; i < min; i++)
            {
                var x = xValues[i];
                var y = yValues[i];

                results.Add(new DataSample(timestamp, x)
                {
                    Y = y
                });
            }

            return results;
        }
    }
}
