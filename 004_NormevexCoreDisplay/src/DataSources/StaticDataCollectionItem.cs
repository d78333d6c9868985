/*
 * Tracks, for each static subscriber, whether historical data has been collected, and a time and
 * count for each measurement; it starts as not collected with no entries.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.DataSources
{
    public class StaticDataCollectionItem
    {
        public StaticDataCollectionItem()
        {
            HasCollected = false;
            MeasurementCollectionInformation = new Dictionary<CacheId, CollectionTimeAndCount>();
        }
        public bool HasCollected { get; set; }
        public IDictionary<CacheId, CollectionTimeAndCount> MeasurementCollectionInformation { get; set; }
    }
}
