/*
 * Declares a time-series store keyed by Guid. Callers fetch data in batches or subscribe with a
 * callback, then use the same id to add or remove items, refresh, or unsubscribe.
 */
using System;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IDataStore
    {
        /// <summary>
        /// When no algorithm is given, retrieval defaults to interpolation.
        /// </summary>
        IEnumerable<IList<TimeSeriesData>> GetData(
            Guid id,
            IList<SubscriberPreferences> subscriberInfo,
            IList<ITimeService> timeSources,
            int numberOfSamples,
            int maxCount,
            DataRetrievalAlgorithm retrievalType = DataRetrievalAlgorithm.Interpolation);

        IEnumerable<IList<TimeSeriesData>> GetData(
            Guid id,
            IList<SubscriberPreferences> subscriberInfo,
            int numberOfSamples,
            int maxCount);

        IList<TimeSeriesData> Subscribe(
            Guid id,
            Action<IList<TimeSeriesData>> callback,
            IList<SubscriberPreferences> subscriberInfo,
            int numberOfSamples,
            int maxCount, TimeSeriesType dataType);

        /// <summary>
        /// This overload takes only the id and returns a Subscription object instead of data.
        /// </summary>
        Subscription Subscribe(Guid id);

        void Unsubscribe(Guid id);

        IList<TimeSeriesData> AddItems(Guid id, IList<SubscriberPreferences> itemsToAdd);

        void RefreshSubscriber(Guid id);

        IList<TimeSeriesData> RemoveItems(Guid id, IList<SubscriberPreferences> itemsToRemove);
    }
}
