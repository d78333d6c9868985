/*
 * Declares a client data source that subscribers register with by passing subscription info and
 * pairs of time service and DataSources.TimeChanges. It can also count samples or fetch time
 * series by cache id on demand. Results come back as batches, limited by maxSamples, shaped by the
 * retrieval algorithm and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core;
using System;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IDataSource : IClientService
    {
        bool IsActive();

        void GetDataForSubscriber(DataSources.DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, DataSources.TimeChanges>> timeSources);

        void SubscribeForData(DataSources.DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, DataSources.TimeChanges>> timeSources);

        void UnsubscribeForData(DataSources.DataSourceSubscriptionInfo subscriptionInfo);

        int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken);

        IEnumerable<IList<TimeSeriesData>> GetData(
            IList<CacheId> idList,
            IList<ITimeService> timeSources,
            DataRetrievalAlgorithm algorithm,
            int maxSamples,
            CancellationTokenSource cancelToken);
    }
}
