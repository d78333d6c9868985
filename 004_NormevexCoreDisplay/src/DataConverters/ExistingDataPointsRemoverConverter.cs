namespace Normevex.CoreDisplay.DataConverters
{
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Interfaces;
    using Normevex.CoreDisplay.Interfaces;

    /// <summary>
    /// Converter destined to remove incoming points from the trace.
    /// </summary>
    public class ExistingDataPointsRemoverConverter : IDataConverter
    {
        /// <summary>
        /// Converts the data.
        /// </summary>
        /// <param name="timeSeriesData">The time series data.</param>
        /// <param name="trace">The trace.</param>
        /// <param name="container">The container containing this trace.</param>
        /// <param name="config">The configuration.</param>
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Uses the first series tied to the trace by any relationship that is not a
            // DocumentFile link.
            var rawSamples =
                timeSeriesData.FirstOrDefault(
                    piTrace =>
                    trace.Relationships.Any(r => piTrace.IsSameId(r) && (r.RelationshipType != RelationshipTypes.DocumentFile)));

            if (rawSamples == default(TimeSeriesData))
            {
                return;
            }

            // This appears to be a seconday piece of data, we will skip this
            // in the explicit case we determine it as a history piece.
            if (DataReference.IsManyEventReference(rawSamples.RelationshipTypeID))
            {
                return;
            }

            // Remove the existing points if we are expecting to clear the data.
            trace.ClearData = rawSamples.ClearData;

            // A fresh empty NextSamples list replaces the existing points on the next update.
            if (rawSamples.ClearData)
            {
                trace.NextSamples = new List<DataSample>();
            }
        }
    }
}
