namespace Normevex.CoreDisplay.DataSources
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Threading;
    using Normevex.CoreDisplay.Services;

    /// <summary>
    /// Data source for remote data
    /// </summary>
    public class RemoteWaveformDataSource : FileWaveformDataSource
    {
        /// <summary>
        /// stores the remote provider print
        /// </summary>
        private readonly IProviderEvents remoteProviderEvents;

        /// <summary>
        /// gets the remote connector
        /// </summary>
        private readonly IRemoteConnector remoteConnector;

        /// <summary>
        /// stores the remote event provider
        /// </summary>
        private readonly IRemoteEvents remoteEvents;

        /// <summary>
        /// stores the poller
        /// </summary>
        private readonly IPoller subscriptionPoller;

        /// <summary>
        /// stores the list of subscribers
        /// </summary>
        private readonly IList<DataSourceSubscriptionInfo> subscriberList = new List<DataSourceSubscriptionInfo>();

        /// <summary>
        /// storesthe subscription time sources.
        /// </summary>
        private readonly IList<ITimeService> subscriptionTimeSources = new List<ITimeService>();

        /// <summary>
        /// The Scheduler used to trigger the periodic check for new data.
        /// </summary>
        private readonly SchedulerService dataRequestSchedulerService = new SchedulerService() { ScheduleType = ScheduleType.Drop };

        /// <summary>
        /// The Scheduler used to handle the subscribe and unsubscribe
        /// </summary>
        private readonly SchedulerService subscriptionSchedulerService = new SchedulerService() { ScheduleType = ScheduleType.Sequential };

        /// <summary>
        /// stores the last query timeto the remote server.
        /// </summary>
        private readonly IDictionary<Guid, DateTime> subscriptionLastQueryTime = new Dictionary<Guid, DateTime>();

        /// <summary>
        /// Initializes a new instance of the Remote Waveform Data Source
        /// </summary>
        /// <param name="provider">Local provider</param>
        /// <param name="providerEvents">Remote Provider Events</param>
        /// <param name="remoteConnector">Remote connection/prover.</param>
        /// <param name="remoteEvents">Remote Event Service</param>
        /// <param name="runningPoller">Poller to check for new data</param>
        /// <param name="dataTime">Data time snapshot of the data source</param>
        /// <param name="eventDataService">Event Data Service</param>
        /// <param name="name">name</param>
        public RemoteWaveformDataSource(IProvider provider, IProviderEvents providerEvents, IRemoteConnector remoteConnector, IRemoteEvents remoteEvents, IPoller runningPoller, IDataTime dataTime, IEventDataService eventDataService, string name = "") :
            base(provider, null, eventDataService, name, dataTime)
        {
            // The connector, remote events and provider events are required, while the poller may
            // be null; Start skips polling when it is absent.
            this.remoteConnector = remoteConnector ?? throw new ArgumentNullException("remoteConnector", "Did not provide remote connector");
            this.remoteEvents = remoteEvents ?? throw new ArgumentNullException("remoteEvents", "Did not provide remote events");

            this.remoteProviderEvents = providerEvents ?? throw new ArgumentNullException("providerEvents", "Did not provide provider events");
            // Stored as given, and CheckForUpdates divides its PollRate by 1000 when it builds
            // each data request; without a poller that rate counts as 0.
            this.subscriptionPoller = runningPoller;
        }

        /// <summary>
        /// starts the subscription service.
        /// </summary>
        public override void Start()
        {
            // When no poller is given, new data arrives only through HasDataEvent.
            this.subscriptionPoller?.Loop(this.CheckForUpdates);

            // A new-waveform notice from the server runs the same check as a poll tick.
            this.remoteEvents.HasDataEvent += this.remoteEvents_HasDataEvent;

            this.remoteProviderEvents.DatabaseClosedEvent += this.RemoteProviderEvents_DatabaseClosedEvent;
            this.remoteProviderEvents.DatabaseInitializedEvent += this.RemoteProviderEvents_DatabaseInitializedEvent;

            // Handlers and polling are set up before the base class starts.
            base.Start();
        }

        /// <summary>
        /// checks if there are any updates.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                // Only the current-time source decides whether live updates continue.
                var timeSourceChanged = this.subscriptionTimeSources.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.CurrentTime);
                if (timeSourceChanged != null)
                {
                    var timestampTuple = timeSourceChanged.GetTime(CacheId.Empty);
                    // Outside live mode, such as playback, every subscriber is queued for
                    // unsubscribe, but the request loop below still runs this pass over the list
                    // as it stands.
                    if (timestampTuple.Item3 != TimeSeriesMode.Running)
                    {
                        // UnsubscribeForData only queues work on the sequential scheduler, so the
                        // list is not changed during this enumeration.
                        this.subscriberList.Each(this.UnsubscribeForData);
                    }
                }

                foreach (DataSourceSubscriptionInfo subscriber in this.subscriberList)
                {
                    // The scheduler drops work while a request for the same subscriber id is still
                    // pending, so a slow server does not build up a backlog of duplicate queries.
                    this.dataRequestSchedulerService.Add(subscriber.Id, () =>
                    {
                        // The returned time becomes the start of the next query, so each poll asks
                        // only for data after the last one. With a poll rate of 5000 ms the window
                        // argument is 5000 / 1000 + 1 = 6; integer division means 999 ms gives 1.
                        // A subscriber with no entry in the dictionary (no current-time source, or
                        // a database reset) starts from MinValue, which GetCurrentSubscriptionData
                        // caps to the last 20 minutes.
                        this.subscriptionLastQueryTime[subscriber.Id] = this.GetCurrentSubscriptionData(subscriber, this.subscriptionTimeSources, this.subscriptionLastQueryTime.TryGetValue(subscriber.Id, out var lastQueryTime) ? lastQueryTime : DateTime.MinValue, 20, ((this.subscriptionPoller?.PollRate ?? 0) / 1000) + 1, DataRetrievalAlgorithm.Recorded);
                    });
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so that one bad pass does not stop later polls
                // or event handling.
                e.Log("RemoteWaveformDataSource::CheckForUpdates Failed", string.Empty);
            }
        }

        /// <summary>
        /// handles the database initialize event.
        /// </summary>
        private void RemoteProviderEvents_DatabaseInitializedEvent()
        {
            // The subscriber state belongs to the previous database, so it is discarded here as it
            // is on close.
            this.subscriberList.Clear();
            this.subscriptionLastQueryTime.Clear();
        }

        /// <summary>
        /// handles the databse close event.
        /// </summary>
        private void RemoteProviderEvents_DatabaseClosedEvent()
        {
            this.subscriberList.Clear();
            this.subscriptionLastQueryTime.Clear();
        }

        /// <summary>
        /// gets the correct data for each subscriber based on the time source chanegs.
        /// </summary>
        /// <param name="timeServiceChanges">time serice changes.</param>
        /// <param name="subscriber">  subscriber.</param>
        /// <param name="sampleCountMap">sample count map.</param>
        /// <param name="algorithm">retrieval algorithm.</param>
        /// <returns>list of time series data.</returns>
        protected override IList<TimeSeriesData> BaseSubscriberData(List<Tuple<ITimeService, TimeChanges>> timeServiceChanges, DataSourceSubscriptionInfo subscriber, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, DataRetrievalAlgorithm algorithm)
        {
            // Subscriber data is rebuilt from the time services alone; the change details and
            // sample-count map are not used here.
            return this.SubscriberData(timeServiceChanges.ConvertAll(tsc => tsc.Item1), subscriber, new List<NormevexValue>(), false);
        }

        /// <summary>
        /// handles the remote has data event.
        /// </summary>
        /// <param name="hasDataIndication">has data indication.</param>
        private void remoteEvents_HasDataEvent(RemoteHasData hasDataIndication)
        {
            this.CheckForUpdates();
        }

        /// <summary>
        /// gets if the data source if active.
        /// </summary>
        /// <returns>boolean indicator.</returns>
        public override bool IsActive()
        {
            // Active requires both the provider and a live data proxy, because every remote query
            // below needs the proxy.
            return this.Provider.IsActive() && this.remoteConnector.DataProxy != null;
        }

        /// <summary>
        /// Gets the data source value for the given cache id and query timestamp.
        /// </summary>
        /// <param name="id">cache id.</param>
        /// <param name="queryTimestamp">query timestamp.</param>
        /// <returns>normevex value.</returns>
        protected override NormevexValue GetStaticValue(CacheId id, DateTime queryTimestamp)
        {
            NormevexValue result = null;
            // With no proxy this returns null instead of throwing.
            if (this.remoteConnector.DataProxy != null)
            {
                result = GetStaticValueInner(id, queryTimestamp, this.remoteConnector.DataProxy);
            }

            return result;
        }

        /// <summary>
        /// Gets the static data source data for a given cache id and query time range.
        /// </summary>
        /// <param name="id">cache id.</param>
        /// <param name="queryTimeRange">query time range.</param>
        /// <param name="maxCount">maximum count of data.</param>
        /// <param name="cancelToken">cancel token source.</param>
        /// <returns>list of normevex values.</returns>
        protected override IList<NormevexValue> GetStaticData(CacheId id, Range<DateTime> queryTimeRange, int maxCount, CancellationTokenSource cancelToken)
        {
            var result = new List<NormevexValue>();
            if (this.remoteConnector.DataProxy == null)
            {
                return result;
            }

            var ids = new List<CacheId> { id };
            // The range is converted to UTC before the call, and the result is limited to maxCount
            // points.
            var values = this.remoteConnector.DataProxy.GetValues(CrashFileTypes.FastTrend, ids, queryTimeRange.Start.ToUniversalTime(), queryTimeRange.End.ToUniversalTime(), maxCount, DataRetrievalAlgorithm.PlotValues, cancelToken);
            // Only the first series is used, because exactly one id was requested.
            if (values != null && values.Count > 0)
            {
                var timeSeriesData = values.FirstOrDefault();
                if (timeSeriesData != null && timeSeriesData.Points.Count > 0)
                {
                    result.Append(timeSeriesData.Points);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the count of the waveforms from the given cache id and time source.
        /// </summary>
        /// <param name="id">cache id.</param>
        /// <param name="timeSource">time source.</param>
        /// <param name="cancelToken">cancel token.</param>
        /// <returns>count of data</returns>
        public override int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken)
        {
            var count = 0;

            // A missing proxy or time source gives a count of 0.
            if (this.remoteConnector.DataProxy != null && timeSource != null)
            {
                var times = timeSource.GetTime(id);

                // int.MaxValue lifts the cap, so every point in the time-source range is counted.
                var timeSeriesData = this.remoteConnector.DataProxy.GetValues(CrashFileTypes.FastTrend, new List<CacheId> { id }, times.Item2.Start.ToUniversalTime(), times.Item2.End.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.PlotValues, cancelToken).FirstOrDefault();
                if (timeSeriesData != null)
                {
                    count += timeSeriesData.Points.Count;
                }
            }

            return count;
        }

        /// <summary>
        /// gets the previous paired samples from the remote server.
        /// </summary>
        /// <param name="helpers">collection of waveform helpers.</param>
        /// <param name="previousWaveformQueryTime">the end time from the data request.</param>
        /// <returns>list of time series data.</returns>
        protected override IList<TimeSeriesData> GetPreviousPairedWaveformSamples(IList<WaveformDataHelper> helpers, DateTime previousWaveformQueryTime)
        {
            IList<TimeSeriesData> data = new List<TimeSeriesData>();

            if (this.remoteConnector.DataProxy != null)
            {
                data = DataSourcePreviousPairedWaveformSamples(helpers, previousWaveformQueryTime, this.remoteConnector.DataProxy);
            }

            return data;
        }

        /// <summary>
        /// Gets the previous waveform samples from the remote server.
        /// </summary>
        /// <param name="helper">WaveformDataHelper</param>
        /// <param name="previousWaveformQueryTime">end time from the data request</param>
        /// <returns>List of TimeSeriesData</returns>
        protected override IList<TimeSeriesData> GetPreviousWaveformSamples(WaveformDataHelper helper, DateTime previousWaveformQueryTime)
        {
            IList<TimeSeriesData> data = new List<TimeSeriesData>();

            if (this.remoteConnector.DataProxy != null)
            {
                data = DataSourcePreviousWaveformSamples(helper, previousWaveformQueryTime, this.remoteConnector.DataProxy);
            }

            return data;
        }

        /// <summary>
        /// Gets the next paired waveforms from the remote server.
        /// </summary>
        /// <param name="helpers">collection of waveform helpers.</param>
        /// <param name="numberOfWaveformsToQuery">number of waveforms to query.</param>
        /// <param name="queryStart">query start.</param>
        /// <param name="queryEnd">query end.</param>
        /// <returns>list of time series data.</returns>
        protected override IList<TimeSeriesData> GetNextPairedWaveformSamples(IList<WaveformDataHelper> helpers, int numberOfWaveformsToQuery, DateTime queryStart, DateTime queryEnd)
        {
            IList<TimeSeriesData> data = new List<TimeSeriesData>();

            if (this.remoteConnector.DataProxy != null)
            {
                data = DataSourceNextPairedWaveformSamples(helpers, numberOfWaveformsToQuery, queryStart, queryEnd, this.remoteConnector.DataProxy);
            }

            return data;
        }

        /// <summary>
        /// gets the next waveform sample from the remote server.
        /// </summary>
        /// <param name="helper">data helper.</param>
        /// <param name="numberOfWaveformsToQuery">number of waveform to query.</param>
        /// <param name="queryStart">query start time.</param>
        /// <param name="queryEnd">query end time.</param>
        /// <returns>time series data.</returns>
        protected override IList<TimeSeriesData> GetNextWaveformSamples(WaveformDataHelper helper, int numberOfWaveformsToQuery, DateTime queryStart, DateTime queryEnd)
        {
            IList<TimeSeriesData> data = new List<TimeSeriesData>();

            if (this.remoteConnector.DataProxy != null)
            {
                data = DataSourceNextWaveformSamples(helper, numberOfWaveformsToQuery, queryStart, queryEnd, this.remoteConnector.DataProxy);
            }

            return data;
        }

        /// <summary>
        /// subscribe for the up comming data.
        /// </summary>
        /// <param name="subscriptionInfo">subscription info.</param>
        /// <param name="timeSources">list of time services.</param>
        public override void SubscribeForData(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
        {
            // With no proxy the request is ignored and nothing is queued.
            if (this.remoteConnector.DataProxy != null)
            {
                var subscribers = this.GetWaveformSubscriptionInfo(subscriptionInfo, true, timeSources);
                // All subscribe and unsubscribe work shares the Guid.Empty key on a sequential
                // scheduler, so those operations run one at a time in the order they were called.
                this.subscriptionSchedulerService.Add(Guid.Empty, () => this.InternalSubscribe(subscriptionInfo, timeSources, subscribers));
            }
        }

        /// <summary>
        /// internal function for subscribe to trigger sequentially.
        /// </summary>
        /// <param name="subscriptionInfo">subscription info.</param>
        /// <param name="timeSources">time sources.</param>
        /// <param name="subscribers">subscribers.</param>
        private void InternalSubscribe(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources, DataSourceSubscriptionInfo subscribers)
        {
            // A subscription that fails the check or has no elements is removed instead of being
            // added.
            if (!IsOkToSubscribe(subscribers) || !subscribers.Elements.Any())
            {
                this.UnsubscribeForData(subscriptionInfo);
                return;
            }

            // Subscribers receive at most two samples per request.
            subscribers.MaxCount = 2;
            subscribers.CancelToken = new CancellationTokenSource();
            var timeService = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.CurrentTime);
            if (timeService != null)
            {
                var timestampTuple = timeService.Item1.GetTime(CacheId.Empty);
                // Seeds the first polling query at the start of the current-time range;
                // CheckForUpdates reads this entry later.
                this.subscriptionLastQueryTime[subscribers.Id] = timestampTuple.Item2.Start;
            }

            lock (this.SubscribersLock)
            {
                // A second subscription with the same id merges into the existing entry, adding
                // only elements it does not already have, so elements are never duplicated.
                var subscriberAlreadyExists = this.subscriberList.FirstOrDefault(s => s != null && s.Id == subscribers.Id);
                if (subscriberAlreadyExists != null)
                {
                    foreach (var el in subscribers.Elements.Where(el => subscriberAlreadyExists.Elements.All(exel => exel != el)))
                    {
                        subscriberAlreadyExists.Elements.Add(el);
                    }

                    foreach (var assEl in subscribers.AssociatedElements.Where(assEl => subscriberAlreadyExists.AssociatedElements.All(exAssel => exAssel != assEl)))
                    {
                        subscriberAlreadyExists.AssociatedElements.Add(assEl);
                    }
                }
                else
                {
                    this.subscriberList.Add(subscribers);
                }

                var subscription = new RemoteHasData()
                {
                    IdList = subscribers.Elements.Where(el => el.RelationshipOrder == 0).ToList().ConvertAll(cid => cid.Id)
                };
                // The server call is made while the lock is held, so it runs in step with list
                // updates under the same lock.
                this.remoteConnector.ConnectionInterface.Get().SubscribeForWaveforms(subscription);

                timeSources.Each(ts =>
                {
                    // Time sources are kept once per TimeSourceId, and the first one registered
                    // with an id is the one kept.
                    if (this.subscriptionTimeSources.All(sts => sts.TimeSourceId != ts.Item1.TimeSourceId))
                    {
                        this.subscriptionTimeSources.Add(ts.Item1);
                    }
                });
            }
        }

        /// <summary>
        /// unsubscribe the subcriber.
        /// </summary>
        /// <param name="subscriptionInfo">subscriber info.</param>
        public override void UnsubscribeForData(DataSourceSubscriptionInfo subscriptionInfo)
        {
            // The existing entry is looked up when the queued work runs, so a subscription queued
            // before this request is found.
            this.subscriptionSchedulerService.Add(Guid.Empty, () => this.InternalUnsubscribe(subscriptionInfo, this.subscriberList.FirstOrDefault(s => s != null && s.Id == subscriptionInfo.Id)));
        }

        /// <summary>
        /// internal function for unsubscribe to trigger sequentially.
        /// </summary>
        /// <param name="subscriptionInfo">subscription info.</param>
        /// <param name="existingSubscriber">current subscriber without elements.</param>
        private void InternalUnsubscribe(DataSourceSubscriptionInfo subscriptionInfo, DataSourceSubscriptionInfo existingSubscriber)
        {
            if (existingSubscriber == null)
            {
                return;
            }

            // Only elements the subscriber actually holds are removed and sent to the server;
            // unknown elements are ignored.
            var elementsToUnsubscribe = subscriptionInfo.Elements.Where(el => existingSubscriber.Elements.Any(exel => exel == el)).ToList();
            foreach (var el in elementsToUnsubscribe)
            {
                lock (this.SubscribersLock)
                {
                    existingSubscriber.Elements.Remove(el);
                }
            }

            foreach (var assEl in subscriptionInfo.AssociatedElements.Where(assEl => existingSubscriber.AssociatedElements.Any(exAssel => exAssel == assEl)).ToList())
            {
                lock (this.SubscribersLock)
                {
                    existingSubscriber.AssociatedElements.Remove(assEl);
                }
            }

            var subscription = new RemoteHasData()
            {
                IdList = elementsToUnsubscribe.Where(el => el.RelationshipOrder == 0).ToList().ConvertAll(cid => cid.Id)
            };

            this.remoteConnector.ConnectionInterface.Get().UnsubscribeForWaveforms(subscription);

            // An entry stays while any element is left, and its last query time is dropped
            // together with it.
            if (existingSubscriber.Elements.Count == 0)
            {
                lock (this.SubscribersLock)
                {
                    this.subscriberList.Remove(existingSubscriber);
                    this.subscriptionLastQueryTime.Remove(existingSubscriber.Id);
                }
            }
        }
    }
}
