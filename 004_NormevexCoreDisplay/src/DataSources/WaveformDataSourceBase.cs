/*
 * Turns a subscriber's waveform elements into batches of time-series data and delivers each batch
 * through EnqueueCallback. GetDataForSubscriber narrows the subscription and may force a single
 * timestamp, then SubscriberData hands off to GetWaveformsForValidRegion. That method splits
 * elements by time source and, for each collecting region, builds a WaveformRegion plus one
 * WaveformDataHelper per element. It then drains lazy enumerators that call GetNextData
 * repeatedly. Helpers and regions carry state between calls: SentWaveformCount, CurrentIndex,
 * AllWaveformSamples and AssociatedValues. Derived classes supply timestamps, samples, units and
 * subscription filtering through the abstract members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.DataSources
{
	public abstract partial class WaveformDataSourceBase : DataSourceBase
	{
		/// <summary>
		/// When region.TimestampIndexInterval exceeds this value, GetWaveforms issues one query per
		/// chosen waveform instead of reading contiguously and thinning afterwards; an interval of
		/// 6 takes the per-query path, 5 the contiguous one.
		/// </summary>
		private const int WaveformIntervalThreshold = 5;

		private const int NumberOfWaveformsNeededForOverlapping = 6;

		/// <summary>
		/// Caps WaveformRegion.MaxWaveformsBeforeSending for multi-waveform regions, so a
		/// subscriber with MaxCount 50 gets per-query batches of at most 20 waveforms;
		/// single-waveform regions use 1.
		/// </summary>
		private const int MaximumNumberOfWaveformsToSendAtOnce = 20;

		/// <summary>
		/// Upper bound on the spectrum-based query size when a reference is present; e.g. 4000
		/// lines give 10240 samples, which a data length of 16384 leaves as 10240 and this cap
		/// trims to 8192.
		/// </summary>
		private const int MaximumSizeForMultipleWaveformQuery = 8192;

		/// <summary>
		/// Window, in either direction, within which a phase trigger opening the forward samples is
		/// taken as the waveform start by FindPhaseTriggerToStartWaveform through IsInTolerance.
		/// </summary>
		public const int ToleranceForForwardSeekingWaveformInMs = 500;

		/// <summary>
		/// Copied into every WaveformDataHelper built by GetWaveformRegionInformation; this class
		/// does not read it otherwise.
		/// </summary>
		public float ContinuousWaveformSampleDeltaPercentTolerance { get; set; }

		/// <summary>
		/// Target number of waveforms per region; when timestamps times waveforms-per-data-length
		/// fall short of it, the shortfall becomes the overlap fraction. The subscriber's MaxCount
		/// clamps it before use.
		/// </summary>
		public int OverlapThreshold { get; set; }

		/// <summary>
		/// Ceiling, in percent, on the overlap derived from OverlapThreshold; at 100 any computed
		/// fraction is allowed.
		/// </summary>
		public int MaxOverlapThreshold { get; set; }

		/// <summary>
		/// Holds the results of the lookup delegate in GetPrimaryMeasurement, keyed by the raw
		/// waveform id; the key selector passes the id through unchanged.
		/// </summary>
		private readonly Cache<Guid<IAsset>, System.Guid, System.Guid> waveformToMeasurementCache = new Cache<Guid<IAsset>, System.Guid, System.Guid>((id, des) => id, 1000, true);

		/// <summary>
		/// Provider and Name are assigned here as well as in the base call. Both overlap settings
		/// start at 100, so by default only the shortfall formula in GetWaveformRegionInformation
		/// limits overlap.
		/// </summary>
		public WaveformDataSourceBase(IProvider assetProvider, ICollectionRangeService collectionRangeService, IEnumerable<IBufferedDataRetrieval> bufferedDataSources, IEventDataService eventDataService, string name = "", IDataTime dataTime = null)
			: base(assetProvider, null, collectionRangeService, bufferedDataSources, null, eventDataService, name, dataTime)
		{
			Provider = assetProvider;
			Name = name;
			OverlapThreshold = 100;
			MaxOverlapThreshold = 100;
		}

		/// <summary>
		/// Wraps the helper's chosen waveform for dataTimestamp as the first series, then appends
		/// one series per associated value. ProcessSingleWaveform relies on index 0 being the
		/// waveform itself when it checks its timestamp against the collecting ranges.
		/// </summary>
		private IList<TimeSeriesData> GetBestWaveform(
			Range<DateTime> queryTimeRange,
			DateTime queryTimestamp,
			DateTime dataTimestamp,
			WaveformDataHelper waveformHelper)
		{
			IList<TimeSeriesData> results = new List<TimeSeriesData>
			{
				new TimeSeriesData(waveformHelper.Id, queryTimeRange, queryTimestamp)
				{
					Points = waveformHelper.PickBestWaveform(dataTimestamp)
				}
			};
			// Only the waveform series is converted here; associated points are converted one by
			// one below as they are copied, keeping value, status and phase-trigger flag.
			results[0].ConvertToLocalTime();
			foreach (KeyValuePair<CacheId, List<NormevexValue>> associatedValue in waveformHelper.AssociatedValues)
			{
				List<NormevexValue> associatedPoints = (from v in associatedValue.Value
					select new NormevexValue(v.TimeValue.ToLocalTime(), v.DataValue, v.Status, v.IsPhaseTrigger)).ToList();
				results.Add(new TimeSeriesData(associatedValue.Key, queryTimeRange, queryTimestamp)
				{
					ClearData = false,
					DataType = TimeSeriesType.Waveform,
					Points = associatedPoints
				});
			}
			return results;
		}

		/// <summary>
		/// Returns without work when no relevant time change occurred or nothing is subscribed;
		/// otherwise clears old data and runs SubscriberData. Its return value is ignored because
		/// each batch is already delivered through EnqueueCallback.
		/// </summary>
		public override void GetDataForSubscriber(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
		{
			DataSourceSubscriptionInfo waveformSubscriptionInfo = GetWaveformSubscriptionInfo(subscriptionInfo, false, timeSources);
			if (!DataSourceBase.UpdateNeeded(waveformSubscriptionInfo, timeSources) || (waveformSubscriptionInfo.Elements.Count <= 0 && waveformSubscriptionInfo.AssociatedElements.Count <= 0))
			{
				return;
			}
			ClearData(waveformSubscriptionInfo, timeSources);
			List<ITimeService> timeServices = timeSources.ToList().ConvertAll(ts => ts.Item1);
			IList<NormevexValue> utcForceTimestamps = null;
			ITimeService absoluteTimeService = timeServices.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Absolute);
			if (absoluteTimeService != null)
			{
				Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time = absoluteTimeService.GetTime(CacheId.Empty);
				// In Static absolute mode with any single-value element, the absolute timestamp
				// becomes the only sample time. GetWaveformRegionInformation then uses it instead
				// of querying timestamps and turns overlap off.
				if (time.Item3 == TimeSeriesMode.Static && waveformSubscriptionInfo.Elements.Any(d => DataReference.IsSingleValueReference(d.RelationshipTypeId)))
				{
					utcForceTimestamps = new List<NormevexValue>
					{
						new NormevexValue(time.Item1.ToUniversalTime(), 0.0, 2u)
					};
				}
			}
			SubscriberData(timeServices, waveformSubscriptionInfo, utcForceTimestamps, false);
		}

		/// <summary>
		/// Collects every batch produced for the subscriber. Cancellation is logged, and batches
		/// gathered before it are still returned; other exceptions propagate. All results are
		/// converted to local time before returning.
		/// </summary>
		public IList<TimeSeriesData> SubscriberData(IList<ITimeService> timeSources, DataSourceSubscriptionInfo subscriber, IList<NormevexValue> utcForceTimestamps, bool isRawWaveform)
		{
			List<TimeSeriesData> allResult = new List<TimeSeriesData>();
			try
			{
				GetWaveformsForValidRegion(timeSources, subscriber, utcForceTimestamps, isRawWaveform, allResult);
			}
			catch (OperationCanceledException ex)
			{
				Log.AtDebug("WaveformDataSourceBase::SubscriberData cancelled::" + ex.Message);
			}
			Log.AtDebug($"WaveformDataSourceBase::SubscriberData got {allResult.Count} results");
			allResult.Each(delegate(TimeSeriesData tsd)
			{
				tsd.ConvertToLocalTime();
			});
			return allResult;
		}

		/// <summary>
		/// Subscriptions with a non-single-value element are limited to the collecting ranges of
		/// the first element's asset. Empty subscriptions, or ones holding only single-value
		/// elements, keep the requested range as one region.
		/// </summary>
		private IList<Range<DateTime>> GetValidCollectionRegions(DataSourceSubscriptionInfo localSubscriber, Range<DateTime> range)
		{
			IList<Range<DateTime>> collectingRanges = new List<Range<DateTime>> { range };
			if (localSubscriber.Elements.Count > 0 && !localSubscriber.Elements.All(r => DataReference.IsSingleValueReference(r.RelationshipTypeId)))
			{
				Guid<IAsset> asset = Guid<IAsset>.FromRaw(localSubscriber.Elements[0].Id);
				collectingRanges = GetCollectingRanges(range, in asset);
			}
			return collectingRanges;
		}

		/// <summary>
		/// Elements are routed to a time source by RelationshipOrder, compared with the numeric
		/// TimeSources id. Matching Elements, AssociatedElements and OtherElements are merged into
		/// one Elements list and re-filtered with both time-change flags set. Null comes back when
		/// no primary element matches, even if associated ones do.
		/// </summary>
		private DataSourceSubscriptionInfo GetLocalSubscriber(DataSourceSubscriptionInfo baseSubscriber, ITimeService specificTimesource)
		{
			DataSourceSubscriptionInfo localSubscriber = null;
			if (baseSubscriber.Elements.Any(e => e.RelationshipOrder == (int)specificTimesource.TimeSourceId))
			{
				localSubscriber = GetWaveformSubscriptionInfo(new DataSourceSubscriptionInfo(baseSubscriber.Id, baseSubscriber.Callback, baseSubscriber.Type, baseSubscriber.SampleCount, baseSubscriber.MaxCount)
				{
					Elements = baseSubscriber.Elements.Where(e => e.RelationshipOrder == (int)specificTimesource.TimeSourceId).ToList()
						.Append(baseSubscriber.AssociatedElements.Where(e => e.RelationshipOrder == (int)specificTimesource.TimeSourceId)).ToList()
						.Append(baseSubscriber.OtherElements.Where(e => e.RelationshipOrder == (int)specificTimesource.TimeSourceId)).ToList(),
					CancelToken = baseSubscriber.CancelToken
				}, true, new List<Tuple<ITimeService, TimeChanges>> { Tuple.Create<ITimeService, TimeChanges>(specificTimesource, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged) });
			}
			return localSubscriber;
		}

		/// <summary>
		/// Builds one lazy enumerator per relative time source and one per absolute collecting
		/// region, then drains them in lockstep so each callback batch mixes absolute and relative
		/// waveforms. timeSources must contain an absolute source, since First throws otherwise.
		/// </summary>
		private void GetWaveformsForValidRegion(IList<ITimeService> timeSources, DataSourceSubscriptionInfo subscriber, IList<NormevexValue> forceTimestamps, bool isRawWaveform, IList<TimeSeriesData> allResult)
		{
			List<IEnumerator<IList<TimeSeriesData>>> relativeEnumerators = new List<IEnumerator<IList<TimeSeriesData>>>();
			// hasReference also turns true once any relative source has elements; it selects the
			// reference-capped sizes in GetOverlapWaveformQuerySize.
			bool hasReference = subscriber.Elements.Any(x => DataReference.IsManyWaveformReference(x.RelationshipTypeId));
			foreach (ITimeService relativeTimeService in timeSources.Where(ts => ts.TimeSourceId != TimeSources.Absolute))
			{
				DataSourceSubscriptionInfo relativeSubscriber = GetLocalSubscriber(subscriber, relativeTimeService);
				if (relativeSubscriber != null)
				{
					hasReference = true;
					Tuple<DateTime, Range<DateTime>, TimeSeriesMode> relativeTime = relativeTimeService.GetTime(CacheId.Empty);
					List<WaveformDataHelper> waveformHelperList;
					// An empty, non-null forced list makes the timestamps resolve to that empty
					// list, so no timestamp query runs and percentOverlap stays 0 for relative
					// sources.
					WaveformRegion region = GetWaveformRegionInformation(relativeTime.Item2, relativeTime.Item1, relativeSubscriber, new List<NormevexValue>(), isRawWaveform, hasReference, out waveformHelperList);
					relativeEnumerators.Append(GetDataEnumeration(relativeTime.Item1, relativeTime.Item2, waveformHelperList, region, relativeSubscriber, isRawWaveform).GetEnumerator());
				}
			}
			List<IEnumerator<IList<TimeSeriesData>>> absoluteEnumerators = new List<IEnumerator<IList<TimeSeriesData>>>();
			ITimeService absoluteTimeService = timeSources.First(ts => ts.TimeSourceId == TimeSources.Absolute);
			DataSourceSubscriptionInfo absoluteSubscriber;
			if ((absoluteSubscriber = GetLocalSubscriber(subscriber, absoluteTimeService)) != null)
			{
				Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time = absoluteTimeService.GetTime(absoluteSubscriber.Elements.FirstOrDefault());
				IList<Range<DateTime>> validCollectionRegions = GetValidCollectionRegions(absoluteSubscriber, time.Item2);
				Tuple<DateTime, IList<Range<DateTime>>> timeAndRegions = Tuple.Create<DateTime, IList<Range<DateTime>>>(time.Item1, validCollectionRegions);
				int count = validCollectionRegions.Count;
				for (int index = 0; index < count; index++)
				{
					Range<DateTime> range = GetRange(index, timeAndRegions.Item2);
					DateTime timeStamp = timeAndRegions.Item1;
					List<WaveformDataHelper> waveformHelperList;
					// Any absolute mode other than Running is treated like a reference case when
					// sizing queries.
					WaveformRegion region = GetWaveformRegionInformation(range, timeStamp, absoluteSubscriber, forceTimestamps, isRawWaveform, hasReference || time.Item3 != TimeSeriesMode.Running, out waveformHelperList);
					absoluteEnumerators.Append(GetDataEnumeration(timeStamp, range, waveformHelperList, region, absoluteSubscriber, isRawWaveform).GetEnumerator());
					// Regions are handled one at a time. Enumerators of earlier regions stay in
					// the list but are already exhausted, because the inner loop only exits once
					// all are finished; MoveNext on them just counts them as finished.
					int finishedCount = 0;
					// Each pass takes one batch from every unfinished absolute enumerator and
					// steps every relative enumerator once per such batch. A pass in which all
					// enumerators are finished ends the loop.
					while (finishedCount < absoluteEnumerators.Count)
					{
						finishedCount = 0;
						List<TimeSeriesData> resultList = null;
						foreach (IEnumerator<IList<TimeSeriesData>> absoluteEnumerator in absoluteEnumerators)
						{
							if (!absoluteEnumerator.MoveNext())
							{
								finishedCount++;
								continue;
							}
							if (resultList == null)
							{
								resultList = new List<TimeSeriesData>();
							}
							resultList.Append(absoluteEnumerator.Current);
							foreach (IEnumerator<IList<TimeSeriesData>> relativeEnumerator in relativeEnumerators)
							{
								relativeEnumerator.MoveNext();
								resultList.Append(relativeEnumerator.Current);
							}
						}
						if (resultList != null)
						{
							// Event data for OtherElements is fetched against the absolute time
							// service and added to each batch before it is enqueued and collected.
							DataSourceSubscriptionInfo eventSubscriber = new DataSourceSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount)
							{
								Elements = subscriber.OtherElements ?? new List<CacheId>()
							};
							resultList.Append(GetEventData(eventSubscriber, absoluteTimeService, true));
							EnqueueCallback(subscriber, resultList);
							allResult.Append(resultList);
						}
					}
				}
			}
			else
			{
				// With no element tied to the absolute source, only one step of each relative
				// enumerator is sent. The associated elements' values at the absolute timestamp go
				// with it as a zero-length Running range.
				List<TimeSeriesData> currentResults = new List<TimeSeriesData>();
				foreach (IEnumerator<IList<TimeSeriesData>> relativeEnumerator in relativeEnumerators)
				{
					relativeEnumerator.MoveNext();
					currentResults.Append(relativeEnumerator.Current);
				}
				DateTime timestamp = absoluteTimeService.GetTime(CacheId.Empty).Item1;
				currentResults.Append(GetDataValueProvider(subscriber.AssociatedElements, Tuple.Create(timestamp, new Range<DateTime>(timestamp, timestamp), TimeSeriesMode.Running), false, true));
				EnqueueCallback(subscriber, currentResults);
			}
		}

		/// <summary>
		/// Lazily yields successive batches from GetNextData, only when every non-speed series has
		/// points; an empty speed series does not block a batch. Stops on cancellation, after one
		/// call for single-waveform regions, when a call returns no data or zero waveforms, or
		/// after maxIterations + 1 calls.
		/// </summary>
		private IEnumerable<IList<TimeSeriesData>> GetDataEnumeration(DateTime timeStamp, Range<DateTime> timeRange, List<WaveformDataHelper> waveformHelperList, WaveformRegion region, DataSourceSubscriptionInfo subscriber, bool isRawWaveform)
		{
			int maxIterations = GetMaxIterations(waveformHelperList);
			int iterationCounter = 0;
			bool done = false;
			WaveformResults waveformResults;
			do
			{
				waveformResults = GetNextData(timeRange, timeStamp, subscriber, isRawWaveform, waveformHelperList, region);
				if (!subscriber.CancelToken.IsCancellationRequested && waveformResults != null && waveformResults.Data != null && waveformResults.Data.Count > 0)
				{
					if (waveformResults.Data.Where(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID)).All(tsd => tsd.Points != null && tsd.Points.Count > 0))
					{
						yield return waveformResults.Data;
					}
				}
				iterationCounter++;
				if (iterationCounter > maxIterations)
				{
					done = true;
				}
			}
			while (!subscriber.CancelToken.IsCancellationRequested && !region.IsSingleWaveform && waveformResults != null && waveformResults.SumOfWaveforms > 0 && waveformResults.Data.Count > 0 && !done);
		}

		/// <summary>
		/// Indices outside the list fall back to the last range, so ranges must be non-empty for
		/// Last to succeed.
		/// </summary>
		private static Range<DateTime> GetRange(int rangeIndex, IList<Range<DateTime>> ranges)
		{
			if (PreconditionExtensions.IsInRange(rangeIndex, 0, ranges.Count - 1, true))
			{
				return ranges[rangeIndex];
			}
			return ranges.Last();
		}

		/// <summary>
		/// Largest MaxWaveforms among the helpers; 0 for an empty list, which still allows one
		/// GetNextData call.
		/// </summary>
		private static int GetMaxIterations(List<WaveformDataHelper> waveformHelperList)
		{
			int maxIterations = 0;
			foreach (WaveformDataHelper waveformHelper in waveformHelperList)
			{
				if (waveformHelper.MaxWaveforms > maxIterations)
				{
					maxIterations = waveformHelper.MaxWaveforms;
				}
			}
			return maxIterations;
		}

		private static TimeSeriesData EmptyTimeSeriesData(Range<DateTime> queryTimeRange, DateTime queryTimestamp, CacheId element)
		{
			return new TimeSeriesData(element, queryTimeRange, queryTimestamp);
		}

		/// <summary>
		/// Paired elements are fetched together in one GetPairedWaveforms call over the whole
		/// helper list. Each unpaired element gets its own GetWaveforms call. Waveform counts are
		/// summed and all series are concatenated into one result.
		/// </summary>
		private WaveformResults GetNextData(Range<DateTime> queryTimeRange, DateTime queryTimestamp, DataSourceSubscriptionInfo subscriber, bool isRawWaveform, IList<WaveformDataHelper> waveformHelperList, WaveformRegion region)
		{
			IList<TimeSeriesData> intermediateResult = new List<TimeSeriesData>();
			ConcurrentQueue<WaveformResults> waveformResultsIntermediate = new ConcurrentQueue<WaveformResults>();
			// Paired means a single-value element that shares its RelationshipOrder with a
			// single-value element of another type; e.g. single-value types A and B both at order
			// 0 are paired, while a lone single-value A at order 1 is not.
			List<CacheId> pairedElements = subscriber.Elements.Where(el => subscriber.Elements.FirstOrDefault(pairEl => pairEl.RelationshipTypeId != el.RelationshipTypeId && pairEl.RelationshipOrder == el.RelationshipOrder && DataReference.IsSingleValueReference(pairEl.RelationshipTypeId)) != null && DataReference.IsSingleValueReference(el.RelationshipTypeId)).ToList();
			List<CacheId> unpairedElements = subscriber.Elements.Where(el => !pairedElements.Contains(el)).ToList();
			if (pairedElements.Any())
			{
				waveformResultsIntermediate.Enqueue(GetPairedWaveforms(waveformHelperList, queryTimeRange, queryTimestamp, isRawWaveform));
			}
			unpairedElements.RunForEach(delegate(CacheId wf)
			{
				if (!subscriber.CancelToken.IsCancellationRequested)
				{
					WaveformDataHelper waveformDataHelper = waveformHelperList.FirstOrDefault(wfh => wfh.Id == wf);
					// Each element starts from the shared CurrentIndex on its own copy. Afterwards
					// the shared region takes the copy's index, so the next GetNextData continues
					// where this element stopped.
					WaveformRegion waveformRegion = new WaveformRegion(region.StartTime, region.EndTime, region.Timestamps, region.MaxWaveformsBeforeSending, region.IsSingleWaveform, region.TimestampIndexInterval, region.TimestampIndexSubInterval)
					{
						CurrentIndex = region.CurrentIndex
					};
					if (waveformDataHelper != null)
					{
						waveformResultsIntermediate.Enqueue(GetWaveforms(wf, waveformDataHelper, waveformRegion, queryTimeRange, queryTimestamp, isRawWaveform));
						region.CurrentIndex = waveformRegion.CurrentIndex;
					}
				}
			}, false);
			int sumOfWaveforms = 0;
			waveformResultsIntermediate.Each(delegate(WaveformResults wfr)
			{
				sumOfWaveforms += wfr.SumOfWaveforms;
				intermediateResult.Append(wfr.Data);
			});
			return WaveformResults.Create(sumOfWaveforms, intermediateResult);
		}

		/// <summary>
		/// Creates one helper per element with its query size, sync flag, data rate, overlap
		/// fraction and start time, and gathers each element's timestamps. It keeps only timestamps
		/// shared by all elements. From that count and the subscriber's MaxCount it derives the
		/// stepping interval and sub-interval stored in the returned region.
		/// </summary>
		protected WaveformRegion GetWaveformRegionInformation(Range<DateTime> queryTimeRange, DateTime queryTimestamp, DataSourceSubscriptionInfo subscriber, IList<NormevexValue> forceTimestamps, bool isRawWaveform, bool hasReference, out List<WaveformDataHelper> waveformHelperList)
		{
			IDictionary<CacheId, IList<NormevexValue>> timestampMap = new Dictionary<CacheId, IList<NormevexValue>>();
			waveformHelperList = new List<WaveformDataHelper>();
			List<WaveformDataHelper> helpers = new List<WaveformDataHelper>();
			bool isSingleWaveform = false;
			// Raw waveforms and forced timestamps always get zero overlap, whatever percentage is
			// computed below.
			bool noOverlap = isRawWaveform || (forceTimestamps != null && forceTimestamps.Count > 0);
			int waveformsPerDataLength = 1;
			foreach (CacheId element in subscriber.Elements)
			{
				int querySize = GetOverlapWaveformQuerySize(element, isRawWaveform, hasReference);
				int rawWaveformSize = GetRawWaveformSize(element);
				if (querySize != 0)
				{
					// Default used when the "Data Length" attribute converts to 0; the other size
					// helpers use the same default.
					int dataLength = 2048;
					Guid<IAsset> id = Guid<IAsset>.FromRaw(element.Id);
					int configuredDataLength = Convert.ToInt32(Provider.GetAttributeValue(ref id, "Data Length", DateTime.UtcNow, null, false, null));
					if (configuredDataLength != 0)
					{
						dataLength = configuredDataLength;
					}
					// E.g. data length 2048 and query size 512 give 4; 2048 and 600 give 4 as well
					// (ceiling of 3.41). An element whose query size is 0 keeps the previous
					// element's value.
					waveformsPerDataLength = (int)System.Math.Ceiling((double)dataLength / querySize);
				}
				bool getIsSynchronous = GetIsSynchronous(element);
				float getDataRate = GetDataRate(element);
				IDictionary<CacheId, object> waveformInfo = GetWaveformInfo(element, subscriber);
				IList<NormevexValue> timestamps;
				float percentOverlap;
				int overlapThreshold;
				WaveformDataHelper waveformHelper = new WaveformDataHelper(element, getIsSynchronous, getDataRate, subscriber.AssociatedElements, waveformInfo, subscriber.MaxCount)
				{
					NextQueryTime = queryTimeRange.Start.ToUniversalTime(),
					CancelToken = subscriber.CancelToken,
					ContinuousWaveformSampleDeltaPercentTolerance = ContinuousWaveformSampleDeltaPercentTolerance,
					WaveformQuerySize = querySize,
					RawWaveformSampleCount = rawWaveformSize
				};
				helpers.Add(waveformHelper);
				if (DataReference.IsSingleValueReference(element.RelationshipTypeId))
				{
					// Single-value elements request 6 timestamps by count from the query time and
					// mark the region single-waveform. That limits batches to one waveform and
					// GetDataEnumeration to one call.
					timestamps = forceTimestamps ?? GetWaveformTimestampsByCount(element, queryTimestamp, 6, subscriber.CancelToken);
					isSingleWaveform = true;
				}
				else
				{
					timestamps = forceTimestamps ?? GetWaveformTimestamps(element, new List<Range<DateTime>> { queryTimeRange }, subscriber.CancelToken);
				}
				// Raw waveforms start reading at their first timestamp instead of at the range
				// start.
				if (isRawWaveform && timestamps.Count > 0)
				{
					waveformHelper.NextQueryTime = timestamps[0].TimeValue.ToUniversalTime();
				}
				timestampMap[element] = timestamps;
				percentOverlap = 0f;
				// E.g. OverlapThreshold 100 and MaxCount 50 give 50. With 5 timestamps and 4
				// waveforms per data length (20 in all), overlap is 1 − 20/50 = 0.6, under the 100
				// % cap. With 13 timestamps (52 waveforms) overlap stays 0.
				overlapThreshold = ((OverlapThreshold > subscriber.MaxCount) ? subscriber.MaxCount : OverlapThreshold);
				if (timestamps.Count > 0 && overlapThreshold > timestamps.Count * waveformsPerDataLength)
				{
					percentOverlap = 1f - (float)(timestamps.Count * waveformsPerDataLength) / overlapThreshold;
					if (percentOverlap * 100f > MaxOverlapThreshold)
					{
						percentOverlap = MaxOverlapThreshold / 100f;
					}
				}
				waveformHelper.PercentOverlap = noOverlap ? 0f : percentOverlap;
			}
			waveformHelperList = helpers.ToList();
			// A timestamp survives only when every element has one within half a millisecond of
			// it.
			IList<NormevexValue> synchedTimestamps = GetSynchedTimestamps(timestampMap);
			int interval = 1;
			int subInterval = 0;
			if (synchedTimestamps.Count > 0)
			{
				// interval is count / MaxCount rounded up, and subInterval is rounded up to a
				// multiple of interval. E.g. 150 timestamps with MaxCount 100 give interval 2 and
				// subInterval ceil(150 / (100 − 75)) = 6. Stepping by 2 yields 75 waveforms, and
				// the 25 indices divisible by 6 add one each, for 100.
				interval = ((synchedTimestamps.Count % subscriber.MaxCount == 0) ? (synchedTimestamps.Count / subscriber.MaxCount) : (synchedTimestamps.Count / subscriber.MaxCount + 1));
				subInterval = (int)System.Math.Ceiling(synchedTimestamps.Count / (subscriber.MaxCount - (double)synchedTimestamps.Count / interval));
				if (subInterval % interval != 0)
				{
					subInterval += interval - subInterval % interval;
				}
			}
			return new WaveformRegion(queryTimeRange.Start, queryTimeRange.End, synchedTimestamps, isSingleWaveform ? 1 : System.Math.Min(subscriber.MaxCount, MaximumNumberOfWaveformsToSendAtOnce), isSingleWaveform, interval, subInterval);
		}

		/// <summary>
		/// Sample count of one raw record: the data length, plus one extra sample per revolution
		/// for synchronous assets. E.g. length 2048 at rate 256 gives 8 revolutions and 2056
		/// samples; an asynchronous asset or a zero rate gives 2048.
		/// </summary>
		private int GetRawWaveformSize(CacheId id)
		{
			bool getIsSynchronous = GetIsSynchronous(id);
			Guid<IAsset> assetId = Guid<IAsset>.FromRaw(id.Id);
			int dataLength = 2048;
			int configuredDataLength = Convert.ToInt32(Provider.GetAttributeValue(ref assetId, "Data Length", DateTime.UtcNow, null, false, null));
			if (configuredDataLength != 0)
			{
				dataLength = configuredDataLength;
			}
			int result;
			if (getIsSynchronous)
			{
				int extraSamples = 0;
				object attributeValue = Provider.GetAttributeValue(ref assetId, "Data Rate", DateTime.UtcNow, null, false, null);
				if (attributeValue != null)
				{
					int dataRate = Convert.ToInt32(attributeValue);
					if (dataRate != 0)
					{
						extraSamples = dataLength / dataRate;
					}
				}
				result = dataLength + extraSamples;
			}
			else
			{
				result = dataLength;
			}
			return result;
		}

		/// <summary>
		/// Sizes one waveform query by reference type: timebase and recip use revolution or
		/// duration preferences, others use spectrum lines × 2.56. Raw queries use the adjusted
		/// data length, no-reference queries the preferred size, reference queries the smaller of
		/// the two. Non-positive results fall back to the data length; larger ones are capped at
		/// WaveformDataHelper.MaxWaveformSampleCount.
		/// </summary>
		private int GetOverlapWaveformQuerySize(CacheId id, bool isRawWaveform, bool hasReference)
		{
			Guid<IAsset> assetId = Guid<IAsset>.FromRaw(id.Id);
			int dataLength = 2048;
			int configuredDataLength = Convert.ToInt32(Provider.GetAttributeValue(ref assetId, "Data Length", DateTime.UtcNow, null, false, null));
			if (configuredDataLength != 0)
			{
				dataLength = configuredDataLength;
			}
			int querySize = dataLength;
			bool getIsSynchronous = GetIsSynchronous(id);
			if (DataReference.IsTimebaseWaveformReference(id.RelationshipTypeId))
			{
				if (getIsSynchronous)
				{
					int dataRate = 0;
					int revolutions = 0;
					object attributeValue = Provider.GetAttributeValue(ref assetId, "Data Rate", DateTime.UtcNow, null, false, null);
					if (attributeValue != null)
					{
						dataRate = Convert.ToInt32(attributeValue);
						if (dataRate != 0)
						{
							// Revolutions in one record by integer division; the data length grows
							// by that many samples, as in GetRawWaveformSize.
							revolutions = dataLength / dataRate;
						}
					}
					dataLength += revolutions;
					if (!isRawWaveform)
					{
						object preferred = Provider.GetPreferred(ref assetId, id.Attribute, PreferenceType.TimebaseRevolutions);
						if (preferred != null)
						{
							revolutions = Convert.ToInt32(preferred);
						}
					}
					// E.g. rate 256, record 2048 (8 revolutions, length 2056) and a preferred 4
					// revolutions give 256 × 4 + 4 = 1028; with a reference, min(2056, 1028) =
					// 1028. Without a preference revolutions stays 8 and samples is 2056.
					int samples = dataRate * revolutions + revolutions;
					querySize = (isRawWaveform ? dataLength : ((!hasReference) ? samples : ((dataLength >= samples) ? samples : dataLength)));
				}
				else
				{
					// Asynchronous timebase uses rate × preferred duration, e.g. 1000 × 0.5 = 500.
					// For raw queries neither value is read and the data length is used. A missing
					// duration gives 0 samples, which the final check replaces with the data
					// length.
					int dataRate = 0;
					float duration = 0f;
					if (!isRawWaveform)
					{
						object attributeValue = Provider.GetAttributeValue(ref assetId, "Data Rate", DateTime.UtcNow, null, false, null);
						if (attributeValue != null)
						{
							dataRate = Convert.ToInt32(attributeValue);
						}
						object preferred = Provider.GetPreferred(ref assetId, id.Attribute, PreferenceType.TimebaseDuration);
						if (preferred != null)
						{
							duration = Convert.ToSingle(preferred);
						}
					}
					int samples = Convert.ToInt32(dataRate * duration);
					querySize = (isRawWaveform ? dataLength : ((!hasReference) ? samples : ((dataLength >= samples) ? samples : dataLength)));
				}
			}
			else if (DataReference.IsRecipWaveformReference(id.RelationshipTypeId))
			{
				if (getIsSynchronous)
				{
					int dataRate = 0;
					int revolutions = 0;
					object attributeValue = Provider.GetAttributeValue(ref assetId, "Data Rate", DateTime.UtcNow, null, false, null);
					if (attributeValue != null)
					{
						dataRate = Convert.ToInt32(attributeValue);
						if (dataRate != 0)
						{
							revolutions = dataLength / dataRate;
						}
					}
					dataLength += revolutions;
					if (!isRawWaveform)
					{
						object preferred = Provider.GetPreferred(ref assetId, id.Attribute, PreferenceType.RecipRevolutions);
						if (preferred != null)
						{
							revolutions = Convert.ToInt32(preferred);
						}
					}
					// Recip adds one revolution of samples: rate 256 and 4 revolutions give 256 ×
					// 5 + 4 = 1284. Asynchronous recip elements skip this block and keep the data
					// length.
					int samples = dataRate * (revolutions + 1) + revolutions;
					querySize = (isRawWaveform ? dataLength : ((!hasReference) ? samples : ((dataLength >= samples) ? samples : dataLength)));
				}
			}
			else
			{
				object preferred = Provider.GetPreferred(ref assetId, id.Attribute, PreferenceType.SpectrumLines);
				if (preferred != null)
				{
					// E.g. 800 lines give 2048 samples; without a SpectrumLines preference
					// querySize stays the data length.
					int spectrumSamples = Convert.ToInt32(Convert.ToSingle(preferred) * 2.56);
					if (isRawWaveform)
					{
						querySize = dataLength;
					}
					else if (hasReference)
					{
						querySize = (dataLength >= spectrumSamples) ? spectrumSamples : dataLength;
						querySize = ((querySize <= MaximumSizeForMultipleWaveformQuery) ? querySize : MaximumSizeForMultipleWaveformQuery);
					}
					else
					{
						querySize = spectrumSamples;
					}
				}
				// Synchronous spectrum queries gain one sample per revolution, e.g. 2048 at rate
				// 256 becomes 2056; this runs after the 8192 cap.
				if (getIsSynchronous)
				{
					int dataRate = 0;
					object attributeValue = Provider.GetAttributeValue(ref assetId, "Data Rate", DateTime.UtcNow, null, false, null);
					if (attributeValue != null)
					{
						dataRate = Convert.ToInt32(attributeValue);
					}
					if (dataRate != 0)
					{
						querySize += querySize / dataRate;
					}
				}
			}
			if (querySize <= 0)
			{
				querySize = dataLength;
			}
			else if (querySize > WaveformDataHelper.MaxWaveformSampleCount)
			{
				querySize = WaveformDataHelper.MaxWaveformSampleCount;
			}
			return querySize;
		}

		/// <summary>
		/// Returns 0 when the "Data Rate" attribute is absent.
		/// </summary>
		private float GetDataRate(CacheId id)
		{
			float result = 0f;
			Guid<IAsset> assetId = Guid<IAsset>.FromRaw(id.Id);
			object attributeValue = Provider.GetAttributeValue(ref assetId, "Data Rate", DateTime.UtcNow, null, false, null);
			if (attributeValue != null)
			{
				result = Convert.ToSingle(attributeValue);
			}
			return result;
		}

		/// <summary>
		/// Defaults to false when the "Is Synchronous" attribute is absent.
		/// </summary>
		private bool GetIsSynchronous(CacheId id)
		{
			bool result = false;
			Guid<IAsset> assetId = Guid<IAsset>.FromRaw(id.Id);
			object attributeValue = Provider.GetAttributeValue(ref assetId, "Is Synchronous", DateTime.UtcNow, null, false, null);
			if (attributeValue != null)
			{
				result = Convert.ToBoolean(attributeValue);
			}
			return result;
		}

		/// <summary>
		/// Resets every helper, fetches forward and backward samples for all helpers in one call
		/// each, and builds each helper's waveform from its own series plus all speed series. When
		/// either result is non-empty it must hold a series for every helper, since First throws
		/// otherwise. The result counts one waveform per helper.
		/// </summary>
		private WaveformResults GetPairedWaveforms(IList<WaveformDataHelper> waveformHelpers, Range<DateTime> queryTimeRange, DateTime queryTimestamp, bool isRawWaveform)
		{
			waveformHelpers.Each(delegate(WaveformDataHelper wfh)
			{
				wfh.InitializeForWaveformBucket();
				wfh.AllWaveformSamples = new List<NormevexValue>();
			});
			IList<TimeSeriesData> results = new List<TimeSeriesData>();
			IList<TimeSeriesData> samplesAfterTimestamp = GetConvertedPairedWaveformSamples(waveformHelpers, queryTimestamp, DateTime.MaxValue, isForward: true, isRawWaveform);
			// The forward read passes isRawWaveform as its forward-only flag; the backward read
			// passes false for both.
			IList<TimeSeriesData> samplesBeforeTimestamp = GetConvertedPairedWaveformSamples(waveformHelpers, queryTimestamp, DateTime.MaxValue, false, false);
			using (IEnumerator<WaveformDataHelper> enumerator = waveformHelpers.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					WaveformDataHelper wfh = enumerator.Current;
					IList<TimeSeriesData> afterData = new List<TimeSeriesData>();
					IList<TimeSeriesData> beforeData = new List<TimeSeriesData>();
					if (samplesAfterTimestamp.Any())
					{
						afterData.Add(samplesAfterTimestamp.First(tsd => tsd.Id == wfh.Id.Id));
					}
					if (samplesBeforeTimestamp.Any())
					{
						beforeData.Add(samplesBeforeTimestamp.First(tsd => tsd.Id == wfh.Id.Id));
					}
					afterData.Append(samplesAfterTimestamp.Where(tsd => DataReference.IsSpeed(tsd.RelationshipTypeID)));
					beforeData.Append(samplesBeforeTimestamp.Where(tsd => DataReference.IsSpeed(tsd.RelationshipTypeID)));
					results.Append(ProcessSingleWaveform(wfh, queryTimeRange, queryTimestamp, queryTimestamp, isRawWaveform, GetIsDcCoupled(wfh), afterData, beforeData));
				}
			}
			return WaveformResults.Create(waveformHelpers.Count, results);
		}

		/// <summary>
		/// Chooses one of three strategies: single-value elements read one waveform at the query
		/// time, wide intervals query chosen timestamps one by one, and narrow intervals read
		/// contiguously and thin the result.
		/// </summary>
		private WaveformResults GetWaveforms(CacheId wf, WaveformDataHelper waveformHelper, WaveformRegion region, Range<DateTime> queryTimeRange, DateTime queryTimestamp, bool isRawWaveform)
		{
			bool isDcCoupled = GetIsDcCoupled(waveformHelper);
			waveformHelper.InitializeForWaveformBucket();
			Stopwatch stopwatch = new Stopwatch();
			WaveformResults result;
			if (DataReference.IsSingleValueReference(wf.RelationshipTypeId))
			{
				stopwatch.Start();
				// Reported as exactly one waveform whatever GetWaveform returns.
				result = WaveformResults.Create(1, GetWaveform(waveformHelper, queryTimeRange, queryTimestamp, queryTimestamp, queryTimestamp.AddMilliseconds(500.0), isRawWaveform, isDcCoupled));
				stopwatch.Stop();
			}
			else if (region.TimestampIndexInterval > WaveformIntervalThreshold)
			{
				result = GetIntervaledIndividualWaveforms(waveformHelper, region, queryTimeRange, queryTimestamp, isRawWaveform, isDcCoupled);
			}
			else
			{
				stopwatch.Start();
				int dataLength = 2048;
				Guid<IAsset> id = Guid<IAsset>.FromRaw(wf.Id);
				int configuredDataLength = Convert.ToInt32(Provider.GetAttributeValue(ref id, "Data Length", DateTime.UtcNow, null, false, null));
				if (configuredDataLength != 0)
				{
					dataLength = configuredDataLength;
				}
				// The contiguous path reads samples across the range through
				// GetConvertedWaveformSamples, passed as a delegate with the data length.
				// GetIntervalWaveforms then picks which collected waveforms to send.
				waveformHelper.ProcessWaveformSamples(queryTimeRange, region, isRawWaveform, isDcCoupled, GetConvertedWaveformSamples, dataLength);
				IList<TimeSeriesData> intervalWaveforms = GetIntervalWaveforms(waveformHelper, region, queryTimeRange, queryTimestamp);
				stopwatch.Stop();
				IList<TimeSeriesData> data = intervalWaveforms;
				// Each sent waveform counts as WaveformQuerySize + 2 points, e.g. 3090 points at
				// query size 1028 count as 3. data[0] always exists because GetIntervalWaveforms
				// adds the waveform series first.
				int sumOfWaveforms = data[0].Points.Count / (waveformHelper.WaveformQuerySize + 2);
				result = WaveformResults.Create(sumOfWaveforms, data);
				Log.AtDebug("Get Waveforms (" + result.SumOfWaveforms + ") contiguous samples: " + stopwatch.ElapsedMilliseconds + " ms.");
			}
			return result;
		}

		/// <summary>
		/// Steps through timestamps from region.CurrentIndex by the region interval, with one query
		/// per step and a second interval/2 further on whenever the index is a multiple of the
		/// sub-interval. It stops on cancellation, at the end of the timestamps, at the batch limit
		/// or at the helper's MaxWaveforms. Queries run at most two at a time and are merged in
		/// time order.
		/// </summary>
		private WaveformResults GetIntervaledIndividualWaveforms(WaveformDataHelper waveformHelper, WaveformRegion region, Range<DateTime> queryTimeRange, DateTime queryTimestamp, bool isRawWaveform, bool isDcCoupled)
		{
			List<TimeSeriesData> results = new List<TimeSeriesData>();
			Stopwatch stopwatch = new Stopwatch();
			List<WaveformQuery> queries = new List<WaveformQuery>();
			stopwatch.Start();
			int waveformCount = 0;
			while (!waveformHelper.CancelToken.IsCancellationRequested && region.CurrentIndex < region.Timestamps.Count && waveformCount < region.MaxWaveformsBeforeSending && waveformHelper.SentWaveformCount < waveformHelper.MaxWaveforms)
			{
				int waveformsAtIndex = 1;
				// Index 0 also gets the extra waveform here. E.g. interval 6 with sub-interval 12:
				// index 0 queries timestamps 0 and 3, index 6 only 6, and index 12 both 12 and 15.
				if (region.TimestampIndexInterval != 1 && region.CurrentIndex % region.TimestampIndexSubInterval == 0)
				{
					waveformsAtIndex++;
				}
				for (int offset = 0; region.CurrentIndex + offset * (region.TimestampIndexInterval / 2) < region.Timestamps.Count && offset < waveformsAtIndex; offset++)
				{
					if (waveformHelper.CancelToken.IsCancellationRequested)
					{
						break;
					}
					waveformCount++;
					queries.Add(new WaveformQuery(waveformHelper, this, queryTimeRange, queryTimestamp, region.Timestamps[region.CurrentIndex + offset * (region.TimestampIndexInterval / 2)].TimeValue, region.EndTime, isRawWaveform, isDcCoupled));
					waveformHelper.SentWaveformCount++;
				}
				region.CurrentIndex += region.TimestampIndexInterval;
			}
			// Reaching the limit exactly also queries the last timestamp and moves the index past
			// the end, so later passes stop. The increment lifts SentWaveformCount above
			// MaxWaveforms, so this block runs once.
			if (waveformHelper.SentWaveformCount == waveformHelper.MaxWaveforms)
			{
				region.CurrentIndex = region.Timestamps.Count;
				queries.Add(new WaveformQuery(waveformHelper, this, queryTimeRange, queryTimestamp, region.Timestamps[region.Timestamps.Count - 1].TimeValue, region.EndTime, isRawWaveform, isDcCoupled));
				waveformHelper.SentWaveformCount++;
			}
			List<TimeSeriesData> queryResults = queries.RunForEach(q => q.Get(), new ParallelOptions
			{
				MaxDegreeOfParallelism = 2
			}).ToList();
			// Ordering by timestamp matters because AppendWaveformData drops points that are not
			// later than those already held for the same id and attribute.
			foreach (TimeSeriesData item in queryResults.OrderBy(x => x.TimeSeriesDynamicTimestamp))
			{
				AppendWaveformData(results, item);
			}
			WaveformResults result = WaveformResults.Create(waveformCount, results);
			stopwatch.Stop();
			Log.AtDebug("Get Waveforms (" + waveformCount + ") one at a time: " + stopwatch.ElapsedMilliseconds + " ms.");
			return result;
		}

		/// <summary>
		/// For a series with the same Id and Attribute, only new points strictly earlier than its
		/// first point are merged; an empty existing series takes all of them. Otherwise the series
		/// itself is added with ClearData set to false.
		/// </summary>
		protected void PrependWaveformData(IList<TimeSeriesData> waveformTimeSeriesData, TimeSeriesData wfTsd)
		{
			TimeSeriesData existing = waveformTimeSeriesData.FirstOrDefault(tsd => tsd.Id == wfTsd.Id && tsd.Attribute == wfTsd.Attribute);
			if (existing != null)
			{
				DateTime firstDataTime = DateTime.MaxValue;
				if (existing.Points.Count > 0)
				{
					firstDataTime = existing.Points[0].TimeValue;
				}
				List<NormevexValue> earlierPoints = wfTsd.Points.Where(pt => pt.TimeValue < firstDataTime).ToList();
				existing.Points = earlierPoints.Append(existing.Points);
			}
			else
			{
				wfTsd.ClearData = false;
				waveformTimeSeriesData.Add(wfTsd);
			}
		}

		/// <summary>
		/// Mirror of PrependWaveformData: only points strictly later than the existing last point
		/// are added, so a point repeated at a boundary timestamp is kept once.
		/// </summary>
		protected void AppendWaveformData(IList<TimeSeriesData> waveformTimeSeriesData, TimeSeriesData wfTsd)
		{
			TimeSeriesData existing = waveformTimeSeriesData.FirstOrDefault(tsd => tsd.Id == wfTsd.Id && tsd.Attribute == wfTsd.Attribute);
			if (existing != null)
			{
				DateTime lastDataTime = DateTime.MinValue;
				if (existing.Points.Count > 0)
				{
					lastDataTime = existing.Points[existing.Points.Count - 1].TimeValue;
				}
				existing.Points.Append(wfTsd.Points.Where(pt => pt.TimeValue > lastDataTime));
			}
			else
			{
				wfTsd.ClearData = false;
				waveformTimeSeriesData.Add(wfTsd);
			}
		}

		/// <summary>
		/// Converts each helper's series from its waveform unit to the target unit; series with no
		/// matching helper pass through unconverted.
		/// </summary>
		private IList<TimeSeriesData> GetConvertedPairedWaveformSamples(IList<WaveformDataHelper> waveformHelpers, DateTime queryTimestamp, DateTime queryEnd, bool isForward, bool isForwardOnly)
		{
			IList<TimeSeriesData> result = new List<TimeSeriesData>();
			GetPairedWaveformSamples(waveformHelpers, queryTimestamp, queryEnd, isForward, isForwardOnly).Each(delegate(TimeSeriesData tsd)
			{
				WaveformDataHelper waveformDataHelper = waveformHelpers.FirstOrDefault(wfh => wfh.Id.Id == tsd.Id);
				if (waveformDataHelper != null)
				{
					Unit waveformUnit = GetWaveformUnit(waveformDataHelper);
					Unit toUnit = GetToUnit(waveformDataHelper.Id);
					tsd.Points = tsd.Points.Select(pt => ConvertWaveformSample(pt, waveformUnit, toUnit)).ToList();
				}
				result.Add(tsd);
			});
			return result;
		}

		/// <summary>
		/// Only the series whose Id is the helper's own is converted; associated series are
		/// returned as read.
		/// </summary>
		private IList<TimeSeriesData> GetConvertedWaveformSamples(WaveformDataHelper waveformHelper, DateTime queryTimestamp, DateTime queryEnd, int querySize, bool isForward, bool isForwardOnly)
		{
			IList<TimeSeriesData> result = new List<TimeSeriesData>();
			IList<TimeSeriesData> waveformSamples = GetWaveformSamples(waveformHelper, queryTimestamp, queryEnd, querySize, isForward, isForwardOnly);
			Unit waveformUnit = GetWaveformUnit(waveformHelper);
			Unit toUnit = GetToUnit(waveformHelper.Id);
			waveformSamples.Each(delegate(TimeSeriesData tsd)
			{
				if (tsd.Id == waveformHelper.Id.Id)
				{
					List<NormevexValue> convertedSamples = new List<NormevexValue>();
					tsd.Points.Each(delegate(NormevexValue pt)
					{
						convertedSamples.Add(ConvertWaveformSample(pt, waveformUnit, toUnit));
					});
					tsd.Points = convertedSamples;
				}
				result.Add(tsd);
			});
			return result;
		}

		/// <summary>
		/// Markers and phase triggers are left as they are. Other values pass through float into
		/// the source unit's conversion, then back through the target unit, keeping only time and
		/// status.
		/// </summary>
		private NormevexValue ConvertWaveformSample(NormevexValue sample, Unit fromUnit, Unit toUnit)
		{
			NormevexValue result = sample;
			if (sample != null && toUnit != null && fromUnit != null && toUnit.Id != fromUnit.Id && !sample.IsWaveformStart && !sample.IsWaveformEnd && !sample.IsPhaseTrigger)
			{
				double dataValue = toUnit.ConvertBack(fromUnit.Convert((float)sample.DataValue));
				result = new NormevexValue(sample.TimeValue, dataValue, sample.Status);
			}
			return result;
		}

		/// <summary>
		/// Reads 10 % more than the query size after and before dataTimestamp, e.g. 1028 becomes
		/// 1130, then assembles one waveform.
		/// </summary>
		public IList<TimeSeriesData> GetWaveform(WaveformDataHelper waveformHelper, Range<DateTime> queryTimeRange, DateTime queryTimestamp, DateTime dataTimestamp, DateTime endRangeTimestamp, bool isRawWaveform, bool isDcCoupled)
		{
			waveformHelper.AllWaveformSamples = new List<NormevexValue>();
			int querySize = (int)(waveformHelper.WaveformQuerySize + waveformHelper.WaveformQuerySize * 0.1);
			IList<TimeSeriesData> samplesAfterTimestamp = GetConvertedWaveformSamples(waveformHelper, dataTimestamp, DateTime.MaxValue, querySize, isForward: true, isRawWaveform);
			IList<TimeSeriesData> samplesBeforeTimestamp = GetConvertedWaveformSamples(waveformHelper, dataTimestamp, DateTime.MaxValue, querySize, false, false);
			return ProcessSingleWaveform(waveformHelper, queryTimeRange, queryTimestamp, dataTimestamp, isRawWaveform, isDcCoupled, samplesAfterTimestamp, samplesBeforeTimestamp);
		}

		private IList<TimeSeriesData> ProcessSingleWaveform(WaveformDataHelper waveformHelper, Range<DateTime> queryTimeRange, DateTime queryTimestamp, DateTime dataTimestamp, bool isRawWaveform, bool isDcCoupled, IList<TimeSeriesData> waveformDataAfterTimestamp, IList<TimeSeriesData> waveformDataBeforeTimestamp)
		{
			// With no data in either direction, the result is a single empty series for the
			// helper's element.
			if (!waveformDataAfterTimestamp.Any() && !waveformDataBeforeTimestamp.Any())
			{
				return new List<TimeSeriesData> { EmptyTimeSeriesData(queryTimeRange, queryTimestamp, waveformHelper.Id) };
			}
			IList<NormevexValue> samplesAfter = new List<NormevexValue>();
			if (waveformDataAfterTimestamp.Any(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID)))
			{
				samplesAfter = waveformDataAfterTimestamp.First(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID)).Points.ToList();
			}
			IList<NormevexValue> samplesBefore = new List<NormevexValue>();
			if (waveformDataBeforeTimestamp.Any(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID)))
			{
				samplesBefore = waveformDataBeforeTimestamp.First(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID)).Points.ToList();
			}
			DateTime utcStartTimestamp = dataTimestamp;
			// Synchronous waveforms start on a phase trigger; asynchronous ones with nothing
			// before the timestamp start at the first later sample.
			if (waveformHelper.IsSync)
			{
				utcStartTimestamp = FindPhaseTriggerToStartWaveform(dataTimestamp, ref samplesAfter, ref samplesBefore);
			}
			else if (samplesBefore.Count == 0 && samplesAfter.Count > 0)
			{
				utcStartTimestamp = samplesAfter.First().TimeValue;
			}
			// Forward contiguous samples come first; a run shorter than one waveform is extended
			// backward from the earlier samples.
			IList<NormevexValue> contiguousSamples = waveformHelper.FindContiguousSampleForward(samplesAfter, utcStartTimestamp);
			if (contiguousSamples.Count < waveformHelper.WaveformQuerySize)
			{
				contiguousSamples = waveformHelper.FindContiguousSamplesReverse(contiguousSamples, samplesBefore);
			}
			waveformHelper.AllWaveformSamples = contiguousSamples;
			if (contiguousSamples.Count > 0)
			{
				// Associated values take the before points and then the after points, and are only
				// filled when waveform samples were found.
				foreach (CacheId associatedId in waveformHelper.AssociatedIds)
				{
					TimeSeriesData beforeData = waveformDataBeforeTimestamp.FirstOrDefault(tsd => tsd.Id == associatedId.Id && tsd.Attribute == associatedId.Attribute);
					TimeSeriesData afterData = waveformDataAfterTimestamp.FirstOrDefault(tsd => tsd.Id == associatedId.Id && tsd.Attribute == associatedId.Attribute);
					if (beforeData != null)
					{
						waveformHelper.AssociatedValues[associatedId] = beforeData.Points.ToList();
					}
					if (afterData != null)
					{
						waveformHelper.AssociatedValues[associatedId].Append(afterData.Points.ToList());
					}
				}
			}
			if (waveformHelper.AllWaveformSamples.Count <= 0)
			{
				return new List<TimeSeriesData> { EmptyTimeSeriesData(queryTimeRange, queryTimestamp, waveformHelper.Id) };
			}
			// Splits the contiguous samples into overlapping waveforms using the overlap fraction
			// set in GetWaveformRegionInformation.
			waveformHelper.PerformOverlap(contiguousSamples, waveformHelper.PercentOverlap, waveformHelper.WaveformQuerySize, isDcCoupled, isRawWaveform, true, waveformHelper.MaxWaveforms);
			IList<TimeSeriesData> bestWaveform = GetBestWaveform(queryTimeRange, queryTimestamp, dataTimestamp, waveformHelper);
			if (bestWaveform != null && bestWaveform.Count > 0)
			{
				Guid<IAsset> id = Guid<IAsset>.FromRaw(waveformHelper.Id.Id);
				// A waveform whose timestamp lies outside the asset's collecting ranges is
				// replaced by an empty series; valid results have ClearData set on every series.
				if (IsInValidRange(in id, bestWaveform[0].TimeSeriesDynamicTimestamp))
				{
					bestWaveform.Each(delegate(TimeSeriesData tsd)
					{
						tsd.ClearData = true;
					});
					return bestWaveform;
				}
			}
			return new List<TimeSeriesData> { EmptyTimeSeriesData(queryTimeRange, queryTimestamp, waveformHelper.Id) };
		}

		/// <summary>
		/// Valid when a zero-length range at waveformTime yields at least one collecting range.
		/// </summary>
		private bool IsInValidRange(in Guid<IAsset> id, DateTime waveformTime)
		{
			return GetCollectingRanges(Range<DateTime>.Create(waveformTime, waveformTime), in id).Count > 0;
		}

		/// <summary>
		/// Otherwise it searches the earlier samples backward for the latest trigger and moves
		/// samples from it onto the front of the forward list, shrinking the earlier list to what
		/// precedes it. The default start stands when no trigger is found or there are no forward
		/// samples.
		/// </summary>
		private DateTime FindPhaseTriggerToStartWaveform(DateTime dataTimestamp, ref IList<NormevexValue> waveformSamplesAfterTimestamp, ref IList<NormevexValue> waveformSamplesBeforeTimestamp)
		{
			// The default start is the last forward sample. When the first forward sample is
			// already a trigger within 500 ms, that trigger is the start.
			DateTime startTimestamp = ((waveformSamplesAfterTimestamp.Count > 0) ? waveformSamplesAfterTimestamp[waveformSamplesAfterTimestamp.Count - 1].TimeValue : dataTimestamp);
			DateTime triggerTime;
			if (waveformSamplesAfterTimestamp.Count > 0 && waveformSamplesAfterTimestamp[0].IsPhaseTrigger)
			{
				triggerTime = waveformSamplesAfterTimestamp[0].TimeValue;
				if (IsInTolerance(triggerTime.ToUniversalTime(), dataTimestamp.ToUniversalTime()))
				{
					return triggerTime.ToUniversalTime();
				}
			}
			// triggerIndex ends at -1 when no earlier sample is a trigger.
			int triggerIndex = waveformSamplesBeforeTimestamp.Count - 1;
			bool found = false;
			while (!found && triggerIndex >= 0)
			{
				if (waveformSamplesBeforeTimestamp[triggerIndex].IsPhaseTrigger)
				{
					found = true;
				}
				else
				{
					triggerIndex--;
				}
			}
			if (found && waveformSamplesAfterTimestamp.Count != 0)
			{
				// When both lists hold the same boundary sample, the forward copy is skipped. E.g.
				// before [t1, t2 trigger, t3] and after [t3, t4] become after [t2, t3, t4] and
				// before [t1].
				if (waveformSamplesAfterTimestamp[0].TimeValue == waveformSamplesBeforeTimestamp[waveformSamplesBeforeTimestamp.Count - 1].TimeValue)
				{
					waveformSamplesAfterTimestamp = waveformSamplesBeforeTimestamp.Skip(triggerIndex).ToList().Append(waveformSamplesAfterTimestamp.Skip(1)).ToList();
				}
				else
				{
					waveformSamplesAfterTimestamp = waveformSamplesBeforeTimestamp.Skip(triggerIndex).ToList().Append(waveformSamplesAfterTimestamp).ToList();
				}
				waveformSamplesBeforeTimestamp = waveformSamplesBeforeTimestamp.Take(triggerIndex).ToList();
				triggerTime = waveformSamplesAfterTimestamp[0].TimeValue;
				startTimestamp = triggerTime.ToUniversalTime();
			}
			return startTimestamp;
		}

		/// <summary>
		/// Only providers at version 3 or above are checked: there the "Is DC Coupled" attribute
		/// decides, and a DC-coupled reference type forces true. Lower versions always give false.
		/// </summary>
		private bool GetIsDcCoupled(WaveformDataHelper wfHelper)
		{
			int version = Provider.GetVersion();
			bool result = false;
			if (version >= 3)
			{
				Guid<IAsset> id = Guid<IAsset>.FromRaw(wfHelper.Id.Id);
				object attributeValue = Provider.GetAttributeValue(ref id, "Is DC Coupled", DateTime.UtcNow, null, false, null);
				if (attributeValue != null)
				{
					result = Convert.ToBoolean(attributeValue);
				}
				if (DataReference.IsDCCoupled(wfHelper.Id.RelationshipTypeId))
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Builds the series to send from waveforms collected on the contiguous path. It shifts
		/// their times to local with one offset taken from the first sample and spans first to last
		/// sample, or the region bounds in local time when nothing is sent. Associated values
		/// follow with the same range.
		/// </summary>
		private IList<TimeSeriesData> GetIntervalWaveforms(WaveformDataHelper waveformHelper, WaveformRegion region, Range<DateTime> queryTimeRange, DateTime queryTimestamp)
		{
			IList<TimeSeriesData> results = new List<TimeSeriesData>();
			IList<NormevexValue> samplesToSend = new List<NormevexValue>();
			if (waveformHelper.MultipleWaveforms.Count > 0)
			{
				GetAlternateInterval(waveformHelper, region, out var interval, out var subInterval);
				samplesToSend = GetSamplesToSend(waveformHelper, queryTimeRange, interval, subInterval);
			}
			DateTime start = region.StartTime.ToLocalTime();
			DateTime end = region.EndTime.ToLocalTime();
			TimeSpan timeOffset = default(TimeSpan);
			if (samplesToSend.Count > 0)
			{
				DateTime firstSampleTime = samplesToSend.First().TimeValue;
				start = firstSampleTime.ToLocalTime();
				end = samplesToSend.Last().TimeValue.ToLocalTime();
				// E.g. a first sample at 08:00 UTC in a UTC+2 zone gives a two-hour offset,
				// applied to every point.
				timeOffset = start - firstSampleTime;
			}
			results.Add(new TimeSeriesData(waveformHelper.Id, Range<DateTime>.Create(start, end), start)
			{
				ClearData = false,
				DataType = TimeSeriesType.Waveform,
				Points = samplesToSend.ToList().ConvertAll(mv => mv.AddTimeOffset(timeOffset, DateTimeKind.Local)),
				RequestedTimeRange = queryTimeRange,
				RequestedTimestamp = queryTimestamp
			});
			foreach (KeyValuePair<CacheId, List<NormevexValue>> associatedValue in waveformHelper.AssociatedValues)
			{
				IList<NormevexValue> associatedSamplesToSend = new List<NormevexValue>();
				associatedValue.Value.Each(delegate(NormevexValue v)
				{
					associatedSamplesToSend.Add(new NormevexValue(v.TimeValue.ToLocalTime(), v.DataValue, v.Status, v.IsPhaseTrigger));
				});
				results.Add(new TimeSeriesData(associatedValue.Key, Range<DateTime>.Create(start, end), start)
				{
					ClearData = false,
					DataType = TimeSeriesType.Waveform,
					Points = associatedSamplesToSend,
					RequestedTimeRange = queryTimeRange,
					RequestedTimestamp = queryTimestamp
				});
			}
			return results;
		}

		/// <summary>
		/// Walks MultipleWaveforms by interval and sends the ones whose first sample falls inside
		/// the query range, until MaxWaveforms. Index 0 never gets an extra waveform. E.g. interval
		/// 2 and sub-interval 6 over 30 waveforms send indices 0, 2 … 28 plus 7, 13, 19 and 25: 19
		/// in all.
		/// </summary>
		private IList<NormevexValue> GetSamplesToSend(WaveformDataHelper waveformHelper, Range<DateTime> queryTimeRange, int interval, int subInterval)
		{
			IList<NormevexValue> samples = new List<NormevexValue>();
			for (int i = 0; i < waveformHelper.MultipleWaveforms.Count; i += interval)
			{
				int waveformsAtIndex = 1;
				if (interval != 1 && i != 0 && subInterval != 0 && i % subInterval == 0)
				{
					waveformsAtIndex++;
				}
				for (int j = 0; j < waveformsAtIndex; j++)
				{
					if (waveformHelper.SentWaveformCount < waveformHelper.MaxWaveforms && i + j * (interval / 2) < waveformHelper.MultipleWaveforms.Count && waveformHelper.MultipleWaveforms[i + j * (interval / 2)][0].TimeValue.ToUniversalTime() >= queryTimeRange.Start.ToUniversalTime() && waveformHelper.MultipleWaveforms[i + j * (interval / 2)][0].TimeValue.ToUniversalTime() <= queryTimeRange.End.ToUniversalTime())
					{
						waveformHelper.SentWaveformCount++;
						samples.Append(waveformHelper.MultipleWaveforms[i + j * (interval / 2)]);
					}
				}
			}
			// Reaching the limit exactly also sends the last waveform that starts at or before the
			// range end.
			if (waveformHelper.SentWaveformCount == waveformHelper.MaxWaveforms)
			{
				IList<NormevexValue> lastWaveform = waveformHelper.MultipleWaveforms.LastOrDefault(mvl => mvl[0].TimeValue.ToUniversalTime() <= queryTimeRange.End.ToUniversalTime());
				if (lastWaveform != null)
				{
					waveformHelper.SentWaveformCount++;
					samples.Append(lastWaveform);
				}
			}
			return samples;
		}

		/// <summary>
		/// Scales MaxWaveforms by the share of region timestamps the collected waveforms cover.
		/// E.g. 30 waveforms covering 40 of 100 timestamps with MaxWaveforms 50 give 20 to send and
		/// interval ceil(30/20) = 2. Since 30/2 = 15 ≠ 20, subInterval = ceil(30 / (20 − 15)) = 6.
		/// Returns 1 and 0 when nothing is collected or nothing is to be sent.
		/// </summary>
		private static void GetAlternateInterval(WaveformDataHelper waveformHelper, WaveformRegion region, out int interval, out int subInterval)
		{
			interval = 1;
			subInterval = 0;
			if (waveformHelper.MultipleWaveforms.Count <= 0 || waveformHelper.MultipleWaveforms[0].Count <= 0 || waveformHelper.MultipleWaveforms[waveformHelper.MultipleWaveforms.Count - 1].Count <= 0)
			{
				return;
			}
			DateTime firstSampleTime = waveformHelper.MultipleWaveforms[0][0].TimeValue.ToLocalTime();
			DateTime lastSampleTime = waveformHelper.MultipleWaveforms[waveformHelper.MultipleWaveforms.Count - 1][waveformHelper.MultipleWaveforms[waveformHelper.MultipleWaveforms.Count - 1].Count - 1].TimeValue.ToLocalTime();
			// Counts timestamps from the first sample up to, but not including, the last sample's
			// time.
			int timestampsInRange = region.Timestamps.Count(ts => ts.TimeValue.ToLocalTime() >= firstSampleTime && ts.TimeValue.ToLocalTime() < lastSampleTime);
			if (region.Timestamps.Count <= 0)
			{
				return;
			}
			int waveformsToSend = (int)((double)timestampsInRange / region.Timestamps.Count * waveformHelper.MaxWaveforms);
			if (waveformsToSend != 0)
			{
				interval = ((waveformHelper.MultipleWaveforms.Count % waveformsToSend == 0) ? (waveformHelper.MultipleWaveforms.Count / waveformsToSend) : (waveformHelper.MultipleWaveforms.Count / waveformsToSend + 1));
				if (interval != 0 && waveformsToSend != waveformHelper.MultipleWaveforms.Count / interval)
				{
					subInterval = (int)System.Math.Ceiling(waveformHelper.MultipleWaveforms.Count / (waveformsToSend - (double)waveformHelper.MultipleWaveforms.Count / interval));
				}
			}
			if (interval != 0 && subInterval % interval != 0)
			{
				subInterval += interval - subInterval % interval;
			}
		}

		/// <summary>
		/// Keeps each timestamp of the first map entry that every list, including that entry
		/// itself, matches within ±0.5 ms. Each list's cursor only moves forward, so lists must be
		/// ascending. E.g. 10:00:00.0000 and 09:59:59.9996 match; a 0.6 ms gap drops the timestamp.
		/// </summary>
		private IList<NormevexValue> GetSynchedTimestamps(IDictionary<CacheId, IList<NormevexValue>> timestampMap)
		{
			IList<NormevexValue> synchedTimestamps = new List<NormevexValue>();
			if (timestampMap.Count <= 0)
			{
				return synchedTimestamps;
			}
			IList<NormevexValue> referenceTimestamps = timestampMap.First().Value;
			IDictionary<CacheId, int> indexMap = new Dictionary<CacheId, int>();
			timestampMap.Each(delegate(KeyValuePair<CacheId, IList<NormevexValue>> item)
			{
				indexMap.Add(item.Key, 0);
			});
			foreach (NormevexValue timestamp in referenceTimestamps)
			{
				DateTime time = timestamp.TimeValue;
				// The MinValue and MaxValue checks keep AddMilliseconds from overflowing the
				// DateTime range.
				DateTime lowerBound = ((time == DateTime.MinValue) ? DateTime.MinValue : time.AddMilliseconds(-0.5));
				DateTime upperBound = ((!(time == DateTime.MaxValue)) ? time.AddMilliseconds(0.5) : DateTime.MaxValue);
				foreach (KeyValuePair<CacheId, IList<NormevexValue>> entry in timestampMap)
				{
					int index = indexMap[entry.Key];
					while (index < entry.Value.Count && entry.Value[index].TimeValue < lowerBound)
					{
						index++;
					}
					indexMap[entry.Key] = index;
				}
				bool inAll = true;
				foreach (KeyValuePair<CacheId, IList<NormevexValue>> entry in timestampMap)
				{
					int index = indexMap[entry.Key];
					if (index >= entry.Value.Count || !PreconditionExtensions.IsInRange(entry.Value[index].TimeValue, lowerBound, upperBound, true))
					{
						inAll = false;
						break;
					}
				}
				if (inAll)
				{
					synchedTimestamps.Add(timestamp);
				}
			}
			return synchedTimestamps;
		}

		private bool IsInTolerance(DateTime t1, DateTime t2)
		{
			return System.Math.Abs((t1 - t2).TotalMilliseconds) <= ToleranceForForwardSeekingWaveformInMs;
		}

		/// <summary>
		/// Looks up the waveform asset's parent and returns the first measurement element whose "Is
		/// Primary" attribute is true at the timestamp, or Guid&lt;IAsset&gt;.Empty when none is.
		/// The lookup goes through the cache under the "WF" prefix and the raw id.
		/// </summary>
		protected Guid<IAsset> GetPrimaryMeasurement(CacheId waveformId, DateTime timestamp)
		{
			return waveformToMeasurementCache.Check("WF", waveformId.Id, delegate(System.Guid id)
			{
				Guid<IAsset> waveformAssetId = Guid<IAsset>.FromRaw(id);
				Guid<IAsset> parent = Provider.GetParent(ref waveformAssetId);
				return Provider.GetElements(ref parent, NormevexAFElementType.Measurement).ToList().FirstOrDefault(delegate(Location measLoc)
				{
					bool result = false;
					if (measLoc != null)
					{
						Guid<IAsset> assetId = measLoc.AssetId;
						object attributeValue = Provider.GetAttributeValue(ref assetId, "Is Primary", timestamp, null, false, null);
						if (attributeValue != null)
						{
							result = Convert.ToBoolean(attributeValue);
						}
					}
					return result;
				})?.AssetId ?? Guid<IAsset>.Empty;
			});
		}

		/// <summary>
		/// all is true when called for one time source's local subscriber and false for the initial
		/// narrowing in GetDataForSubscriber.
		/// </summary>
		protected abstract DataSourceSubscriptionInfo GetWaveformSubscriptionInfo(DataSourceSubscriptionInfo subscriber, bool all, IList<Tuple<ITimeService, TimeChanges>> timeSources);

		/// <summary>
		/// Unit of the stored samples; ConvertWaveformSample converts from it to the unit GetToUnit
		/// returns.
		/// </summary>
		protected abstract Unit GetWaveformUnit(WaveformDataHelper wfHelper);

		/// <summary>
		/// The returned map is handed to the WaveformDataHelper created for the element.
		/// </summary>
		protected abstract IDictionary<CacheId, object> GetWaveformInfo(CacheId waveformId, DataSourceSubscriptionInfo subscriber);

		/// <summary>
		/// Called with a count of 6 for single-value elements.
		/// </summary>
		protected abstract IList<NormevexValue> GetWaveformTimestampsByCount(CacheId id, DateTime queryTimestamp, int count, System.Threading.CancellationTokenSource cancelToken);

		/// <summary>
		/// Called with the query range as the only range. Results feed GetSynchedTimestamps, whose
		/// forward-only cursors need them in ascending order.
		/// </summary>
		protected abstract IList<NormevexValue> GetWaveformTimestamps(CacheId id, IList<Range<DateTime>> timeRanges, System.Threading.CancellationTokenSource cancelToken);

		/// <summary>
		/// Each returned series is matched to a helper by Id; isForward chooses the direction from
		/// queryTime.
		/// </summary>
		protected abstract IList<TimeSeriesData> GetPairedWaveformSamples(IList<WaveformDataHelper> helpers, DateTime queryTime, DateTime endTime, bool isForward, bool isForwardOnly);

		/// <summary>
		/// maxSamples is the query size, 10 % above the helper's size in GetWaveform; the helper's
		/// own series is found by its Id.
		/// </summary>
		protected abstract IList<TimeSeriesData> GetWaveformSamples(WaveformDataHelper helper, DateTime queryTime, DateTime endTime, int maxSamples, bool isForward, bool isForwardOnly);
	}
}
