using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;

namespace Normevex.CoreDisplay.DataSources
{
    /// <summary>
    /// Static (trend) data source backed by AF and PI: single values and ranges are read from the
    /// element's attribute with its "Data Status" attribute, and live subscribers are polled.
    /// </summary>
    public class AFStaticDataSource : DataSourceStaticDataBase
    {
        #region Private Properties

        private readonly IAFProvider provider;
        private readonly AFBaseDataSource afBase;
        private readonly IPoller subscriptionPoller;

        private readonly IList<DataSourceSubscriptionInfo> subscriberList = new List<DataSourceSubscriptionInfo>();
        private readonly IList<ITimeService> subscriptionTimeSources = new List<ITimeService>();
        private readonly IDictionary<Guid, DateTime> subscriptionLastQueryTime = new Dictionary<Guid, DateTime>();

        #endregion Private Properties

        public AFStaticDataSource(IAFProvider assetProvider, IProviderEvents providerEvents, ICollectionRangeService rangeService,
            IReferenceDataService referenceDataService, ITransientDetection transientDetection, IEventDataService eventDataService,
            IPoller runningPoller, AFBaseDataSource afBase, string name = "")
            : base(assetProvider, providerEvents, rangeService, transientDetection, new List<IBufferedDataRetrieval>(),
                referenceDataService, eventDataService, name)
        {
            provider = assetProvider;
            this.afBase = afBase;
            subscriptionPoller = runningPoller;
        }

        public override void Start()
        {
            subscriptionPoller?.Loop(CheckForUpdates);
            base.Start();
        }

        protected override Guid<IAsset> GetRackId(in Guid<IAsset> elementId)
        {
            return afBase.GetRackId(elementId);
        }

        #region Filter

        /// <summary>
        /// Keeps only the elements served by a static data source.
        /// </summary>
        protected override DataSourceSubscriptionInfo GetStaticDataSubscriptionInfo(DataSourceSubscriptionInfo subscriber, bool isRange, bool all)
        {
            return new DataSourceSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount)
            {
                Elements = subscriber.Elements.Where(el => DataReference.IsStaticDataSource(el.RelationshipTypeId)).ToList()
            };
        }

        #endregion Filter

        #region Retrieval methods

        protected override NormevexValue GetStaticValue(CacheId id, DateTime queryTimestamp)
        {
            return afBase.GetSingleValue(id, queryTimestamp, provider);
        }

        /// <summary>
        /// Each time source handles the ids whose RelationshipOrder equals its TimeSourceId.
        /// </summary>
        protected override IList<TimeSeriesData> UpdateElements(IList<CacheId> idList,
            IList<Tuple<ITimeService, TimeChanges>> timeSources, DataSourceSubscriptionInfo subscriberInfo, bool clearData)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            foreach (var timeSource in timeSources)
            {
                foreach (var id in idList.Where(id => id.RelationshipOrder == (int)timeSource.Item1.TimeSourceId))
                {
                    var time = timeSource.Item1.GetTime(id);
                    var value = GetStaticValue(id, time.Item1);
                    if (value != null)
                    {
                        result.Add(CreateTimeSeriesData(id, time.Item2, time.Item1, ConvertValues(id, new List<NormevexValue> { value }), clearData));
                    }
                }
            }
            return result;
        }

        protected override IEnumerable<IList<TimeSeriesData>> UpdateElementsRange(IList<CacheId> idList,
            IList<Tuple<ITimeService, TimeChanges>> timeSources, DataSourceSubscriptionInfo subscriberInfo,
            IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, bool isPlaybackMode,
            DataRetrievalAlgorithm algorithm, bool clearData)
        {
            foreach (var timeSource in timeSources)
            {
                IList<TimeSeriesData> result = new List<TimeSeriesData>();
                foreach (var id in idList.Where(id => id.RelationshipOrder == (int)timeSource.Item1.TimeSourceId))
                {
                    if (subscriberInfo?.CancelToken?.IsCancellationRequested == true)
                    {
                        yield break;
                    }
                    var time = timeSource.Item1.GetTime(id);
                    var points = GetRangeValues(id, time.Item2, algorithm, subscriberInfo?.SampleCount ?? 0);
                    if (sampleCountMap != null && points.Any())
                    {
                        sampleCountMap[id] = new CollectionTimeAndCount { CollectionCount = points.Count, LastCollectedTime = points.Last().TimeValue };
                    }
                    result.Add(CreateTimeSeriesData(id, time.Item2, time.Item1, ConvertValues(id, GetValidDataRanges(Guid<IAsset>.FromRaw(id.Id), points, time.Item2)), clearData));
                }
                yield return result;
            }
        }

        /// <summary>
        /// Reads the range from PI: plot values (at most sampleCount intervals) for the plot and
        /// interpolating algorithms, recorded values otherwise. Statuses come from the element's
        /// "Data Status" attribute.
        /// </summary>
        private IList<NormevexValue> GetRangeValues(CacheId id, Range<DateTime> range, DataRetrievalAlgorithm algorithm, int sampleCount)
        {
            var element = provider.GetAFElement(Guid<IAsset>.FromRaw(id.Id));
            var attribute = afBase.GetAttributeToUse(element, id.Attribute, provider);
            if (attribute == null)
            {
                return new List<NormevexValue>();
            }
            var timeRange = new AFTimeRange(new AFTime(range.Start.ToUniversalTime()), new AFTime(range.End.ToUniversalTime()));
            try
            {
                var values = (algorithm == DataRetrievalAlgorithm.PlotValues || algorithm == DataRetrievalAlgorithm.Interpolation) && sampleCount > 0
                    ? afBase.PIWrapper.PlotValues(attribute, timeRange, sampleCount, null)
                    : afBase.PIWrapper.RecordedValues(attribute, timeRange, AFBoundaryType.Inside, null, null, false, 0);
                var statusAttribute = afBase.GetStatusAttribute(attribute, provider);
                IList<AFValue> statuses = statusAttribute == null
                    ? new List<AFValue>()
                    : afBase.PIWrapper.RecordedValues(statusAttribute, timeRange, AFBoundaryType.Outside, null, null, false, 0);
                return AFWaveformDataSource.ConvertAFSamplesToNormevexValues(values, statuses);
            }
            catch (Exception ex)
            {
                ex.Log("AFStaticDataSource::Failed to read range values");
            }
            return new List<NormevexValue>();
        }

        protected override IList<TimeSeriesData> BaseSubscriberData(List<Tuple<ITimeService, TimeChanges>> timeServiceChanges, DataSourceSubscriptionInfo subscriber, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, DataRetrievalAlgorithm algorithm)
        {
            return SubscriberData(timeServiceChanges, subscriber, sampleCountMap, new ConcurrentQueue<IList<TimeSeriesData>>(), algorithm, false);
        }

        public override int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken)
        {
            var element = timeSource == null ? null : provider.GetAFElement(Guid<IAsset>.FromRaw(id.Id));
            var attribute = afBase.GetAttributeToUse(element, id.Attribute, provider);
            if (attribute == null)
            {
                return 0;
            }
            var range = timeSource.GetTime(id).Item2;
            var timeRange = new AFTimeRange(new AFTime(range.Start.ToUniversalTime()), new AFTime(range.End.ToUniversalTime()));
            try
            {
                var results = afBase.PIWrapper.Summary(attribute, timeRange, AFSummaryTypes.Count, AFCalculationBasis.EventWeighted, AFTimestampCalculation.Auto);
                if (results != null && results.TryGetValue(AFSummaryTypes.Count, out var value) && value != null)
                {
                    return Convert.ToInt32(value.Value);
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFStaticDataSource::Failed to GetDataCount (PiWrapper.Summary)");
            }
            return 0;
        }

        public override IEnumerable<IList<TimeSeriesData>> GetData(IList<CacheId> idList, IList<ITimeService> timeSourceList,
            DataRetrievalAlgorithm algorithm, int maxSamples, CancellationTokenSource cancelToken)
        {
            var timeSources = timeSourceList.Select(ts => Tuple.Create(ts, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged)).ToList();
            var subscriber = GetStaticDataSubscriptionInfo(new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Query, maxSamples, maxSamples) { Elements = idList, CancelToken = cancelToken }, true, true);
            return subscriber.Elements.Count > 0
                ? UpdateElementsRange(subscriber.Elements, timeSources, subscriber, null, true, algorithm, true)
                : Enumerable.Empty<IList<TimeSeriesData>>();
        }

        #endregion Retrieval methods

        #region Subscription

        public override void SubscribeForData(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
        {
            var subscriber = GetStaticDataSubscriptionInfo(subscriptionInfo, false, true);
            if (!IsOkToSubscribe(subscriber) || subscriber.Elements.Count <= 0)
            {
                UnsubscribeForData(subscriptionInfo);
                return;
            }
            lock (SubscribersLock)
            {
                var staticTimeSource = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.Static);
                if (staticTimeSource != null)
                {
                    // The first poll covers the whole visible window.
                    subscriptionLastQueryTime[subscriber.Id] = staticTimeSource.Item1.GetTime(CacheId.Empty).Item2.Start;
                }
                timeSources.Where(ts => subscriptionTimeSources.All(sts => sts.TimeSourceId != ts.Item1.TimeSourceId)).Each(ts => subscriptionTimeSources.Add(ts.Item1));

                var existing = subscriberList.FirstOrDefault(s => s.Id == subscriber.Id);
                if (existing != null)
                {
                    subscriber.Elements.Where(el => existing.Elements.All(exel => exel != el)).ToList().Each(el => existing.Elements.Add(el));
                }
                else
                {
                    subscriberList.Add(subscriber);
                    HasHistoricalDataBeenCollectedMap[subscriber.Id] = new StaticDataCollectionItem();
                }
            }
        }

        public override void UnsubscribeForData(DataSourceSubscriptionInfo subscriptionInfo)
        {
            lock (SubscribersLock)
            {
                var existing = subscriberList.FirstOrDefault(s => s.Id == subscriptionInfo.Id);
                if (existing == null)
                {
                    return;
                }
                existing.Elements.Where(exel => subscriptionInfo.Elements.Any(el => el == exel)).ToList().Each(el => existing.Elements.Remove(el));
                if (existing.Elements.Count == 0)
                {
                    subscriberList.Remove(existing);
                    subscriptionLastQueryTime.Remove(existing.Id);
                    HasHistoricalDataBeenCollectedMap.Remove(existing.Id);
                    if (!subscriberList.Any())
                    {
                        subscriptionTimeSources.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every poller tick: while the static time source is live each subscriber gets
        /// the data recorded since its last query; otherwise every subscriber is removed.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                List<DataSourceSubscriptionInfo> subscribers;
                lock (SubscribersLock)
                {
                    subscribers = subscriberList.ToList();
                }
                var tsd = subscriptionTimeSources.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Static);
                if (tsd != null && tsd.GetTime(CacheId.Empty).Item3 != TimeSeriesMode.Running)
                {
                    subscribers.Each(UnsubscribeForData);
                    return;
                }
                foreach (var subscriber in subscribers)
                {
                    if (!subscriptionLastQueryTime.TryGetValue(subscriber.Id, out var lastQueryTime))
                    {
                        continue;
                    }
                    var lastTimestamp = GetCurrentSubscriptionData(subscriber, subscriptionTimeSources.ToList(), lastQueryTime, 5,
                        subscriptionPoller.PollRate / 1000 + 1, DataRetrievalAlgorithm.PlotValues);
                    if (lastTimestamp > lastQueryTime)
                    {
                        subscriptionLastQueryTime[subscriber.Id] = lastTimestamp;
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("AFStaticDataSource::CheckForUpdates Failed");
            }
        }

        #endregion Subscription
    }
}
