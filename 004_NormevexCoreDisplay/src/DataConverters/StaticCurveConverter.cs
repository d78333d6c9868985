/*
 * Pairs the X series and Y series related to the trace, index by index, into X/Y samples and
 * stores them as trace.NextSamples. If either series is missing, empty or all null, the method
 * returns early and NextSamples keeps its old value. GetSamples builds the list, creating one
 * sample per index up to the shorter input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class StaticCurveConverter : IDataConverter
    {
        #region IDataConverter members

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Errors are cleared before any early return, so stale errors never outlive a call.
            trace.ClearErrors();
            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var xSamples = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleX);
            var ySamples = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleY);
            if (xSamples.IsNull() || ySamples.IsNull() || xSamples.Points.Count == 0 || ySamples.Points.Count == 0 || 
                    xSamples.Points.Where(pt => pt.IsNotNull()).Count() == 0 || ySamples.Points.Where(pt => pt.IsNotNull()).Count() == 0)
                return;

            // A null point on either axis drops the whole X/Y pair at that index, so later X and Y
            // values keep their partners.
            var pairs = xSamples.Points.Zip(ySamples.Points, (x, y) => (x, y)).Where(pair => pair.x.IsNotNull() && pair.y.IsNotNull()).ToList();
            // Example: X has 4 points and Y has 3 with index 1 null. Zip stops at 3 pairs, and the
            // filter keeps indexes 0 and 2, giving 2 values per list.
            var xvalues = pairs.ConvertAll(pair => pair.x.DataValue);
            var yvalues = pairs.ConvertAll(pair => pair.y.DataValue);
            
            trace.NextSamples = GetSamples(xvalues, yvalues);
        }

        #endregion

        protected List<DataSample> GetSamples(IList<double> xValues, IList<double> yValues)
        {
            var samples = new List<DataSample>();
            if (xValues.IsNotNull() && yValues.IsNotNull())
            {
                // Min guards against unequal lists; lists coming from Convert always have equal
                // counts.
                var numSamples = Math.Min(xValues.Count, yValues.Count);
                for (var i = 0; i < numSamples; i++)
                {
                    samples.Add(CreateSample(xValues[i], yValues[i]));
                }
            }
            return samples;
        }

        private static DataSample CreateSample(double sampleX, double sampleY)
        {
            // Every sample is stamped with the current time. X is stored in Double and Y in Y.
            return new DataSample(DateTime.Now, sampleX)
                {
                    Y = sampleY
                };
        }
    }
}
