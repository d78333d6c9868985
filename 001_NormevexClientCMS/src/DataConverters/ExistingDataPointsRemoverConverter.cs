/*
 * Copies the clear-data flag of the first related series, ignoring time and HasManyStates
 * relationships, onto the trace. When the flag is set, it starts an empty NextSamples list.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class ExistingDataPointsRemoverConverter : IDataConverter
    {
        #region Public Methods
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // Only the first matching series counts; further matches are ignored.
            TimeSeriesData relatedSeries = timeSeriesData.FirstOrDefault(tsd => trace.Relationships.Any(r => tsd.IsSameId(r) && r.RelationshipType != RelationshipTypes.Time && r.TypeId != DataReference.HasManyStates));

            if (relatedSeries == null)
            {
                return;
            }

            trace.ClearData = relatedSeries.ClearData;
            // When the flag is false, any pending sample lists are left untouched.
            if (relatedSeries.ClearData)
            {
                trace.NextSamples = new List<DataSample>();
            }
        }

        #endregion Public Methods
    }
}
