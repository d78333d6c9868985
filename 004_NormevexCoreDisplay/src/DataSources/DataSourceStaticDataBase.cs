using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.DataSources
{
	public class DataSourceStaticDataBase : DataSourceBase
	{
		protected readonly IDictionary<Guid, StaticDataCollectionItem> HasHistoricalDataBeenCollectedMap;

		protected readonly DataSourceExpressionEvaluator Evaluator = new DataSourceExpressionEvaluator();

		private readonly ITransientDetection transientDetection;

		private readonly TimeSpan minimumNonTransientDuration = new TimeSpan(0, 1, 0);

		public int SampleCountInTransient { get; set; }
		public int SampleCountNotInTransient { get; set; }
		public int SampleCountNotInTransientMinimum { get; set; }
		public int TransientSampleCountMax { get; set; }
		public int TransientRegionCountMax { get; set; }

		protected DataSourceStaticDataBase(IProvider assetProvider, IProviderEvents assetProviderEvents,
			ICollectionRangeService collectionRangeService, ITransientDetection transientDetectionService,
			IEnumerable<IBufferedDataRetrieval> bufferedDataSources, IReferenceDataService referenceDataService,
			IEventDataService eventDataService, string name, IDataTime dataTime = null)
			: base(assetProvider, assetProviderEvents, collectionRangeService, bufferedDataSources,
				referenceDataService, eventDataService, name, dataTime, ScheduleType.Default)
		{
			transientDetection = transientDetectionService;
			HasHistoricalDataBeenCollectedMap = new Dictionary<Guid, StaticDataCollectionItem>();
		}

		protected virtual DataSourceSubscriptionInfo GetStaticDataSubscriptionInfo(DataSourceSubscriptionInfo subscriber,
			bool isRange, bool all)
		{
			return new DataSourceSubscriptionInfo(Guid.Empty, null, TimeSeriesType.NonTimeSeries, 0, 0);
		}

		public override void GetDataForSubscriber(DataSourceSubscriptionInfo subscriptionInfo,
			IList<Tuple<ITimeService, TimeChanges>> timeSources)
		{
			try
			{
				var subscriber = GetStaticDataSubscriptionInfo(subscriptionInfo, false, true);
				if (subscriber.Elements.Count <= 0)
				{
					return;
				}
				var sampleCountMap = new Dictionary<CacheId, CollectionTimeAndCount>();
				lock (SubscribersLock)
				{
					StaticDataCollectionItem staticDataCollectionItem;
					if (!HasHistoricalDataBeenCollectedMap.TryGetValue(subscriber.Id, out staticDataCollectionItem) ||
					    staticDataCollectionItem == null)
					{
						// Every subscriber that has elements gets an entry before collection, and
						// UpdateSampleCount returns false for a subscriber that has no entry.
						HasHistoricalDataBeenCollectedMap[subscriber.Id] = new StaticDataCollectionItem();
					}
				}

				//Collect the new range
				var timeSeriesDataGroups = new ConcurrentQueue<IList<TimeSeriesData>>();
				ClearData(subscriber, timeSources);
				if (UpdateNeeded(subscriber, timeSources))
				{
					var isPlaybackMode = true;
					var ts = timeSources.FirstOrDefault(t => t.Item1.TimeSourceId == TimeSources.SampleInterval);
					if (ts?.Item1 != null)
					{
						// If the sample-interval source is absent, playback mode is assumed.
						isPlaybackMode = ts.Item1.GetTime(CacheId.Empty).Item3 != TimeSeriesMode.Running;
					}

					var algorithm = DataRetrievalAlgorithm.Interpolation;
					if (subscriber.Elements.Select(x => x.RelationshipTypeId).Any(DataReference.IsCompressorMapData))
					{
						algorithm = DataRetrievalAlgorithm.Recorded;
					}

					SubscriberData(timeSources, subscriber, sampleCountMap, timeSeriesDataGroups, algorithm,
						isPlaybackMode);
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to get data for subscriber");
			}
		}

		protected virtual IList<TimeSeriesData> UpdateElements(IList<CacheId> idList,
			IList<Tuple<ITimeService, TimeChanges>> timeSources, DataSourceSubscriptionInfo subscriberInfo, bool clearData)
		{
			return new List<TimeSeriesData>();
		}

		protected virtual IEnumerable<IList<TimeSeriesData>> UpdateElementsRange(IList<CacheId> idList,
			IList<Tuple<ITimeService, TimeChanges>> timeSources, DataSourceSubscriptionInfo subscriberInfo,
			IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, bool isPlaybackMode,
			DataRetrievalAlgorithm algorithm, bool clearData)
		{
			return new List<IList<TimeSeriesData>>();
		}

		protected IList<TimeSeriesData> SubscriberData(IList<Tuple<ITimeService, TimeChanges>> timeSources,
			DataSourceSubscriptionInfo subscribers, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap,
			ConcurrentQueue<IList<TimeSeriesData>> timeSeriesDataGroups, DataRetrievalAlgorithm algorithm,
			bool intervalUpdates)
		{
			var allItemsList = new List<TimeSeriesData>();
			var transient = false;
			if (transientDetection != null)
			{
				if (subscribers.Elements.Any(e => DataReference.IsTransient(e.RelationshipTypeId)))
				{
					var newInfo = subscribers.Clone();
					newInfo.Elements = subscribers.Elements.Where(e => !DataReference.IsManyEventReference(e.RelationshipTypeId))
						.ToList();
					transient = UpdateTransientElements(newInfo, timeSources, sampleCountMap, timeSeriesDataGroups);
				}
			}
			// If transient handling was not attempted or was cancelled, the full element list goes
			// through the normal path instead.
			if (!transient)
			{
				try
				{
					GetSubscriberData(timeSources, subscribers.Elements, subscribers, sampleCountMap, timeSeriesDataGroups,
						algorithm, intervalUpdates);
					foreach (var tsdList in timeSeriesDataGroups)
					{
						if (!subscribers.CancelToken.Token.IsCancellationRequested)
						{
							Evaluator.RunExpressions(subscribers.Elements, tsdList);
						}
					}
				}
				catch (OperationCanceledException oce)
				{
					Log.AtDebug("DataSourceStaticDataBase::SubscriberData cancelled::" + oce.Message);
				}
			}

			timeSeriesDataGroups.Each(tsdList =>
			{
				foreach (var tsd in tsdList)
				{
					// Groups from several sources for the same series are merged by Equals, so
					// each series appears once in the callback.
					var existingTsd = allItemsList.FirstOrDefault(item => item.Equals(tsd));
					if (existingTsd != null)
					{
						existingTsd.Points.Append(tsd.Points);
					}
					else
					{
						allItemsList.Append(tsd);
					}
				}
			});

			if (allItemsList.Count > 0 && !subscribers.CancelToken.IsCancellationRequested)
			{
				ITimeService timeService = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.SampleInterval)
					?.Item1;
				// Event data is added only when something was collected and the request is not
				// cancelled. EnqueueCallback turns the series to local time before it queues the
				// callback, so the conversion below leaves them as they are.
				allItemsList.Append(GetEventData(subscribers, timeService, false));
				EnqueueCallback(subscribers, allItemsList);

				lock (SubscribersLock)
				{
					StaticDataCollectionItem staticDataCollectionItem;
					if (HasHistoricalDataBeenCollectedMap.TryGetValue(subscribers.Id, out staticDataCollectionItem) &&
					    staticDataCollectionItem != null)
					{
						// Collection is marked done only after a callback was actually queued.
						staticDataCollectionItem.HasCollected = true;
					}
				}
			}

			allItemsList.Each(tsd => { tsd.ConvertToLocalTime(); });
			return allItemsList;
		}

		private void GetSubscriberData(IList<Tuple<ITimeService, TimeChanges>> timeSources, IList<CacheId> idList,
			DataSourceSubscriptionInfo subscriberInfo, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap,
			ConcurrentQueue<IList<TimeSeriesData>> timeSeriesData, DataRetrievalAlgorithm algorithm, bool intervalUpdates)
		{
			try
			{
				var singleValueElements = idList.Where(e => DataReference.IsSingleValueReference(e.RelationshipTypeId)).ToList();
				var valueElements = idList.Where(e => !DataReference.IsSingleValueReference(e.RelationshipTypeId)).ToList();
				if (valueElements.Count > 0)
				{
					foreach (var result in UpdateElementsRange(valueElements, timeSources, subscriberInfo, sampleCountMap, false,
						algorithm, true))
					{
						if (result.Count <= 0)
						{
							continue;
						}
						// In interval mode each range chunk is sent to the subscriber immediately,
						// with event data attached, instead of waiting in the shared queue.
						if (intervalUpdates)
						{
							var eventTimeService = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.SampleInterval)?.Item1;
							result.Append(GetEventData(subscriberInfo, eventTimeService, false));
							EnqueueCallback(subscriberInfo, result);
						}
						else
						{
							timeSeriesData.Enqueue(result);
						}
					}
				}
				if (singleValueElements.Count > 0)
				{
					timeSeriesData.Enqueue(UpdateElements(singleValueElements, timeSources, subscriberInfo, true));
				}
			}
			catch (Exception ex)
			{
				// On failure, every requested id gets a single zero point at the current time
				// flagged 64u, so that subscribers still receive one entry for each id.
				idList.Each(id =>
				{
					timeSeriesData.Enqueue(
						new List<TimeSeriesData>
						{
							new TimeSeriesData(id, Range<DateTime>.Create(DateTime.Now, DateTime.Now), DateTime.Now)
							{
								Points = new List<NormevexValue> {new NormevexValue(DateTime.Now, 0d, 64u)}
							}
						});
				});
				ex.Log("DataSourceStaticDataBase::GetSubscriberData");
			}
		}

		private bool UpdateTransientElements(DataSourceSubscriptionInfo subscribers,
			IList<Tuple<ITimeService, TimeChanges>> timeSources, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap,
			ConcurrentQueue<IList<TimeSeriesData>> timeSeriesData)
		{
			var transientSuccess = false;
			foreach (var timeSource in GetApplicableTransientTimeSources(timeSources))
			{
				// A time source owns only the elements whose RelationshipOrder equals that
				// source's id.
				var timeSourceElements = subscribers.Elements.Where(e => e.RelationshipOrder == (int) timeSource.Item1.TimeSourceId);
				var speeds = timeSourceElements.Where(e => e.RelationshipTypeId == DataReference.HasManySpeeds).ToList();
				if (speeds == null || speeds.Count <= 0)
				{
					//Speed is required for transient processing
					continue;
				}
				var timeStructure = timeSource.Item1.GetTime(CacheId.Empty);
				IList<Tuple<bool, DateTime, DateTime>> transientRanges = new List<Tuple<bool, DateTime, DateTime>>();
				IList<TimeSeriesData> speedTsdList = new List<TimeSeriesData>();
				try
				{
					speedTsdList = GetSpeedData(subscribers, timeSources, sampleCountMap, speeds, timeStructure);

					foreach (var speedTsd in speedTsdList)
					{
						var tol = 1f; //Default
						var obj = Provider.GetAttributeValue(Guid<IAsset>.FromRaw(speedTsd.Id), "Exception Deviation",
							Provider.GetServerTime());
						if (obj != null)
						{
							tol = Convert.ToSingle(obj);
						}
						// Speed is reduced to about 1024 points, with the asset's Exception
						// Deviation used as tolerance and 1 when that is unset. The speed series
						// with the most points then drives transient detection.
						speedTsd.Points = PlotValues.Select(speedTsd.Points, 1024, tol, false);
					}
				}
				catch (OperationCanceledException oce)
				{
					Log.AtDebug("DataSourceStaticDataBase::UpdateTransientElements cancelled::" + oce.Message);
				}
				var countOfPointsFromSpeedWithMostData = 0;
				TimeSeriesData tsdToUse = null;
				if (speedTsdList.Count > 0)
				{
					countOfPointsFromSpeedWithMostData = speedTsdList.Max(r => r.Points.Count);
					tsdToUse = speedTsdList.FirstOrDefault(r => r.Points.Count == countOfPointsFromSpeedWithMostData);
				}

				if (tsdToUse != null)
				{
					transientRanges = transientDetection.GetTransientRanges(tsdToUse.Points, 0);
				}
				if (transientRanges.Count > 0)
				{
					var transientRangesToQuery = GetTransientRegionsToQuery(transientRanges);
					var transientMeasurementCacheIds = timeSourceElements.Where(e => DataReference.IsTransient(e.RelationshipTypeId)).ToList();
					var transientRangeValues = new SortedList<DateTime, IDictionary<CacheId, IList<TimeSeriesData>>>();
					transientRangesToQuery.Each(region =>
					{
						IDictionary<CacheId, IList<TimeSeriesData>> measurementRanges =
							new Dictionary<CacheId, IList<TimeSeriesData>>();
						// Results are keyed by region start time, and SortedList keeps them in
						// time order so the points appended later come out chronological. This
						// requires region start times to be unique. A duplicate start makes the
						// later region replace the earlier one.
						transientRangeValues[region.Item2] = measurementRanges;
						transientMeasurementCacheIds.Each(meas =>
						{
							measurementRanges.Add(meas, new List<TimeSeriesData>());
						});
					});
					var inTransientSampleCount = SampleCountInTransient;
					var outTransientSampleCount = SampleCountNotInTransient;
					var numInTransient = transientRangesToQuery.Count(tr => tr.Item1);
					var numOutsideTransient = transientRangesToQuery.Count(tr => !tr.Item1);
					// With no transient region at all, every steady region is sampled at the
					// transient density instead.
					if (numInTransient == 0)
					{
						outTransientSampleCount = SampleCountInTransient;
					}
					// If the planned total of regions times samples exceeds
					// TransientSampleCountMax, steady regions drop to their minimum and transient
					// regions share what is left. For example, a max of 1000 with 4 steady regions
					// at 20 and 3 transient regions gives ceil((1000-80)/3) = 307. If
					// numInTransient is 0 the division gives infinity or NaN, and the cast to int
					// does not produce a usable count.
					if (TransientSampleCountMax <
					    numInTransient*inTransientSampleCount + numOutsideTransient*outTransientSampleCount)
					{
						outTransientSampleCount = SampleCountNotInTransientMinimum;
						inTransientSampleCount = (int) Math.Ceiling(
							(TransientSampleCountMax - numOutsideTransient*outTransientSampleCount)/(double) numInTransient);
					}

					Log.It(LogAt.Debug, string.Format("Getting values for {0} transient regions.", transientRangesToQuery.Count), () =>
					{
						// Regions are fetched through RunForEach, and each region writes only into
						// its own dictionary under a lock. Region order is restored afterwards
						// through the sorted keys.
						transientRangesToQuery.RunForEach(transientRange =>
						{
							var transientSubscriber = GetStaticDataSubscriptionInfo(subscribers, true, false);
							GetDataForRegion(sampleCountMap, transientMeasurementCacheIds, transientRangeValues, inTransientSampleCount,
								outTransientSampleCount, transientSubscriber, transientRange, timeSource.Item1.TimeSourceId);
						});
					});

					foreach (var meas in transientMeasurementCacheIds)
					{
						var points = new List<NormevexValue>();
						var tsd = new TimeSeriesData(meas, timeStructure.Item2, timeStructure.Item1) {ClearData = true};

						var tol = 1f; //Default
						var obj = Provider.GetAttributeValue(Guid<IAsset>.FromRaw(meas.Id), "Exception Deviation",
							Provider.GetServerTime());
						if (obj != null)
						{
							tol = Convert.ToSingle(obj);
						}

						foreach (var transientRange in transientRangeValues)
						{
							IList<NormevexValue> transientRangePoints = new List<NormevexValue>();
							foreach (var transientMeasSegment in transientRange.Value[meas])
							{
								transientRangePoints.Append(transientMeasSegment.Points);
							}
							// The sample density is looked up in the detector's original ranges by
							// start time. A merged region starts at an original transient start.
							// If no match is found, the default tuple is null and reading Item1
							// throws.
							var isInTransientRegion =
								transientRanges.FirstOrDefault(tr => tr.Item2 == transientRange.Key);
							int numSamples = inTransientSampleCount;
							if (!isInTransientRegion.Item1)
							{
								numSamples = outTransientSampleCount;
							}
							points.Append(PlotValues.Select(transientRangePoints, numSamples, tol, false));
						}
						tsd.Points = points;
						// The reduced measurement series are added to the speed list, so the
						// speeds are delivered together with them in one group.
						speedTsdList.Add(tsd);
					}
					timeSeriesData.Enqueue(speedTsdList);
				}
			}
			// Non-transient measurements are still collected normally. The method reports success
			// only if this step is not cancelled, even when no transient ranges were found.
			try
			{
				var normalMeasurementCacheIds =
					subscribers.Elements.Where(
						e =>
							!DataReference.IsTransient(e.RelationshipTypeId) &&
							e.RelationshipTypeId != DataReference.HasManySpeeds).ToList();
				GetSubscriberData(timeSources, normalMeasurementCacheIds, subscribers, sampleCountMap, timeSeriesData,
					DataRetrievalAlgorithm.Interpolation, false);
				transientSuccess = true;
			}
			catch (OperationCanceledException oce)
			{
				Log.AtDebug("DataSourceStaticDataBase::UpdateTransientElements cancelled::" + oce.Message);
			}
			return transientSuccess;
		}

		private IList<Tuple<bool, DateTime, DateTime>> GetTransientRegionsToQuery(
			IList<Tuple<bool, DateTime, DateTime>> transientRanges)
		{
			IList<Tuple<bool, DateTime, DateTime>> transientRangesToQuery = new List<Tuple<bool, DateTime, DateTime>>();
			// When more regions came back than TransientRegionCountMax, only the longest steady
			// regions are kept and every run of regions between two kept ones is folded into one
			// region marked transient. This bounds the number of region queries to roughly the
			// kept steady regions plus the merged runs between them.
			if (transientRanges.Count > TransientRegionCountMax)
			{
				IList<double> lengthOfNonTransientRegions = new List<double>();
				for (var i = 0; i < transientRanges.Count; i++)
				{
					var regionLength = transientRanges[i].Item1 ? 0 : (transientRanges[i].Item3 - transientRanges[i].Item2).TotalSeconds;
					lengthOfNonTransientRegions.Add(regionLength);
				}
				var orderedRegionLengths = lengthOfNonTransientRegions.OrderByDescending(d => d).ToList();
				// The threshold is the length at rank TransientRegionCountMax/2 - 1, so with a max
				// of 20 the 10th longest steady length is used. Transient regions count as length
				// 0 here and are never kept by themselves. Ties at the threshold can keep more
				// than half. A max of 0 or 1 gives index -1 and throws.
				var transientRegionLimit = (TransientRegionCountMax/2) - 1;
				var lengthOfNonTransientThreshold = orderedRegionLengths[transientRegionLimit];
				var nonTransientRegionsUsed = new List<int>();
				for (var i = 0; i < lengthOfNonTransientRegions.Count; i++)
				{
					if (lengthOfNonTransientRegions[i] >= lengthOfNonTransientThreshold)
					{
						nonTransientRegionsUsed.Add(i);
					}
				}
				var j = 0;
				var currentIndex = -1;
				var endingIndex = -1;
				for (; j < transientRanges.Count; j++)
				{
					if (nonTransientRegionsUsed.Contains(j))
					{
						// currentIndex != endingIndex means at least one region lies between the
						// last kept region and this one, and that span is emitted as a single
						// transient region. For example, with regions 0..5 and 1 and 4 kept, the
						// output is 0, 1, merged 2-3, 4, merged 5.
						if (currentIndex != endingIndex)
						{
							transientRangesToQuery.Add(Tuple.Create(true, transientRanges[currentIndex + 1].Item2,
								transientRanges[endingIndex].Item3));
						}
						transientRangesToQuery.Add(transientRanges[j]);
						currentIndex = j;
					}
					endingIndex = j;
				}
				if (currentIndex != endingIndex)
				{
					transientRangesToQuery.Add(Tuple.Create(true, transientRanges[currentIndex + 1].Item2,
						transientRanges[endingIndex].Item3));
				}
			}
			else
			{
				foreach (var transientRange in transientRanges)
				{
					if (transientRange.Item1)
					{
						// Consecutive transient regions are joined into one by extending the
						// previous end time, so adjacent transient periods cost a single query.
						if (transientRangesToQuery.Count > 0 && transientRangesToQuery[transientRangesToQuery.Count - 1].Item1)
						{
							var tempTransientRange = Tuple.Create(transientRangesToQuery[transientRangesToQuery.Count - 1].Item1,
								transientRangesToQuery[transientRangesToQuery.Count - 1].Item2, transientRange.Item3);
							transientRangesToQuery.RemoveAt(transientRangesToQuery.Count - 1);
							transientRangesToQuery.Add(tempTransientRange);
						}
						else
						{
							transientRangesToQuery.Add(transientRange);
						}
					}
					else if (transientRange.Item3 - transientRange.Item2 > minimumNonTransientDuration)
					{
						transientRangesToQuery.Add(transientRange);
					}
				}
			}
			return transientRangesToQuery;
		}

		private IList<TimeSeriesData> GetSpeedData(DataSourceSubscriptionInfo subscribers,
			IList<Tuple<ITimeService, TimeChanges>> timeSources, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap,
			IList<CacheId> speedCacheIdList, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> timeStructure)
		{
			IList<TimeSeriesData> timeSeriesDatas = new List<TimeSeriesData>();
			IList<CacheId> nonCachedSpeedCacheIdList = new List<CacheId>();
			foreach (var speedCacheId in speedCacheIdList)
			{
				var cachedData = GetCachedMeasurementRange(timeStructure.Item2, speedCacheId);
				if (cachedData == null || !cachedData.Any(tsd => tsd.Points.Count > 0))
				{
					nonCachedSpeedCacheIdList.Add(speedCacheId);
					continue;
				}
				timeSeriesDatas.Append(cachedData);
			}
			foreach (var speedTsdList in UpdateElementsRange(nonCachedSpeedCacheIdList, timeSources, subscribers, sampleCountMap,
				false, DataRetrievalAlgorithm.Interpolation, true).ToList())
			{
				foreach (var speedTsd in speedTsdList)
				{
					// TimeSeriesData's == calls Equals, so a later chunk of the same series joins the
					// one already listed.
					var existingSpeedTsd = timeSeriesDatas.FirstOrDefault(tsd => tsd == speedTsd);
					if (existingSpeedTsd != null)
					{
						existingSpeedTsd.Points.Append(speedTsd.Points);
					}
					else
					{
						timeSeriesDatas.Add(speedTsd);
					}
				}
			}
			// Speed data is cached only when the request was not cancelled, so that partial
			// results are not cached. Each id caches a clone so that later Append calls on the
			// returned lists do not change the cache.
			if (!subscribers.CancelToken.IsCancellationRequested)
			{
				foreach (var speedId in nonCachedSpeedCacheIdList)
				{
					DataCache.Add("Id", speedId,
						r =>
							CloneTimeSeriesDataList(timeSeriesDatas.Where(tsd => speedId.IsSameId(tsd)).ToList()));
				}
			}
			return timeSeriesDatas;
		}

		private IList<Tuple<ITimeService, TimeChanges>> GetApplicableTransientTimeSources(
			IList<Tuple<ITimeService, TimeChanges>> timeSources)
		{
			return
				timeSources.Where(
						ts => ts.Item1.TimeSourceId == TimeSources.BestFitMaintenance || ts.Item1.TimeSourceId == TimeSources.SampleInterval)
					.ToList();
		}

		private void GetDataForRegion(IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap,
			IList<CacheId> transientMeasurementCacheIds,
			SortedList<DateTime, IDictionary<CacheId, IList<TimeSeriesData>>> transientRangeValues, int inTransientSampleCount,
			int outTransientSampleCount, DataSourceSubscriptionInfo transientSubscriber,
			Tuple<bool, DateTime, DateTime> transientRange, TimeSources timeSource = TimeSources.SampleInterval)
		{
			using (
				var ttime =
					new TimeAndModeService(timeSource, Provider, ProviderEvents, null, null, null,
						"TempUserTimeService"))
			{
				ttime.SetTimeAndMode(transientRange.Item2, Range<DateTime>.Create(transientRange.Item2, transientRange.Item3), TimeSeriesMode.Historical);
				transientSubscriber.SampleCount = transientRange.Item1 ? inTransientSampleCount : outTransientSampleCount;
				try
				{
					var data = UpdateElementsRange(transientMeasurementCacheIds, new List<Tuple<ITimeService, TimeChanges>>
					{
						Tuple.Create<ITimeService, TimeChanges>(ttime, TimeChanges.TimeRangeHasChanged)
					},
						transientSubscriber, sampleCountMap, false, DataRetrievalAlgorithm.Interpolation, false);

					var rangeDictionary = transientRangeValues[transientRange.Item2];
					lock (rangeDictionary)
					{
						foreach (var transientValues in data)
						{
							transientValues.Each(tsd => { rangeDictionary[tsd.GetId()].Add(tsd); });
						}
					}
				}
				catch (OperationCanceledException oce)
				{
					Log.AtDebug("DataSourceStaticDataBase::UpdateTransientElements cancelled::" + oce.Message);
				}
			}
		}

		protected override bool UpdateSampleCount(DataSourceSubscriptionInfo subscriber, CacheId key,
			CollectionTimeAndCount sampleCountAndTime, IList<NormevexValue> dataToUpdate)
		{
			StaticDataCollectionItem staticDataCollectionItem;
			if (subscriber == null || !HasHistoricalDataBeenCollectedMap.TryGetValue(subscriber.Id, out staticDataCollectionItem))
			{
				return false;
			}
			var cachedDataTrimmed = false;
			lock (SubscribersLock)
			{
				if (staticDataCollectionItem?.MeasurementCollectionInformation == null)
				{
					return false;
				}
				CollectionTimeAndCount timeAndCount;
				var lastCollectedTime = sampleCountAndTime.LastCollectedTime;
				int newCount;
				if (staticDataCollectionItem.MeasurementCollectionInformation.TryGetValue(key, out timeAndCount))
				{
					// Only points newer than the last recorded collection time add to the count,
					// so overlapping re-fetches are not counted twice.
					var pointsAdded = dataToUpdate.Count(d => d?.TimeValue > timeAndCount.LastCollectedTime);
					newCount = timeAndCount.CollectionCount + pointsAdded;
				}
				else
				{
					newCount = sampleCountAndTime.CollectionCount;
				}
				// Speeds and all non-best trajectories (RelationshipOrder other than 0) are reset
				// to a count of 0, so they never cause a refresh.
				if (key.RelationshipTypeId == DataReference.HasManySpeeds || key.RelationshipOrder != 0)
				{
					//Never trim speeds or anything other than the best trajectory
					newCount = 0;
				}
				// Once a series holds more than five times the subscriber's sample count, the
				// subscriber is refreshed and its collection state restarts from empty. The
				// current key is then written into the new item with a count of 0.
				if (newCount > subscriber.SampleCount*5)
				{
					Refresh(subscriber.Id);
					HasHistoricalDataBeenCollectedMap[subscriber.Id] = new StaticDataCollectionItem();
					cachedDataTrimmed = true;
					newCount = 0;
				}
				HasHistoricalDataBeenCollectedMap[subscriber.Id].MeasurementCollectionInformation[key] = new CollectionTimeAndCount
				{
					CollectionCount = newCount,
					LastCollectedTime = lastCollectedTime
				};
			}
			return cachedDataTrimmed;
		}
	}
}
