/*
 * Feeds display subscribers with data fetched through a remote connector's data proxy, building on
 * the file-based static source. Subscribe and unsubscribe requests are queued on one serial
 * scheduler. That scheduler splits each subscription's elements into static and dynamic
 * (interestingness) sets, kept in two subscriber lists, and registers dynamic elements with the
 * remote side for waveforms. Once started, the poller runs CheckForUpdates on each loop. That
 * method queues per-subscriber fetches on two UI schedulers and keeps per-subscriber last-query
 * times, which are passed into the next fetch. Database initialized and closed events drop all
 * subscriber and query-time state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.DataSources
{
    public class RemoteStaticDataSource : FileStaticDataSource
    {
        private readonly IProviderEvents remoteProviderEvents;
        private readonly IRemoteConnector remoteConnector;
        /// <summary>
        /// May be null; then Start never begins polling, so subscriptions are tracked but
        /// CheckForUpdates never runs.
        /// </summary>
        private readonly IPoller subscriptionPoller;

        /// <summary>
        /// Static subscribers, one per subscription Id, each holding only its non-dynamic elements;
        /// changed by tasks on the serial scheduler and by the database event handlers.
        /// </summary>
        private readonly IList<DataSourceSubscriptionInfo> subscriberList = new List<DataSourceSubscriptionInfo>();
        /// <summary>
        /// Dynamic counterpart of subscriberList, holding the elements whose waveforms are
        /// subscribed on the remote side.
        /// </summary>
        private readonly IList<DataSourceSubscriptionInfo> dynamicSubscriberList = new List<DataSourceSubscriptionInfo>();
        /// <summary>
        /// Time services gathered from every subscribe call, at most one per TimeSourceId, with the
        /// first one seen for an Id kept.
        /// </summary>
        private readonly IList<ITimeService> subscriptionTimeSources = new List<ITimeService>();
        /// <summary>
        /// Start time passed to the next static fetch of each subscriber, seeded from the static
        /// time range start when subscribing.
        /// </summary>
        private readonly IDictionary<Guid, DateTime> staticSubscriptionLastQueryTime = new Dictionary<Guid, DateTime>();
        private readonly IDictionary<Guid, DateTime> dynamicSubscriptionLastQueryTime = new Dictionary<Guid, DateTime>();
        /// <summary>
        /// Fetches run on UI-type schedulers keyed by subscriber Id. All subscription changes share
        /// one serial scheduler under Guid.Empty, so they run in the order they were requested.
        /// </summary>
        private readonly SchedulerService staticDataRequestSchedulerService = new SchedulerService { ScheduleType = ScheduleType.Ui };
        private readonly SchedulerService dynamicDataRequestSchedulerService = new SchedulerService { ScheduleType = ScheduleType.Ui };
        private readonly SchedulerService subscriptionSchedulerService = new SchedulerService { ScheduleType = ScheduleType.Serial };

        public RemoteStaticDataSource(IRemoteConnector remoteConnector, IProvider rackProvider, IProviderEvents providerEvents,
            ICollectionRangeService timeRangeService, IReferenceDataService referenceDataService, ITransientDetection transientDetection,
            IEventDataService eventDataService, IPoller runningPoller, IDataTime dataTime, string name = "")
            : base(
                rackProvider, null, timeRangeService, referenceDataService,
                transientDetection, eventDataService, name, dataTime)
        {
            this.remoteConnector = remoteConnector ?? throw new ArgumentNullException(nameof(remoteConnector), "Did not provide remote connector");
            remoteProviderEvents = providerEvents ?? throw new ArgumentNullException(nameof(providerEvents), "Did not provide provider events");
            subscriptionPoller = runningPoller;
        }

        /// <summary>
        /// Polling is hooked up before the database events and before the base source starts.
        /// </summary>
        public override void Start()
        {
            subscriptionPoller?.Loop(CheckForUpdates);

            remoteProviderEvents.DatabaseClosedEvent += RemoteProviderEvents_DatabaseClosedEvent;
            remoteProviderEvents.DatabaseInitializedEvent += RemoteProviderEvents_DatabaseInitializedEvent;

            base.Start();
        }

        /// <summary>
        /// A newly initialized database starts with no subscribers or query times, so every
        /// subscription has to be made again.
        /// </summary>
        private void RemoteProviderEvents_DatabaseInitializedEvent()
        {
            subscriberList.Clear();
            dynamicSubscriberList.Clear();
            staticSubscriptionLastQueryTime.Clear();
            dynamicSubscriptionLastQueryTime.Clear();
        }

        /// <summary>
        /// Clears the same state as initialization; the time source list and the
        /// historical-collection map are left as they are.
        /// </summary>
        private void RemoteProviderEvents_DatabaseClosedEvent()
        {
            subscriberList.Clear();
            dynamicSubscriberList.Clear();
            staticSubscriptionLastQueryTime.Clear();
            dynamicSubscriptionLastQueryTime.Clear();
        }

        /// <summary>
        /// Without a data proxy the source reports inactive even when the base source is active.
        /// </summary>
        public override bool IsActive()
        {
            return base.IsActive() && remoteConnector.DataProxy != null;
        }

        /// <summary>
        /// Returns null while no proxy is connected; otherwise reads through the current proxy via
        /// GetStaticValueInner.
        /// </summary>
        protected override NormevexValue GetStaticValue(CacheId id, DateTime queryTimestamp)
        {
            NormevexValue value = null;

            if (remoteConnector.DataProxy != null)
            {
                value = GetStaticValueInner(id, queryTimestamp, remoteConnector.DataProxy);
            }

            return value;
        }
        /// <summary>
        /// Null while no proxy is connected.
        /// </summary>
        protected override IBufferedDataRetrieval GetActiveDataSource()
        {
            return remoteConnector.DataProxy;
        }
        protected override IList<TimeSeriesData> BaseSubscriberData(List<Tuple<ITimeService, TimeChanges>> timeServiceChanges, DataSourceSubscriptionInfo subscriber, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, DataRetrievalAlgorithm algorithm)
        {
            // A new empty result queue is passed on every call, so results are not shared between
            // calls.
            return SubscriberData(timeServiceChanges, subscriber, sampleCountMap, new ConcurrentQueue<IList<TimeSeriesData>>(), algorithm, false);
        }

        /// <summary>
        /// Requests are dropped without notice when no proxy is connected. Otherwise the
        /// subscription info is built now and applied later on the serial scheduler, so the caller
        /// does not wait.
        /// </summary>
        public override void SubscribeForData(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
        {
            if (remoteConnector.DataProxy == null)
            {
                return;
            }

            DataSourceSubscriptionInfo subscribers = GetStaticDataSubscriptionInfo(subscriptionInfo, false, true);

            subscriptionSchedulerService.Add(Guid.Empty, () => { InternalSubscribe(subscriptionInfo, timeSources, subscribers); });
        }

        private void InternalSubscribe(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources, DataSourceSubscriptionInfo subscribers)
        {
            // A subscription that fails IsOkToSubscribe or has no elements becomes an unsubscribe,
            // queued behind this task on the same serial scheduler.
            if (!IsOkToSubscribe(subscribers) || subscribers.Elements.Count <= 0)
            {
                UnsubscribeForData(subscriptionInfo);
            }
            else
            {
                // Both last-query times are reset to the static range start, so subscribing again
                // with an existing Id restarts fetching from that start; without a static source
                // any stored times stay as they are.
                Tuple<ITimeService, TimeChanges> staticTimeSource = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.Static);
                if (staticTimeSource != null)
                {
                    Tuple<DateTime, Range<DateTime>, TimeSeriesMode> startAndRange = staticTimeSource.Item1.GetTime(CacheId.Empty);
                    staticSubscriptionLastQueryTime[subscribers.Id] = startAndRange.Item2.Start;
                    dynamicSubscriptionLastQueryTime[subscribers.Id] = startAndRange.Item2.Start;
                }

                lock (SubscribersLock)
                {
                    timeSources.Each(ts =>
                    {
                        // A later service whose TimeSourceId is already present is ignored.
                        if (subscriptionTimeSources.All(sts => sts.TimeSourceId != ts.Item1.TimeSourceId))
                        {
                            subscriptionTimeSources.Add(ts.Item1);
                        }
                    });

                    // Each element goes to exactly one list: IsDynamic elements to the dynamic
                    // subscription, all others to the static one.
                    List<CacheId> staticElements = subscribers.Elements.Where(el => !IsDynamic(el)).ToList();
                    List<CacheId> dynamicElements = subscribers.Elements.Where(IsDynamic).ToList();

                    UpdateStaticDataSubscription(subscribers, staticElements);
                    UpdateDynamicDataSubscription(subscribers, dynamicElements);
                }
            }
        }

        private void UpdateDynamicDataSubscription(DataSourceSubscriptionInfo subscribers, List<CacheId> dynamicElements)
        {
            DataSourceSubscriptionInfo dynSubscriberExists = dynamicSubscriberList.FirstOrDefault(s => s.Id == subscribers.Id);
            if (dynSubscriberExists != null)
            {
                // An existing dynamic subscriber gains only the elements it does not already hold.
                List<CacheId> distinctToEnd = dynamicElements.Where(el => dynSubscriberExists.Elements.All(exel => exel != el)).ToList();

                foreach (CacheId cid in distinctToEnd)
                {
                    dynSubscriberExists.Elements.Add(cid);
                }

                // Only the newly added ids go to SubscribeForWaveforms, so ids already registered
                // are not sent twice; the call is made even when that list is empty.
                RemoteHasData remote = new RemoteHasData { IdList = distinctToEnd.ConvertAll(cid => cid.Id) };
                remoteConnector.ConnectionInterface.Get().SubscribeForWaveforms(remote);
            }
            else if (dynamicElements.Any())
            {
                // A new dynamic subscriber copies callback, type and counts from the request but
                // holds only the dynamic elements; nothing is registered when there are none.
                DataSourceSubscriptionInfo newSubscriber = new DataSourceSubscriptionInfo(subscribers.Id, subscribers.Callback,
                    subscribers.Type, subscribers.SampleCount, subscribers.MaxCount)
                {
                    Elements = dynamicElements
                };

                dynamicSubscriberList.Add(newSubscriber);
                RemoteHasData remote = new RemoteHasData { IdList = dynamicElements.ConvertAll(cid => cid.Id) };
                remoteConnector.ConnectionInterface.Get().SubscribeForWaveforms(remote);
            }
        }

        private void UpdateStaticDataSubscription(DataSourceSubscriptionInfo subscribers, List<CacheId> staticElements)
        {
            DataSourceSubscriptionInfo subscriberAlreadyExists = subscriberList.FirstOrDefault(s => s.Id == subscribers.Id);

            // An existing static subscriber gains missing elements without the RelationshipOrder
            // check that applies to new ones.
            if (subscriberAlreadyExists != null)
            {
                foreach (CacheId el in staticElements.Where(el => subscriberAlreadyExists.Elements.All(exel => exel != el)).ToList())
                {
                    subscriberAlreadyExists.Elements.Add(el);
                }
            }
            else if (staticElements.All(el => el.RelationshipOrder != 8))
            {
                // A new static subscriber is created only when no element has RelationshipOrder 8.
                // Because All is true on an empty list, a subscription with only dynamic elements
                // still gets a static subscriber with no elements.
                DataSourceSubscriptionInfo newSubscriber = new DataSourceSubscriptionInfo(subscribers.Id, subscribers.Callback,
                    subscribers.Type, subscribers.SampleCount, subscribers.MaxCount)
                {
                    Elements = staticElements
                };

                subscriberList.Add(newSubscriber);
                // A new StaticDataCollectionItem marks the subscriber as not yet collected and
                // replaces any entry left under the same Id.
                HasHistoricalDataBeenCollectedMap[newSubscriber.Id] = new StaticDataCollectionItem();
            }
        }

        /// <summary>
        /// Interestingness elements, matched by either relationship type or by attribute name,
        /// count as dynamic.
        /// </summary>
        private static bool IsDynamic(CacheId cid)
        {
            return cid.RelationshipTypeId == DataReference.HasManyInterestingnesses ||
                   cid.RelationshipTypeId == DataReference.HasInterestingness ||
                   cid.Attribute == "Interestingness";
        }

        public override void UnsubscribeForData(DataSourceSubscriptionInfo subscriptionInfo)
        {
            // The existing subscribers are looked up when the removal runs on the serial scheduler,
            // so a subscribe queued before this request is found.
            subscriptionSchedulerService.Add(Guid.Empty, () =>
            {
                DataSourceSubscriptionInfo existingSubscriber = subscriberList.FirstOrDefault(s => s.Id == subscriptionInfo.Id);
                DataSourceSubscriptionInfo existingDynamicSubscriber = dynamicSubscriberList.FirstOrDefault(s => s.Id == subscriptionInfo.Id);

                InternalUnsubscribe(subscriptionInfo, existingSubscriber, existingDynamicSubscriber);
            });
        }

        private void InternalUnsubscribe(DataSourceSubscriptionInfo subscriptionInfo, DataSourceSubscriptionInfo existingSubscriber, DataSourceSubscriptionInfo existingDynamicSubscriber)
        {
            // Dynamic elements are removed by equality with the request's elements, and the
            // subscriber is dropped once it holds none.
            if (existingDynamicSubscriber != null)
            {
                List<CacheId> removedElements;

                lock (SubscribersLock)
                {
                    removedElements = existingDynamicSubscriber.Elements.Where(exel => subscriptionInfo.Elements.Any(el => el == exel)).ToList();

                    foreach (CacheId removed in removedElements)
                    {
                        existingDynamicSubscriber.Elements.Remove(removed);
                    }

                    if (existingDynamicSubscriber.Elements.Count == 0)
                    {
                        dynamicSubscriberList.Remove(existingDynamicSubscriber);
                    }
                }

                // The remote unsubscribe is sent after leaving the lock and lists exactly the
                // removed ids, which may be none.
                RemoteHasData remote = new RemoteHasData { IdList = removedElements.ToList().ConvertAll(cid => cid.Id) };
                remoteConnector.ConnectionInterface.Get().UnsubscribeForWaveforms(remote);
            }

            // When no static subscriber exists for the Id, only the dynamic part is handled.
            if (existingSubscriber == null)
            {
                return;
            }

            lock (SubscribersLock)
            {
                foreach (CacheId removed in existingSubscriber.Elements.Where(exel => subscriptionInfo.Elements.Any(el => el == exel)).ToList())
                {
                    existingSubscriber.Elements.Remove(removed);
                }

                // An emptied static subscriber loses its historical-collection entry as well. When
                // no non-null static subscriber remains, the time sources are cleared too, so the
                // next subscription registers them again.
                if (existingSubscriber.Elements.Count == 0)
                {
                    HasHistoricalDataBeenCollectedMap.Remove(existingSubscriber.Id);
                    subscriberList.Remove(existingSubscriber);

                    if (!subscriberList.Any(list => list != null))
                    {
                        subscriptionTimeSources.Clear();
                        subscriberList.Clear();
                        HasHistoricalDataBeenCollectedMap.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on each poller loop. Removals here go through UnsubscribeForData, so they are
        /// queued on the serial scheduler instead of being made in place.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                // if we are no longer live, unsubscribe everything
                ITimeService tsd = subscriptionTimeSources.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Static);

                // Each subscriber is unsubscribed with its own full element list, which removes
                // every element and then the subscriber. Nothing happens when no static time
                // source was ever registered.
                if (tsd != null && tsd.GetTime(CacheId.Empty).Item3 != TimeSeriesMode.Running)
                {
                    subscriberList.Each(UnsubscribeForData);
                    dynamicSubscriberList.Each(UnsubscribeForData);
                }

                foreach (DataSourceSubscriptionInfo subscriber in subscriberList)
                {
                    // subscriptionPoller is read without a null check because this method is only
                    // looped from the poller.
                    staticDataRequestSchedulerService.Add(subscriber.Id,
                        () =>
                        {
                            // The window in seconds is the poll rate in ms divided by 1000, plus
                            // 1; for example 2500 ms gives 2 + 1 = 3. A subscriber with no last
                            // query time (no static time source, or a database reset) starts from
                            // MinValue, which GetCurrentSubscriptionData caps to the last 5 minutes.
                            DateTime lastTimestamp = GetCurrentSubscriptionData(subscriber, subscriptionTimeSources,
                                staticSubscriptionLastQueryTime.TryGetValue(subscriber.Id, out DateTime lastQueryTime) ? lastQueryTime : DateTime.MinValue, 5, subscriptionPoller.PollRate / 1000 + 1, DataRetrievalAlgorithm.PlotValues);

                            // if we are still the newest data on static, update last timestamp
                            if (!staticSubscriptionLastQueryTime.TryGetValue(subscriber.Id, out DateTime currentTs))
                            {
                                // A first result is stored as it is. After that the time only
                                // moves forward: with 10:00:05 stored and 10:00:03 returned,
                                // 10:00:05 is kept.
                                staticSubscriptionLastQueryTime[subscriber.Id] = lastTimestamp;
                            }
                            else if (lastTimestamp > currentTs)
                            {
                                staticSubscriptionLastQueryTime[subscriber.Id] = lastTimestamp;
                            }
                        });
                }

                foreach (DataSourceSubscriptionInfo subscriber in dynamicSubscriberList)
                {
                    dynamicDataRequestSchedulerService.Add(subscriber.Id,
                        () =>
                        {
                            // Dynamic polling asks for 20 samples with Recorded, against 5 with
                            // PlotValues for static, and stores whatever timestamp comes back;
                            // a missing last query time starts from MinValue, capped to 20 minutes.
                            dynamicSubscriptionLastQueryTime[subscriber.Id] = GetCurrentSubscriptionData(subscriber, subscriptionTimeSources,
                                dynamicSubscriptionLastQueryTime.TryGetValue(subscriber.Id, out DateTime lastQueryTime) ? lastQueryTime : DateTime.MinValue, 20, subscriptionPoller.PollRate / 1000 + 1, DataRetrievalAlgorithm.Recorded);
                        });
                }
            }
            catch (Exception e)
            {
                // A failure anywhere in the pass is logged and not rethrown, so it does not reach
                // the poller.
                e.Log("RemoteStaticDataSource::CheckForUpdates Failed");
            }
        }
    }
}
