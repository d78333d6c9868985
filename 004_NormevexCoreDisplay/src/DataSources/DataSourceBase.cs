/*
 * Turns provider attribute values, buffered measurements and event records into TimeSeriesData
 * lists for display subscribers, and hands them to TheDataStore.Callback as tasks. Values pass
 * through collection-range null markers (for some ids), reference-data substitution, scale-factor
 * scaling and unit conversion, in that order, and each step works on the list or its points in
 * place. The polling path starts in GetCurrentSubscriptionData, which builds a temporary Running
 * time window and asks the overridable BaseSubscriberData for series. SendNewData then attaches
 * metadata and event data, enqueues the callback and returns the start time for the next query.
 * Unit lookups, value-attribute checks and event queries are memoized in instance caches, and the
 * event cache is emptied when the event connection service reports user event changes. Most public
 * IDataSource members do nothing or return defaults here, leaving the real behavior to derived
 * classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Service;
using Setpoint.Core.Extensions;
using System.Threading;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.DataSources
{
	/// <summary>
	/// Base class for data sources that get data from classic client
	/// </summary>
	public abstract class DataSourceBase : IDataSource, IClientService, IDataSourceEvents, IClientEvents
	{
		/// <summary>
		/// Default schedule for callbacks of subscribers that are neither many-valued nor
		/// single-valued; see EnqueueCallback.
		/// </summary>
		private readonly ScheduleType scheduleType;
		/// <summary>
		/// Source of attribute values, attributes, units and server time; it is also handed to
		/// MachineStatesReader and to temporary time services.
		/// </summary>
		protected IProvider Provider;
		protected readonly IProviderEvents ProviderEvents;
		protected string Name;
		/// <summary>
		/// May be null; every collection-range helper then treats the whole query window as
		/// collected.
		/// </summary>
		protected ICollectionRangeService CollectionRangeService;
		/// <summary>
		/// Never null after construction, because a null argument becomes an empty list;
		/// GetStaticValue queries each entry in list order.
		/// </summary>
		protected readonly IList<IBufferedDataRetrieval> BufferedDataSources;
		/// <summary>
		/// Decides whether reference values are applied or manual for the Target, Launch,
		/// RootCauseAnalysis and SetPoint time sources.
		/// </summary>
		protected readonly IReferenceDataService ReferenceDataService;
		/// <summary>
		/// When it is an EventDataConnectionService, its update and delete events clear the event
		/// cache; when it is null, GetEventData returns nothing.
		/// </summary>
		protected readonly IEventDataService EventDataService;
		/// <summary>
		/// Optional. When present and holding a time, its latest time joins server time in bounding
		/// subscription queries, and it receives the new last query time after each poll.
		/// </summary>
		private readonly IDataTime dataTimeService;

		/// <summary>
		/// Created from Provider in the constructor and used for machine-state points of limit
		/// attributes in GetAttributeValues; it has a public setter, so callers can swap it.
		/// </summary>
		public IDataStatusReader MachineStateReader { get; set; }

		protected readonly Object SubscribersLock = new Object();
		/// <summary>
		/// Unit lookups keyed by the string passed to Check: the Guid's string form in
		/// GetUnit(Guid) and the raw name in GetUnit(string).
		/// </summary>
		private readonly Cache<Unit, string, string> unitsCache =
			new Cache<Unit, string, string>((id, _) => id, 100, true);
		/// <summary>
		/// The key is the asset id text followed directly by the attribute name, as built by the
		/// key function.
		/// </summary>
		private readonly Cache<bool, string, Tuple<Guid<IAsset>, string>> isValueAttributeCache =
			new Cache<bool, string, Tuple<Guid<IAsset>, string>>((type, _) => type.Item1.ToString() + type.Item2, 50, true);
		/// <summary>
		/// Read only through the "Id" key by the GetCachedMeasurement methods; entries are keyed by
		/// CacheId.ToString(), so two ids with the same text share an entry.
		/// </summary>
		protected readonly Cache<IList<TimeSeriesData>, String, CacheId> DataCache =
			new Cache<IList<TimeSeriesData>, String, CacheId>((type, _) => type.ToString(), int.MaxValue, true);
		/// <summary>
		/// Holds the 20 most recently used event query results, keyed by every query parameter; a
		/// hit needs an exact match on asset, both times and both flags.
		/// </summary>
		private readonly LeastRecentlyUsedCache<GetEventDataParameters, IList<CmsEventRecordView>> eventCache =
			new LeastRecentlyUsedCache<GetEventDataParameters, IList<CmsEventRecordView>>(20);


		#region Constructor
		/// <summary>
		/// Stores the dependencies, snapshots the buffered sources and hooks event-cache
		/// invalidation; scheduleType defaults to Concurrent and dataTime to null.
		/// </summary>
		protected DataSourceBase(IProvider assetProvider, IProviderEvents assetProviderEvents, ICollectionRangeService collectionRangeService, IEnumerable<IBufferedDataRetrieval> bufferedDataSources, IReferenceDataService referenceDataService, IEventDataService eventDataService, String name, IDataTime dataTime = null, ScheduleType scheduleType = ScheduleType.Concurrent)
		{
			this.dataTimeService = dataTime;
			this.Provider = assetProvider;
			this.ProviderEvents = assetProviderEvents;
			this.Name = name;
			this.scheduleType = scheduleType;
			this.CollectionRangeService = collectionRangeService;
			// ToList copies the sequence, so later changes to the caller's enumerable don't change
			// which sources are queried.
			this.BufferedDataSources = bufferedDataSources != null ? bufferedDataSources.ToList() : new List<IBufferedDataRetrieval>();
			this.ReferenceDataService = referenceDataService;
			this.EventDataService = eventDataService;
			// Only this concrete service type exposes the change events; with any other
			// IEventDataService, only eviction drops cached event queries.
			if (EventDataService is EventDataConnectionService eventData)
			{
				eventData.UserEventDataUpdatedEvent += DataSourceBase_UserEventDataUpdatedEvent;
				eventData.UserEventDataDeletedEvent += DataSourceBase_UserEventDataUpdatedEvent;
			}
			// Must follow the Provider assignment, since the reader is built from it.
			this.MachineStateReader = new MachineStatesReader(Provider);
		}


		#endregion

		#region Overrides
		/// <summary>
		/// Starts the DataSource
		/// </summary>
		public virtual void Start() { }

		/// <summary>
		/// Enqueues the callback.
		/// </summary>
		/// <param name="subscriber">The subscriber.</param>
		/// <param name="data">The data.</param>
		protected void EnqueueCallback(DataSourceSubscriptionInfo subscriber, IList<TimeSeriesData> data)
		{
			// Do a conversion from UTC to local time.
			data.Each(tsd => tsd.ConvertToLocalTime());

			// By this point the points are already converted to local time in place, so the
			// caller's list is changed even when there is no callback.
			if (subscriber.Callback == null) return;

			// Don't want to be in the same single threaded queue, that client data sources use
			ScheduleType type = subscriber.HasManyValues() ? ScheduleType.Concurrent : this.scheduleType;
			// A many-valued subscriber runs Concurrent and any other uses the instance default,
			// but a single-value subscriber is forced to Serial last, so Serial wins if both
			// checks hold. Example: with a Serial default, a many-valued subscriber gets
			// Concurrent.
			if (subscriber.IsSingleValue())
			{
				type = ScheduleType.Serial;
			}
			// The task is created unstarted and registered under the subscriber id; the callback
			// receives the same list object that was just converted.
			TheDataStore.Callback.Add(subscriber.Id, new Task(() => subscriber.Callback(data)), type);
		}

		/// <summary>
		/// Returns true if the underlying data source is open for business
		/// </summary>
		/// <returns>true if active</returns>
		public virtual bool IsActive()
		{
			return Provider.IsActive();
		}

		/// <summary>
		/// Gets the data for subscriber.
		/// </summary>
		/// <param name="subscriptionInfo">The subscription information.</param>
		/// <param name="timeSources">The time source.</param>
		public virtual void GetDataForSubscriber(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources) { }

		/// <summary>
		/// The base implementation reports no rack, which makes GetCollectingRanges and
		/// GetDataWithinSourceRange pass data through unchanged unless a derived class supplies a
		/// rack id.
		/// </summary>
		protected virtual Guid<IAsset> GetRackId(in Guid<IAsset> elementId)
		{
			return Guid<IAsset>.Empty;
		}

		/// <summary>
		/// Returns the query range alone when there is no range service or no rack. Otherwise it
		/// returns whatever ranges the service reports for the rack and element inside the query
		/// range, which may be empty.
		/// </summary>
		protected IList<Range<DateTime>> GetCollectingRanges(Range<DateTime> queryTimeRange, in Guid<IAsset> elementId)
		{
			IList<Range<DateTime>> results = new List<Range<DateTime>> { queryTimeRange };
			if (CollectionRangeService == null)
				return results;

			var rackId = GetRackId(elementId);
			if (rackId != Guid.Empty)
				results = CollectionRangeService.GetCollectionRanges(rackId, elementId, queryTimeRange);
			return results;
		}

		/// <summary>
		/// Gets the correct data from the value provider. With or without range.
		/// </summary>
		/// <param name="idList">The id list.</param>
		/// <param name="dataTime">The data time.</param>
		/// <param name="useRange">if set to <c>true</c> [use range].</param>
		/// <param name="isFirst">if set to <c>true</c> [is first].</param>
		/// <param name="dataSource"></param>
		/// <returns>A list of time-series data</returns>
		protected IList<TimeSeriesData> GetDataValueProvider(IList<CacheId> idList, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> dataTime, bool useRange, bool isFirst, IBufferedDataRetrieval dataSource = null)
		{
			// Fetches each distinct id once through GetAttributeValues, then builds one result per
			// entry in idList, so duplicate ids with different unit or relationship settings each
			// get their own processed copy.
			List<TimeSeriesData> result = new List<TimeSeriesData>();
			List<CacheId> distinctMeasurements = idList.Distinct().ToList();
			List<TimeSeriesData> tsdList = new List<TimeSeriesData>();
			// Without useRange the window collapses to the query timestamp: start and end are both
			// dataTime.Item1 in UTC.
			var startRange = useRange ? dataTime.Item2.Start.ToUniversalTime() : dataTime.Item1.ToUniversalTime();
			var endRange = useRange ? dataTime.Item2.End.ToUniversalTime() : dataTime.Item1.ToUniversalTime();
			distinctMeasurements.Each(id => tsdList.Append(GetAttributeValues(dataTime, new List<CacheId>() { id }, startRange, endRange, isFirst, useRange, dataSource)));

			idList.Each(id =>
			{
				// The fetched series is found by IsSameId; an id with no fetched series is skipped
				// and gets no entry in the result.
				var tsd = tsdList.FirstOrDefault(id.IsSameId);
				if (tsd == null) return;

				IList<NormevexValue> newValues = tsd.Points.Select(p => p == null ? null : new NormevexValue(p.TimeValue, p.DataValue, p.Status)).ToList();
				// The reference, scaling and conversion steps below change the point objects in
				// place, so each entry in idList works on its own copy of the series points.
				if (id.RelationshipOrder == 0)
				{
					// Only ids with RelationshipOrder 0 get null markers at collection-range
					// boundaries, using the UTC start and end computed above as the query window.
					newValues = GetValidDataRanges(Guid<IAsset>.FromRaw(id.Id), newValues, Range<DateTime>.Create(startRange, endRange));
				}
				// Orders 2 and 4 without applied reference data are flagged. ConvertValues then
				// overwrites every point with 0 and NotOK status, but only when both units resolve
				// to the same base unit.
				var isCloned = (id.RelationshipOrder == 2 || id.RelationshipOrder == 4) && !ReferenceDataService.IsReferenceDataApplied(Guid<IAsset>.FromRaw(tsd.Id), (TimeSources)id.RelationshipOrder);
				// Order matters: reference data may replace the whole point list first, and
				// scaling and unit conversion then act on whatever remains.
				CheckReferenceData(id, newValues, (TimeSources)id.RelationshipOrder);
				CheckScaledData(id, newValues);
				ConvertValues(id, newValues, isCloned);
				// isFirst becomes the series' ClearData flag.
				result.Add(CreateTimeSeriesData(id, dataTime.Item2, dataTime.Item1, newValues, isFirst));
			});

			result.Each(tsd => tsd.ConvertToLocalTime());
			return result;
		}

		/// <summary>
		/// Keeps only values inside the rack's data range and always keeps null entries; without a
		/// range service or rack, the input list is returned as is.
		/// </summary>
		protected IList<NormevexValue> GetDataWithinSourceRange(in Guid<IAsset> id, IList<NormevexValue> currentValues, TimeSeriesMode mode)
		{
			IList<NormevexValue> result = currentValues;
			if (CollectionRangeService == null)
				return result;

			var rackId = GetRackId(id);
			if (rackId != Guid.Empty)
			{
				if (mode.Equals(TimeSeriesMode.Running))
				{
					// In Running mode the range service validates the rack range before it is
					// read.
					CollectionRangeService.CheckValidRange(rackId);
				}
				var dataRange = CollectionRangeService.GetDataRange(rackId);
				// Widens a bounded range by 2 seconds at each end, so values stamped just outside
				// it survive; example: 10:00:00–10:05:00 becomes 09:59:58–10:05:02. If either end
				// is MinValue or MaxValue, the range is used unwidened, since AddSeconds on those
				// limits would throw.
				if (dataRange.Start != DateTime.MinValue && dataRange.End != DateTime.MaxValue)
				{
					dataRange = new Range<DateTime>(dataRange.Start.AddSeconds(-2), dataRange.End.AddSeconds(2));
				}
				result = currentValues.Where(v => v == null || (v.TimeValue >= dataRange.Start && v.TimeValue <= dataRange.End)).ToList();
			}
			return result;
		}

		/// <summary>
		/// Inserts null entries where collection ranges start after the query start and where
		/// collection stops before the query end. results is the same list object as currentValues,
		/// so the caller's list changes in place, except after the NoData truncation, which returns
		/// a new list.
		/// </summary>
		protected IList<NormevexValue> GetValidDataRanges(in Guid<IAsset> id, IList<NormevexValue> currentValues, Range<DateTime> queryTimeRange)
		{
			IList<NormevexValue> results = currentValues;
			var collectionRanges = GetCollectingRanges(queryTimeRange, id);
			if (collectionRanges == null || ! collectionRanges.Any())
				return results;

			DateTime lastRangeEnd = DateTime.MaxValue;
			// True only for the first range, whose null goes to index 0; later ranges insert their
			// null just before their first value.
			var needToInsertNull = true;
			foreach (var range in collectionRanges)
			{
				// First non-null value at or after the range start, compared in UTC; if none
				// exists, no marker is added for this range.
				var targetNormevexValue = currentValues.FirstOrDefault(v => v != null && v.TimeValue.ToUniversalTime() >= range.Start.ToUniversalTime());
				if (targetNormevexValue != null && range.Start.ToUniversalTime() > queryTimeRange.Start.ToUniversalTime())
				{
					if (needToInsertNull)
					{
						results.Insert(0, null);
					}
					else
					{
						var index = results.IndexOf(targetNormevexValue);
						if (index >= 0)
						{
							results.Insert(index, null);
						}
					}
				}

				lastRangeEnd = range.End;
				needToInsertNull = false;
			}
			// When the last range ends before the query end, a null goes before the first value at
			// least one minute after that end, or at the end of the list if there is none.
			// Example: for query 10:00–12:00 with ranges 10:30–11:00 and 11:30–11:45, nulls go at
			// index 0, before the first value at or after 11:30, and before the first value at or
			// after 11:46.
			if (lastRangeEnd.ToUniversalTime() < queryTimeRange.End.ToUniversalTime())
			{
				var targetNormevexValue = currentValues.FirstOrDefault(v => v != null && v.TimeValue.ToUniversalTime() >= lastRangeEnd.AddMinutes(1).ToUniversalTime());
				if (targetNormevexValue != null)
				{
					var index = results.IndexOf(targetNormevexValue);
					results.Insert(index, null);
					if (targetNormevexValue.Status == (uint)DataStatus.NoData)
					{
						// For a NoData value, Take(index + 1) keeps everything up to and including
						// the inserted null and drops that value and all later ones.
						results = results.Take(index + 1).ToList();
					}
				}
				else
				{
					results.Add(null);
				}
			}
			return results;
		}

		/// <summary>
		/// Creates the time series data.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="queryRangeTime">The query range time.</param>
		/// <param name="queryTime">The query time.</param>
		/// <param name="values">The values.</param>
		/// <param name="clearData">if set to <c>true</c> [clear data].</param>
		/// <returns></returns>
		protected static TimeSeriesData CreateTimeSeriesData(CacheId id, Range<DateTime> queryRangeTime, DateTime queryTime, IList<NormevexValue> values, bool clearData)
		{
			// A null values list yields a null result, which callers add to their lists as is.
			// Otherwise the points are copied into a new list, but the NormevexValue objects
			// themselves are shared.
			TimeSeriesData result = null;
			if (values != null)
				result = new TimeSeriesData(id, queryRangeTime, queryTime)
				{
					Points = new List<NormevexValue>(values),
					ClearData = clearData,
				};
			return result;
		}

		/// <summary>
		/// Gets the attribute values.
		/// </summary>
		/// <param name="time">The time.</param>
		/// <param name="applicableAttributeIdList">The appl.</param>
		/// <param name="iterationStartTime">The iteration start time.</param>
		/// <param name="iterationEndTime">The iteration end time.</param>
		/// <param name="isFirst">if set to <c>true</c> [is first].</param>
		/// <param name="useRange">if set to <c>true</c> [use range].</param>
		/// <param name="dataSource"></param>
		/// <returns></returns>
		protected IList<TimeSeriesData> GetAttributeValues(Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time, List<CacheId> applicableAttributeIdList, DateTime iterationStartTime, DateTime iterationEndTime, bool isFirst, bool useRange, IBufferedDataRetrieval dataSource)
		{
			// Produces one series per id by reading the attribute once at the query timestamp
			// (time.Item1) and spreading points across each collection range, clamped to the
			// iteration window.
			List<TimeSeriesData> result = new List<TimeSeriesData>();
			foreach (var id in applicableAttributeIdList)
			{
				string attributeName = id.Attribute;
				// An empty attribute falls back to the SimulatedRunningSpeed attribute.
				if (attributeName.IsNullOrEmpty()) attributeName = "SimulatedRunningSpeed";
				List<NormevexValue> attributeValues = new List<NormevexValue>();
				// If Attribute Value
				Guid<IAsset> assetId = Guid<IAsset>.FromRaw(id.Id);
				object attributeValue = this.Provider.GetAttributeValue(assetId, attributeName, time.Item1, null, true, dataSource);
				AssetAttribute attribute = Provider.GetAttribute(assetId, attributeName);
				Unit fromUnit = GetUnit(id.UnitName);
				Unit toUnit = attribute != null ? GetUnit(attribute.UOM) : null;
				if (fromUnit != null && toUnit != null && Provider.GetPropertyMap().IsPreferenceDependent(attributeName)) toUnit.ConvertBack(fromUnit.Convert(Convert.ToSingle(attributeValue)));

				// Collection ranges for the asset inside the iteration window; with no range
				// service or rack, this is just the window itself.
				var rangeCollection = GetCollectingRanges(Range<DateTime>.Create(iterationStartTime, iterationEndTime), assetId);
				if (rangeCollection.Count > 0)
				{
					for (int idx = 0; idx < rangeCollection.Count; ++idx)
					{
						// Each range is clamped to the iteration window in UTC. Example: range
						// 09:00–10:30 with window 10:00–11:00 gives 10:00–10:30.
						var startRange = rangeCollection[idx].Start.ToUniversalTime() < iterationStartTime.ToUniversalTime()
							? iterationStartTime.ToUniversalTime()
							: rangeCollection[idx].Start.ToUniversalTime();
						var endRange = rangeCollection[idx].End.ToUniversalTime() > iterationEndTime.ToUniversalTime()
							? iterationEndTime.ToUniversalTime()
							: rangeCollection[idx].End.ToUniversalTime();
						if (attributeValue != null)
						{
							// Limit attributes draw a step line from machine states and their
							// state definitions; when there are no definitions, they fall back to
							// the plain attribute value.
							if (IsStateDefinitionAttribute(attributeName))
							{
								var allStateData = MachineStateReader.GetMachineStateByDataStatus(assetId, startRange, endRange, 1000, dataSource);
								var stateLimits = GetStateDefinitions(assetId, attributeName, time, dataSource);
								var processedLimitsAttr = stateLimits.IsNullOrEmpty()
									? ProcessAttribute(useRange, attributeValue, startRange, endRange)
									: ProcessLimitsAttribute(allStateData, stateLimits, startRange, endRange);
								attributeValues.Append(processedLimitsAttr);
							}
							else
							{
								attributeValues.Append(ProcessAttribute(useRange, attributeValue, startRange, endRange));
							}
							// A null separates consecutive ranges, and none follows the last
							// range. A null attribute value yields a series with no points.
							if (idx != rangeCollection.Count - 1)
							{
								attributeValues.Add(null);
							}
						}
					}
				}
				else
				{
					// Reached only when the range service returns an empty list; the whole window
					// is then used.
					attributeValues.Append(ProcessAttribute(useRange, attributeValue, iterationStartTime.ToUniversalTime(), iterationEndTime.ToUniversalTime()));
				}
				result.Add(CreateTimeSeriesData(id, time.Item2, time.Item1, attributeValues, isFirst));
			}
			result.Each(tsd => tsd.ConvertToLocalTime());
			return result;
		}

		/// <summary>
		/// Matches by substring, while GetStateDefinitions needs an exact name. A name that only
		/// contains one of these phrases gets no definitions and is drawn as a plain value.
		/// </summary>
		private static bool IsStateDefinitionAttribute(string attributeName)
		{
			return attributeName.Contains("Alert Over") ||
				attributeName.Contains("Alert Under") ||
				attributeName.Contains("Danger Over") ||
				attributeName.Contains("Danger Under");
		}

		/// <summary>
		/// Reads the matching state-definition attribute; anything other than a List&lt;float&gt;,
		/// including a missing value, yields null.
		/// </summary>
		private List<float> GetStateDefinitions(in Guid<IAsset> assetId, string attributeName, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time, IBufferedDataRetrieval dataSource)
		{
			var stateDefinitionName = attributeName switch
			{
				"Alert Over" => "AlertOverStateDefinitions",
				"Alert Under" => "AlertUnderStateDefinitions",
				"Danger Over" => "DangerOverStateDefinitions",
				"Danger Under" => "DangerUnderStateDefinitions",
				_ => null
			};
			var attrVal = stateDefinitionName == null ? null : this.Provider.GetAttributeValue(assetId, stateDefinitionName, time.Item1, null, true, dataSource);
			return attrVal as List<float>;
		}

		/// <summary>
		/// A list value becomes one point per element, all at startRange. A numeric scalar becomes
		/// a point at startRange; with useRange it also gets points every 30 minutes strictly
		/// before endRange plus one at endRange (example: 10:00–11:10 gives 10:00, 10:30, 11:00 and
		/// 11:10). Any other value, including null, yields an empty list.
		/// </summary>
		private static IList<NormevexValue> ProcessAttribute(bool useRange, object attributeValue, DateTime startRange, DateTime endRange)
		{
			IList<NormevexValue> attributeValues = new List<NormevexValue>();
			if (attributeValue is IList attributeValueAsList)
			{
				foreach (var value in attributeValueAsList.Cast<object>().ToList())
					attributeValues.Add(new NormevexValue(startRange, Convert.ToDouble(value), (uint)DataStatus.Valid));
			}
			else if (attributeValue != null && attributeValue.IsNumeric())
			{
				var val = Convert.ToDouble(attributeValue);
				attributeValues.Add(new NormevexValue(startRange, val, (uint)DataStatus.Valid));
				if (useRange)
				{
					for (var attributeRangeIndex = startRange.AddMinutes(30); attributeRangeIndex < endRange; attributeRangeIndex = attributeRangeIndex.AddMinutes(30))
						attributeValues.Add(new NormevexValue(attributeRangeIndex, val, (uint)DataStatus.Valid));

					attributeValues.Add(new NormevexValue(endRange, val, (uint)DataStatus.Valid));
				}
			}
			return attributeValues;
		}

		/// <summary>
		/// Converts machine states into a step line of limits. Each state value, read as an Int16,
		/// indexes the limits list, so states must be valid indices. With no states, limits[0] is
		/// drawn flat from startRange to endRange.
		/// </summary>
		private static IList<NormevexValue> ProcessLimitsAttribute(List<NormevexValue> overallStateValues, List<float> limits, DateTime startRange, DateTime endRange)
		{
			List<NormevexValue> attributeValues = new List<NormevexValue>();
			if (!overallStateValues.Any())
			{
				var limit = limits[0]; // UOS value.
				attributeValues.Add(new NormevexValue(startRange, limit, (uint)DataStatus.Valid));
				attributeValues.Add(new NormevexValue(endRange, limit, (uint)DataStatus.Valid));
				return attributeValues;
			}

			var lastLimit = 0.0;
			NormevexValue lastValue = null;
			foreach (var val in overallStateValues)
			{
				var overallState = Convert.ToInt16(val.DataValue);
				lastLimit = limits[overallState];
				var newValue = new NormevexValue(val.TimeValue, lastLimit, (uint)DataStatus.Valid);
				if (lastValue != null)
				{
					// One record for the state (the time we start recording this limit)
					// <data_ts>---+      +---<new_ts>
					//       ^     |      |     ^
					//       |     +XXXXXX+     |
					// <last_ds>   <last_ds>  <new_ds>

					// One for when the state is up to now
					//              +-------+---<new_ts>
					//              |       |      ^
					//              | ~~~~~~+~~~~~~+
					//              |       |      |
					//              +-------+----+       
					//                           <last_ds>
					var lastStateSpan = new NormevexValue(newValue.TimeValue.AddTicks(-1), lastValue.DataValue, lastValue.Status);
					// Example: states 1 at 10:00 and 2 at 10:20 with limits [5, 7, 9] give 7 at
					// 10:00, 7 one tick before 10:20, 9 at 10:20, and finally 9 at endRange.
					attributeValues.Add(lastStateSpan);
				}
				attributeValues.Add(newValue);
				lastValue = newValue;
			}

			// The last limit is extended to endRange.
			attributeValues.Add(new NormevexValue(endRange, lastLimit, (uint)DataStatus.Valid));
			return attributeValues;
		}


		/// <summary>
		/// Applies only to Target, Launch, RootCauseAnalysis and SetPoint, and only when a
		/// reference service exists. Manual reference data replaces all points with one Valid point
		/// at the local current time. Data that is neither manual nor applied becomes a single 0
		/// NotOK point, and applied reference data leaves the points untouched.
		/// </summary>
		protected void CheckReferenceData(CacheId measurementId, IList<NormevexValue> normevexValues, TimeSources timeSource)
		{
			if (!RequiresReferenceData(timeSource) || ReferenceDataService == null)
				return;

			var assetId = Guid<IAsset>.FromRaw(measurementId.Id);

			if (ReferenceDataService.IsManualReferenceData(ref assetId, timeSource))
			{
				ReferenceData measurementReferenceData = ReferenceDataService.GetReferenceDataRecord(ref assetId, timeSource);
				normevexValues.Clear();
				Unit referenceValueUnit = GetFromUnit(measurementId);
				Unit measurementRefernceDataValueUnit = GetUnit(measurementReferenceData.UnitId);
				// The manual value is converted from its stored unit into the measurement unit
				// only when both share a ConversionUnitId; otherwise it is used unconverted.
				var value = referenceValueUnit.ConversionUnitId == measurementRefernceDataValueUnit.ConversionUnitId ?
					referenceValueUnit.ConvertBack(measurementRefernceDataValueUnit.Convert(measurementReferenceData.ManualReferenceValue)) : measurementReferenceData.ManualReferenceValue;
				normevexValues.Add(new NormevexValue(DateTime.Now, value, (uint)DataStatus.Valid));
			}
			else if (!ReferenceDataService.IsReferenceDataApplied(ref assetId, timeSource))
			{
				normevexValues.Clear();
				normevexValues.Add(new NormevexValue(DateTime.Now, 0, (uint)DataStatus.NotOK));
			}
		}

		protected static bool RequiresReferenceData(TimeSources timeSourceId)
		{
			return (timeSourceId == TimeSources.Target || timeSourceId == TimeSources.Launch || timeSourceId == TimeSources.RootCauseAnalysis || timeSourceId == TimeSources.SetPoint);
		}

		/// <summary>
		/// Runs only for the ScaledData attribute (case-insensitive) and changes points in place.
		/// Each non-null value becomes value / scaleFactor * 1000, then passes through
		/// toUnit.ConvertScaleTo with the source unit when both units are found. Example: value 2
		/// with factor 4 gives 500.
		/// </summary>
		protected void CheckScaledData(CacheId measurementId, IList<NormevexValue> resultValues)
		{
			if (String.Compare(measurementId.Attribute, "ScaledData", true) != 0)
				return;

			var assetId = Guid<IAsset>.FromRaw(measurementId.Id);
			var scaleFactorObj = Provider.GetAttributeValue(assetId, "Scale Factor", DateTime.Now, null);
			if (scaleFactorObj != null)
			{
				var unitId = Guid.Empty;
				var unitIdObj = Provider.GetAttributeValue(assetId, "Scale Factor UOM ID", DateTime.Now, null);
				if (unitIdObj != null)
				{
					unitId = (Guid)unitIdObj;
					// A meter-based factor is multiplied by 1,000,000 before the division.
					if (unitId == Unit.MeterId)
						scaleFactorObj = Convert.ToSingle(scaleFactorObj) * 1000000;
				}
				var scaleFactor = Convert.ToSingle(scaleFactorObj);
				// A zero factor leaves the values unchanged, which avoids division by zero.
				if (scaleFactor != 0)
				{
					var fromUnit = GetFromUnit(measurementId);
					var toUnit = GetUnit(unitId);
					foreach (var mv in resultValues)
					{
						if (mv != null)
						{
							var convertedDataValue = Convert.ToSingle(mv.DataValue / scaleFactor * 1000);
							if (toUnit != null && fromUnit != null)
								convertedDataValue = toUnit.ConvertScaleTo(convertedDataValue, fromUnit);
							mv.DataValue = convertedDataValue;
						}
					}
				}
			}
		}

		/// <summary>
		/// Converts non-null points in place from the source unit to the id's target unit and
		/// returns the same list. Because | binds tighter than &amp;&amp;, the condition needs both
		/// units with the same base unit plus either different unit ids or forceInvalid; when a
		/// unit is missing, forceInvalid has no effect.
		/// </summary>
		protected IList<NormevexValue> ConvertValues(CacheId id, IList<NormevexValue> rawValues, bool forceInvalid = false)
		{
			IList<NormevexValue> values = rawValues;
			Unit fromUnit = GetFromUnit(id);
			Unit toUnit = id.UnitName.IsNotNullOrEmpty() ? GetToUnit(id) : null;
			if (toUnit != null && toUnit.BaseUnit != null && fromUnit != null && fromUnit.BaseUnit != null &&
			    toUnit.BaseUnit.Id == fromUnit.BaseUnit.Id && toUnit.Id != fromUnit.Id | forceInvalid)
			{
				foreach (var mv in rawValues.Where(mv => mv != null))
				{
					mv.DataValue = toUnit.ConvertBack(fromUnit.Convert((float)mv.DataValue));
					if (forceInvalid)
					{
						// With forceInvalid the converted value is discarded: the point ends as 0
						// with NotOK status.
						mv.DataValue = 0;
						mv.Status = (uint)DataStatus.NotOK;
					}
				}
			}
			return values;
		}

		/// <summary>
		/// Returns a copy of the first cached series only when its requested range matches the
		/// given range to the tick; otherwise it returns null.
		/// </summary>
		protected TimeSeriesData GetCachedMeasurement(Range<DateTime> measurementTimeRange, CacheId measurementCacheId)
		{
			var cachedDataRange = DataCache.Check("Id", measurementCacheId, _ => null);

			if (cachedDataRange != null && cachedDataRange.Count > 0)
			{
				var firstData = cachedDataRange.FirstOrDefault();
				if (firstData != null
					&& firstData.RequestedTimeRange.Start.Ticks == measurementTimeRange.Start.Ticks
					&& firstData.RequestedTimeRange.End.Ticks == measurementTimeRange.End.Ticks)
				{
					return CloneTimeSeriesData(firstData);
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the same exact-tick match on the first entry, but returns copies of the whole
		/// cached list.
		/// </summary>
		protected IList<TimeSeriesData> GetCachedMeasurementRange(Range<DateTime> measurementTimeRange, CacheId measurementCacheId)
		{
			var cachedDataRange = DataCache.Check("Id", measurementCacheId, _ => null);

			if (cachedDataRange != null && cachedDataRange.FirstOrDefault() != null)
			{
				if (cachedDataRange.First().RequestedTimeRange.Start.Ticks == measurementTimeRange.Start.Ticks)
				{
					if (cachedDataRange.First().RequestedTimeRange.End.Ticks == measurementTimeRange.End.Ticks)
					{
						return CloneTimeSeriesDataList(cachedDataRange);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Each copy carries a new CacheId built from the cached fields with both string arguments
		/// empty, and a new points list that still shares the point objects.
		/// </summary>
		protected static IList<TimeSeriesData> CloneTimeSeriesDataList(IList<TimeSeriesData> original)
		{
			var result = new List<TimeSeriesData>();
			foreach (var item in original)
			{
				result.Add(new TimeSeriesData(new CacheId(item.Id, item.AssociatedId, item.Attribute, String.Empty, item.RelationshipTypeID, item.RelationshipOrder, ""), item.RequestedTimeRange, item.RequestedTimestamp)
				{
					ClearData = item.ClearData,
					DataType = item.DataType,
					Error = item.Error,
					Points = new List<NormevexValue>(item.Points)
				});
			}
			return result;
		}

		protected virtual NormevexValue GetStaticValue(CacheId id, DateTime queryTimestamp)
		{
			// Queries every buffered source, with no early exit, and returns the first non-null
			// value in source order; with no sources the result is null.
			return this.BufferedDataSources.Aggregate((IList<NormevexValue>)new List<NormevexValue>(), (l, p) => l.Append(GetStaticValueInner(id, queryTimestamp, p))).FirstOrDefault(val => val != null);
		}

		protected static NormevexValue GetStaticValueInner(CacheId id, DateTime queryTimestamp, IBufferedDataRetrieval dataSource)
		{
			NormevexValue result = null;
			// Static values are always read from the fast trend at the query time in UTC.
			var value = dataSource.GetValue(CrashFileTypes.FastTrend, new List<CacheId>() {id}, queryTimestamp.ToUniversalTime());
			// Returns the first point of the first series, or null when the source returns
			// nothing.
			if (value != null && value.Count > 0)
			{
				var data = value.FirstOrDefault();
				if (data != null && data.Points.Count > 0)
				{
					result = data.Points.FirstOrDefault();
				}
			}
			return result;
		}

		/// <summary>
		/// Copies a single series the same way as CloneTimeSeriesDataList: a new id and points
		/// list, but shared point objects.
		/// </summary>
		private static TimeSeriesData CloneTimeSeriesData(TimeSeriesData original)
		{
			return new TimeSeriesData(new CacheId(original.Id, original.AssociatedId, original.Attribute, String.Empty, original.RelationshipTypeID, original.RelationshipOrder, ""), original.RequestedTimeRange, original.RequestedTimestamp)
			{
				ClearData = original.ClearData,
				DataType = original.DataType,
				Error = original.Error,
				Points = new List<NormevexValue>(original.Points)
			};
		}

		/// <summary>
		/// True when a changed time source is bound to some element, meaning its RelationshipOrder
		/// equals the TimeSourceId. A range change counts only for elements that are not
		/// single-value references, and a timestamp change only for single-value ones. The check
		/// stops at the first match.
		/// </summary>
		protected static bool UpdateNeeded(DataSourceSubscriptionInfo subscriber, IList<Tuple<ITimeService, TimeChanges>> timeSources)
		{
			var result = false;
			List<CacheId> allElements = new List<CacheId>(subscriber.Elements);
			// Associated elements join the check through this copy, so the subscriber's lists
			// aren't changed by it.
			allElements.Append(subscriber.AssociatedElements);
			foreach (var timeSource in timeSources)
			{
				if (timeSource.Item2.HasFlag(TimeChanges.TimeRangeHasChanged) &&
					allElements.Any(e => e.RelationshipOrder == (int)timeSource.Item1.TimeSourceId && !DataReference.IsSingleValueReference(e.RelationshipTypeId)))
				{
					result = true;
					break;
				}
				if (timeSource.Item2.HasFlag(TimeChanges.TimestampHasChanged) &&
					allElements.Any(e => e.RelationshipOrder == (int)timeSource.Item1.TimeSourceId && DataReference.IsSingleValueReference(e.RelationshipTypeId)))
				{
					// Side effect: on a timestamp change, compressor map elements are removed from
					// the subscriber's Elements list.
					ExcludeOperatingPointScalars(subscriber.Elements);
					result = true;
					break;
				}
			}
			return result;
		}

		private static void ExcludeOperatingPointScalars(IList<CacheId> subscriptionElements)
		{
			// ToList snapshots the matches first, so removing from the list doesn't disturb the
			// enumeration.
			subscriptionElements.Where(e => DataReference.IsCompressorMapData(e.RelationshipTypeId))
				.ToList()
				.ForEach(x => subscriptionElements.Remove(x));
		}

        /// <summary>
        /// Sends one empty series with ClearData set per subscriber element, stamped with the
        /// DataCollection source's timestamp and range, when a range change hits a non-single-value
        /// element. Returns false when no such change occurs or no DataCollection source exists.
        /// </summary>
        protected Boolean ClearData(DataSourceSubscriptionInfo subscriber, IList<Tuple<ITimeService, TimeChanges>> timeSources)
		{
			var clearDataPackage = new List<TimeSeriesData>();
			var dataTime = timeSources.FirstOrDefault(ts => ts.Item1 != null && ts.Item1.TimeSourceId == TimeSources.DataCollection);
			var needsUpdate = false;
			var useRange = false;
			foreach (var timeSource in timeSources)
			{
				if (timeSource.Item2.HasFlag(TimeChanges.TimeRangeHasChanged) &&
				    subscriber.Elements.Any(e => e.RelationshipOrder == (int) timeSource.Item1.TimeSourceId && !DataReference.IsSingleValueReference(e.RelationshipTypeId)))
				{
					needsUpdate = true;
					useRange = true;
				}
			}

			if (!needsUpdate || dataTime?.Item1 == null)
				return false;
			bool result = false;
			var dataTimeData = dataTime.Item1.GetTime(CacheId.Empty);

			if (dataTimeData.Item3 != TimeSeriesMode.Frozen || useRange)
			{
				subscriber.Elements.Each(id =>
				{
					clearDataPackage.Add(new TimeSeriesData(id, dataTimeData.Item2, dataTimeData.Item1)
                    {
                        ClearData = true,
                    });
				});
				if (clearDataPackage.Count > 0)
				{
					EnqueueCallback(subscriber, clearDataPackage);
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Looks up the unit by UnitName, passed as both the name and description arguments; a
		/// result that isn't a Unit gives null.
		/// </summary>
		protected virtual Unit GetToUnit(CacheId toUnitId)
		{
			return Provider.GetUnitOfMeasurement(toUnitId.UnitName, toUnitId.UnitName) as Unit;
		}

		/// <summary>
		/// Lookup order for ScaledData is the Scale Factor UOM ID unit, or for the meter id the
		/// unit it converts to. Other attributes use the attribute's UOM, and the asset's
		/// Measurement Unit Id is the fallback. An integrated unit is then replaced by the
		/// provider's unit looked up by its name and description.
		/// </summary>
		protected Unit GetFromUnit(CacheId id)
		{
			Unit fromUnit = null;
			var assetId = Guid<IAsset>.FromRaw(id.Id);
			if (String.Compare(id.Attribute, "ScaledData", true) == 0)
			{
				var unitIdObj = Provider.GetAttributeValue(assetId, "Scale Factor UOM ID", DateTime.UtcNow, null);
				if (unitIdObj != null)
				{
					if ((Guid)unitIdObj == Unit.MeterId)
					{
						var meterUnit = GetUnit((Guid)unitIdObj);
						if (meterUnit != null) fromUnit = GetUnit(meterUnit.ConversionUnitId);
					}
					else
					{
						fromUnit = GetUnit((Guid)unitIdObj);
					}
				}
			}
			else if (id.Attribute.IsNotNullOrEmpty())
			{
				var attr = Provider.GetAttribute(assetId, id.Attribute);
				if (attr != null)
				{
					fromUnit = GetUnit(attr.UOM);
				}
			}

			if (fromUnit == null)
			{
				var unitIdObj = Provider.GetAttributeValue(assetId, "Measurement Unit Id", DateTime.UtcNow, null);
				if (unitIdObj != null)
					fromUnit = GetUnit((Guid)unitIdObj);
			}
			if (fromUnit != null && fromUnit.IsIntegrated)
				fromUnit = Provider.GetUnitOfMeasurement(fromUnit.Name, fromUnit.Description) as Unit;
			return fromUnit;
		}

		protected Unit GetUnit(Guid unitId)
		{
			// On a cache miss, scans all domain Unit records for the id; the result is cached
			// under the Guid text.
			return unitsCache.Check("", unitId.ToString(), (_) => All.AllStores[Stores.Domain].All(new Unit()).FirstOrDefault(u => u.Id == unitId));
		}

		protected Unit GetUnit(string unitName)
		{
			// Matches non-integrated units whose name or description equals the given text
			// case-insensitively, either translated or raw; the first match in store order wins.
			return unitsCache.Check("", unitName, (_) => All.AllStores[Stores.Domain].All(new Unit()).FirstOrDefault(u => !u.IsIntegrated && (String.Compare(u.Name.TranslateGeneratedString(true), unitName, true) == 0
				|| String.Compare(u.Description.TranslateGeneratedString(true), unitName, true) == 0
				|| String.Compare(u.Name, unitName, true) == 0
				|| String.Compare(u.Description, unitName, true) == 0)));
		}
		#endregion
		#region IDataSource implementation
		/// <summary>
		/// Subscribes for data.
		/// </summary>
		/// <param name="subscriptionInfo">The subscription information.</param>
		/// <param name="timeSources">The time sources.</param>
		public virtual void SubscribeForData(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources) { }

		/// <summary>
		/// Unsubscribes for data.
		/// </summary>
		/// <param name="subscriptionInfo">The subscription information.</param>
		public virtual void UnsubscribeForData(DataSourceSubscriptionInfo subscriptionInfo) { }

		/// <summary>
		/// Gets number of data for specific measurement within the given range
		/// </summary>
		/// <param name="id">the measurement type ID for which to retrieve the count of data</param>
		/// <param name="timeSource">Time span to retrieve the data count for</param>
		/// <param name="cancelToken">Control for aborting the operation</param>
		/// <returns>number of data found within the given range</returns>
		public virtual int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken)
		{
			return 0;
		}

		/// <summary>
		/// Gets the data.
		/// </summary>
		/// <param name="idList">The measurement type ID list for which to retrieve data</param>
		/// <param name="timeSources">Time span to retrieve data for</param>
		/// <param name="algorithm">Describes the way to retrieve data from the data source</param>
		/// <param name="maxSamples">Maximum number of samples</param>
		/// <param name="cancelToken">Control for aborting the operation</param>
		/// <returns>An enumerable list of time series data for a series of measurement type ID's based on time span</returns>
		public virtual IEnumerable<IList<TimeSeriesData>> GetData(IList<CacheId> idList, IList<ITimeService> timeSources, DataRetrievalAlgorithm algorithm, int maxSamples, CancellationTokenSource cancelToken)
		{
			// The default returns null, not an empty sequence, so callers of a source that doesn't
			// override this must handle null.
			return null;
		}
		#endregion
		#region Client Service Methods
		/// <summary>
		/// Raised when the data of a subscription should be refreshed.
		/// </summary>
		public event Action<Guid> RefreshEvent;

		/// <summary>
		/// Raises <see cref="RefreshEvent"/> for the given subscription on a background task.
		/// </summary>
		public virtual void Refresh(Guid subscriptionId)
		{
			// Handlers run on a thread-pool task, so Refresh returns before they finish; with no
			// handlers nothing happens.
			Task.Factory.StartNew(() => RefreshEvent?.Invoke(subscriptionId));
		}

		/// <summary>
		/// Registers the events of the given service
		/// </summary>
		/// <param name="repository">the service to register the events</param>
		public virtual void RegisterEvents(IService repository)
		{
			repository.Register();
		}

		/// <summary>
		/// Called periodically; does nothing by default.
		/// </summary>
		public virtual void HeartBeat()
		{
		}
		#endregion
		#region protected methods
		/// <summary>
		/// The default yields no series, which makes SendNewData return the query start unchanged
		/// and enqueue nothing.
		/// </summary>
		protected virtual IList<TimeSeriesData> BaseSubscriberData(List<Tuple<ITimeService, TimeChanges>> timeServiceChanges, DataSourceSubscriptionInfo subscriber, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, DataRetrievalAlgorithm algorithm)
		{
			return new List<TimeSeriesData>();
		}

		#region Data Subscription
		/// <summary>
		/// Builds a throwaway DataCollection time service in Running mode that carries the capped
		/// window and shares the data-time service.
		/// </summary>
		private ITimeService GetTemporaryTime(DateTime timestamp, Range<DateTime> range)
		{
			ITimeService time = new TimeAndModeService(TimeSources.DataCollection, Provider, ProviderEvents, null, null, null, "TempTimeService", dataTimeService);
			time.SetTimeAndMode(timestamp, range, TimeSeriesMode.Running);
			return time;
		}

		/// <summary>
		/// Polls new data for a subscriber over a window ending at the latest known time and
		/// returns the start time for the next poll.
		/// </summary>
		protected DateTime GetCurrentSubscriptionData(DataSourceSubscriptionInfo subscriber, IList<ITimeService> timeSources, DateTime queryTime, int maxMinutesToQuery, int secondsFromLastQuery, DataRetrievalAlgorithm algorithm)
		{
			var serverTime = Provider.GetServerTime();
			// Latest time is the later of server time and the data-time service's time (as local),
			// shifted by secondsFromLastQuery. Example: server time 12:00:00, no data-time value,
			// offset 0, maxMinutesToQuery 5 and queryTime 11:50 give the window 11:55–12:00, since
			// the start is capped 5 minutes back.
			var lastestTime = (dataTimeService != null && dataTimeService.HasTime() ? dataTimeService.GetTime().ToLocalTime() : serverTime).Max(serverTime);
			lastestTime = lastestTime.AddSeconds(secondsFromLastQuery);

			var timestamp = lastestTime.Subtract(new TimeSpan(0, maxMinutesToQuery, 0));
			var cappedQueryTime = queryTime.Max(timestamp);
			var trimmedDataTimeService = GetTemporaryTime(lastestTime.ToLocalTime(), new Range<DateTime>(cappedQueryTime.ToLocalTime(), lastestTime.ToLocalTime()));
			
			// Every other time source is reported as fully changed, and the temporary window takes
			// the place of the caller's DataCollection source.
			var options = timeSources.Where(ts => ts.TimeSourceId != TimeSources.DataCollection).ToList().ConvertAll(ts => Tuple.Create(ts, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged));
			options.Add(Tuple.Create(trimmedDataTimeService, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged));
			var sampleCountMap = new Dictionary<CacheId, CollectionTimeAndCount>();
			// Derived code gets a copy with fresh element lists and a null second argument, so
			// changes to those lists don't reach the real subscriber; SendNewData still uses the
			// original.
			var subscriberCopy = new DataSourceSubscriptionInfo(subscriber.Id, null, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount)
			{
				AssociatedElements = subscriber.AssociatedElements.ToList(),
				Elements = subscriber.Elements.ToList(),
				OtherElements = subscriber.OtherElements.ToList()
			};

			// The real DataCollection source, not the temporary one, drives the event data added
			// in SendNewData.
			var newLastQueryTime = SendNewData(cappedQueryTime, 
				BaseSubscriberData(options, subscriberCopy, sampleCountMap, algorithm), 
				subscriber, sampleCountMap, 
				timeSources.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.DataCollection));

			dataTimeService?.SetLatestTime(newLastQueryTime);//Injecting it to try to cut down on dependency injection registering code on every data source.
			if (algorithm != DataRetrievalAlgorithm.NearestValue)
			{
				// To allow the client to upload the CMS PI_ASSET table we need to let the database be a bit older before querying for the new data.
				// This is needed as the query for events, like running, do an additional lookup on the CMS PI element table, and can
				// cause overlapping queries resulting in the client being disconnected. It seems if we do 10 seconds down, we do not 
				// have this issue.
				newLastQueryTime = newLastQueryTime.Subtract(new TimeSpan(0, 0, 10));
			}

			return newLastQueryTime;
		}

		/// <summary>
		/// Checks to see if the values should force a resample after scrubbing
		/// </summary>
		/// <param name="subscriber">subscriber data</param>
		/// <param name="key">The measurement type ID that's being updated</param>
		/// <param name="sampleCountAndTime">count and timestamps of data</param>
		/// <param name="dataToUpdate">the actual data</param>
		/// <returns>true if samples changed</returns>
		protected virtual bool UpdateSampleCount(DataSourceSubscriptionInfo subscriber, CacheId key, CollectionTimeAndCount sampleCountAndTime, IList<NormevexValue> dataToUpdate)
		{
			return false;
		}

		/// <summary>
		/// Attaches subscriber metadata to matching series, adds event data, enqueues one callback
		/// when any series has points, and returns the new query start. With no series, or none
		/// with points, lastQueryTime comes back unchanged, so the same window is queried again.
		/// </summary>
		private DateTime SendNewData(DateTime lastQueryTime, IList<TimeSeriesData> tsdList, DataSourceSubscriptionInfo subscriber, IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap, ITimeService userTimeSource)
		{
			var newLastQueryTime = lastQueryTime;
			var latestUpdate = newLastQueryTime;
			if (tsdList.Any())
			{
				var packageCandidates = new List<TimeSeriesData>();
				var newLastUpdateMap = new Dictionary<Guid, DateTime>();
				foreach (var element in subscriber.Elements)
				{
					if (!DataReference.IsManyEventReference(element.RelationshipTypeId))
					{
						// Tracks, per element id, the time of its newest point; many-event
						// elements aren't tracked.
						newLastUpdateMap[element.Id] = lastQueryTime;
					}

					// Elements with sample-count state let UpdateSampleCount inspect their points,
					// or an empty list when no series matches; its result is ignored here.
					if (sampleCountMap.TryGetValue(element, out var sampleCountAndTime))
					{
						IList<NormevexValue> dataToUpdate = new List<NormevexValue>();
						var existingDataEntry = tsdList.FirstOrDefault(tsd => tsd.GetId() == element);
						if (existingDataEntry != null)
						{
							dataToUpdate = existingDataEntry.Points;
						}
						UpdateSampleCount(subscriber, element, sampleCountAndTime, dataToUpdate);
					}

					var remoteElement = new CacheId(element);
					var tsd = tsdList.FirstOrDefault(tsd => remoteElement.IsSameId(tsd));
					if (tsd != null)
					{
						if (element.RelationshipOrder == (int)TimeSources.DataCollection)
						{
							// Only DataCollection-bound elements get RequestedStart reset to the
							// query start; the associated and other elements below always do.
							tsd.RequestedStart = lastQueryTime;
						}
						tsd.ClearData = false;
						tsd.AssociatedId = element.AssociatedId;
						tsd.Attribute = element.Attribute;
						tsd.RelationshipOrder = element.RelationshipOrder;
						tsd.RelationshipTypeID = element.RelationshipTypeId;
						packageCandidates.Add(tsd);

						if (tsd.Points.Any() && !DataReference.IsManyEventReference(element.RelationshipTypeId))
						{
							var lastPasttime = tsd.Points.Last();
							// A trailing null point or a single-value element doesn't advance the
							// element's time.
							if (lastPasttime != null && lastPasttime.TimeValue > newLastUpdateMap[element.Id] && !DataReference.IsSingleValueReference(element.RelationshipTypeId))
							{
								newLastUpdateMap[element.Id] = lastPasttime.TimeValue;
							}
						}
					}
				}

				if (newLastUpdateMap.Any())
				{
					// The earliest tracked time wins, so the next query starts at the slowest
					// element's newest point. Example: newest points at 12:00:05 and 12:00:02 give
					// 12:00:02.
					latestUpdate = newLastUpdateMap.Min(kvp => kvp.Value);
				}

				foreach (var assEl in new List<CacheId>().Append(subscriber.AssociatedElements).Append(subscriber.OtherElements))
				{
					var tsd = tsdList.FirstOrDefault(tsd => assEl.IsSameId(tsd));
					if (tsd != null)
					{
						tsd.RequestedStart = lastQueryTime;
						tsd.ClearData = false;
						tsd.AssociatedId = assEl.AssociatedId;
						tsd.Attribute = assEl.Attribute;
						tsd.RelationshipOrder = assEl.RelationshipOrder;
						tsd.RelationshipTypeID = assEl.RelationshipTypeId;
						packageCandidates.Add(tsd);
					}
				}
				// Event series are added with previous states included, using the real
				// DataCollection time source.
				packageCandidates.Append(this.GetEventData(subscriber, userTimeSource, true));
				if (packageCandidates.Count > 0)
				{
					if (packageCandidates.Any(tsd => tsd.Points.Any()))
					{
						newLastQueryTime = latestUpdate;
						EnqueueCallback(subscriber, packageCandidates);
					}
				}
			}
			return newLastQueryTime;
		}

		/// <summary>
		/// True only when an element is bound to DataCollection and its encoded attribute lacks the
		/// configuration parameter delimiter; the first such element decides.
		/// </summary>
		public static bool IsOkToSubscribe(DataSourceSubscriptionInfo subscriptionInfo)
		{
			var result = false;
			var timeElement = subscriptionInfo.Elements.FirstOrDefault(el => el.RelationshipOrder == (int)TimeSources.DataCollection);
			if (timeElement != null)
			{
				result = !(timeElement.AttributeWithEncoding.Contains(CacheId.ConfigurationParameter_Delimiter));
			}
			return result;
		}

		/// <summary>
		/// Returns the cached result for identical parameters, or else queries the service for this
		/// single asset. A null reply is stored as an empty list, so repeated identical queries
		/// don't reach the service again until eviction or invalidation.
		/// </summary>
		private IList<CmsEventRecordView> GetEventDataCached(IEventDataService service, in Guid<IAsset> subscriberId, 
			DateTime fromTime, DateTime toTime, bool isRunning, bool isExport)
		{
			var cacheKey = new GetEventDataParameters
			{
				SubscriberId = subscriberId,
				FromTime = fromTime,
				ToTime = toTime,
				IsRunning = isRunning,
				IsExport = isExport,
			};

			if (eventCache.TryGetValue(cacheKey, out var result))
			{
				Log.AtDebug($"{result.Count} event frames from cache " +
					$"(size {eventCache.Size}, hit ratio {eventCache.HitRatio:F2}) for {cacheKey}");
				return result;
			}

			result = service.GetEventData(new List<Guid<IAsset>>{subscriberId}, 
				fromTime, toTime, isRunning, isExport) ?? new List<CmsEventRecordView>();
			eventCache.Add(cacheKey, result);
			return result;
		}

		private void DataSourceBase_UserEventDataUpdatedEvent(IList<CmsEventRecordView> obj)
		{
			// Any user event update or delete drops all cached queries, whatever records changed.
			eventCache.Clear();
		}

		/// <summary>
		/// Builds one series of event values per many-event element over the time source's range.
		/// Returns an empty list when there are no such elements, no event service or no time
		/// source.
		/// </summary>
		protected IList<TimeSeriesData> GetEventData(DataSourceSubscriptionInfo subscribers, ITimeService userTimeSource, bool includePreviousStateWhenRunning)
		{
			IList<TimeSeriesData> result = new List<TimeSeriesData>();
			var elements = subscribers.Elements.Where(el => DataReference.IsManyEventReference(el.RelationshipTypeId)).ToList();
			if (!elements.Any() || EventDataService == null || userTimeSource == null)
				return result;

			var helper = new DataTranslationHelper();
			var timeAndMode = userTimeSource.GetTime(CacheId.Empty);
			// Events are fetched once per distinct asset id, so duplicate elements share the same
			// list; the Running flag is part of the cache key.
			var eventLists = elements.DistinctBy(s => s.Id).ToDictionary(s => s.Id,
				s => GetEventDataCached(EventDataService, Guid<IAsset>.FromRaw(s.Id),
					timeAndMode.Item2.Start, timeAndMode.Item2.End, timeAndMode.Item3 == TimeSeriesMode.Running, false));
			foreach(var subscriberId in elements)
			{
				var tempEventList = eventLists[subscriberId.Id];
				// In Running mode without previous states, only events whose cursor time lies
				// inside the range are kept, compared in UTC with both ends inclusive.
				if (timeAndMode.Item3 == TimeSeriesMode.Running && !includePreviousStateWhenRunning)
				{
					tempEventList = tempEventList.Where(ev =>
					{
						return ev.Event.CursorTime.ToUniversalTime() >= timeAndMode.Item2.Start.ToUniversalTime() &&
						       ev.Event.CursorTime.ToUniversalTime() <= timeAndMode.Item2.End.ToUniversalTime();
					}).ToList();
				}
				// Record values take the DateTimeKind of the range start.
				result.Add(new TimeSeriesData(subscriberId, timeAndMode.Item2, timeAndMode.Item1)
				{
					Points = helper.RecordToNormevexValuesRange(
							tempEventList
							.ToList().ConvertAll(ev => (Record) ev), timeAndMode.Item2.Start.Kind),
				});
			}
			return result;
		}

		/// <summary>
		/// Caches, per asset and attribute, whether any of the three FileStaticDataSource checks
		/// holds; the checks run in order and stop at the first true.
		/// </summary>
		protected virtual bool IsValueAttribute(in Guid<IAsset> assetId, string attributeName)
		{
			var input = Tuple.Create(assetId, attributeName);
			return isValueAttributeCache.Check(nameof(assetId), input, _ => {
				return FileStaticDataSource.HasDefaultDataReferenceValue(input.Item1, attributeName, this.Provider)
				       || FileStaticDataSource.IsConstantMeasurement(input.Item1, this.Provider)
				       || FileStaticDataSource.IsPiPointArray(input.Item1, attributeName, this.Provider);
			});
		}
		#endregion
		#endregion
	}
}
