/*
 * Turns a trace's single-X and single-Y related series into one labelled display sample. It takes
 * the first non-null value of each series and a description resolved from the trace's asset
 * relationship. The trace's pending samples are then replaced with that single point, stamped with
 * the current time. If either series or the asset is missing, or a series has no non-null points,
 * it returns after only clearing errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class IndicatorConverter : IDataConverter
    {
        void IDataConverter.Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Errors are cleared before any early return, so a trace without usable inputs ends
            // with no errors and with its previous samples untouched.
            trace.ClearErrors();

            var newTimeSeriesData = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var xSeries = newTimeSeriesData.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleX);
            var ySeries = newTimeSeriesData.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleY);
            var asset = trace.Relationships.FirstOrDefault(rel => rel.RelationshipType == RelationshipTypes.Asset);

            if (xSeries.IsNull() || ySeries.IsNull() || asset.IsNull() || xSeries.Points.Count == 0 ||
                ySeries.Points.Count == 0 || xSeries.Points.Where(pt => pt.IsNotNull()).Count() == 0 ||
                ySeries.Points.Where(pt => pt.IsNotNull()).Count() == 0)
                return;

            double xValue = xSeries.Points.Where(pt => pt.IsNotNull() && pt.DataValue.IsNotNull()).ToList().ConvertAll(item => item.DataValue).First();
            double yValue = ySeries.Points.Where(pt => pt.IsNotNull() && pt.DataValue.IsNotNull()).ToList().ConvertAll(item => item.DataValue).First();
            object description = Container.Provider.ResolvePath(asset, asset.ChildSource);
            var sample = GetSample(xValue, yValue);
            sample.Size = 8;
            sample.Description = description;
            trace.LineStyle = 4;
            // Both ends come from separate DateTime.Now calls, so the range covers only the
            // current moment.
            trace.TimeSeriesRange = Range<DateTime>.Create(DateTime.Now, DateTime.Now);
            // Assigning a new list replaces earlier samples, so the indicator shows just the
            // latest X/Y point.
            trace.NextSamples = new List<DataSample>() { sample };
        }

        private DataSample GetSample(double xValue, double yValue)
        {
            return new DataSample(DateTime.Now, xValue)
            {
                Y = yValue,
                RawY = yValue
            };
        }
    }
}
