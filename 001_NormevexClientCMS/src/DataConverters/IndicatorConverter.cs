/*
 * Builds a one-point trace from the first non-null point of the HasSingleX series and of the
 * HasSingleY series. The point is labelled with a path resolved from the trace's time
 * relationship, sized 8, and becomes the whole of NextSamples.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class IndicatorConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Errors are cleared first, even when the method returns early below.
            trace.ClearErrors();

            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var xSeries = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleX);
            var ySeries = relatedSeries.FirstOrDefault(ts => ts.RelationshipTypeID == DataReference.HasSingleY);
            var xAsset = trace.Relationships.FirstOrDefault(rel => rel.RelationshipType == RelationshipTypes.Time);

            // If a series or the time relationship is missing, or all points are null, NextSamples
            // is left as it was.
            if (xSeries == null || ySeries == null || xAsset == null ||
                xSeries.Points.Count == 0 || ySeries.Points.Count == 0 ||
                !xSeries.Points.Any(pt => pt != null) || !ySeries.Points.Any(pt => pt != null))
            {
                return;
            }

            // Only the first non-null point is used, and X is scaled; for example a value of 2.5
            // with an XScalingFactor of 1000 gives 2500.
            var xValue = xSeries.Points.Where(pt => pt != null).ToList().ConvertAll(item => item.DataValue * trace.XScalingFactor).First();
            var yValue = ySeries.Points.Where(pt => pt != null).ToList().ConvertAll(item => item.DataValue).First();
            var eaName = Container.Provider.ResolvePath(xAsset, xAsset.ChildSource);
            var sample = GetSample(xValue, yValue);
            sample.Size = 8d;
            sample.Description = eaName;

            trace.LineStyle = 4;

            // The time range is set to the current moment.
            trace.TimeSeriesRange = Range<System.DateTime>.Create(System.DateTime.Now, System.DateTime.Now);
            trace.NextSamples = new List<DataSample>(new[] { sample });
        }

        private static DataSample GetSample(double xValue, double yValue)
        {
            // The sample's data value is x, and y is stored in both Y and RawY.
            return new DataSample(System.DateTime.Now, xValue)
            {
                Y = yValue,
                RawY = yValue
            };
        }
    }
}
