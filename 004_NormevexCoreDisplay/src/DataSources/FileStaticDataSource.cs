/*
 * Reads buffered fast-trend recordings from whichever injected retrieval source reports itself
 * active, for static-data subscription elements. Elements are first filtered by reference kind,
 * then grouped per time service. Plain data attributes are queried from the active source, while
 * value attributes go through GetDataValueProvider. Ids are mapped to the underlying attribute ids
 * before querying (AssignDataIds) and mapped back afterwards (ReassignAssetIds), so callers always
 * see their own ids. Range queries are split into time chunks that are yielded one at a time. Each
 * chunk also updates a shared sample-count map with per-id progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Extensions;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.DataSources
{
  /// <summary>
  /// The data-source side of every query is chosen fresh on each call through GetActiveDataSource,
  /// so switching which buffered source is active takes effect on the next update without
  /// rebuilding this object.
  /// </summary>
  public class FileStaticDataSource : DataSourceStaticDataBase
  {
    /// <summary>
    /// Lower bound on the hours covered by one range chunk. With the constructor default of
    /// int.MaxValue, the whole query range is fetched in a single chunk.
    /// </summary>
    public int MinimumHoursPerQuery { get; set; }
    public int MaximumHoursPerQuery { get; set; }
    /// <summary>
    /// Divisor used to split a range query into chunks before MinimumHoursPerQuery clamps the chunk
    /// length upward.
    /// </summary>
    public int MaximumIterationsPerQuery { get; set; }

    public FileStaticDataSource(
      IProvider rackProvider,
      IEnumerable<IBufferedDataRetrieval> bufferedDataSources,
      ICollectionRangeService timeRangeService,
      IReferenceDataService referenceDataService,
      ITransientDetection transientDetection,
      IEventDataService eventDataService,
      string name = "",
      IDataTime dataTime = null) :
      base(rackProvider, null, timeRangeService, transientDetection, bufferedDataSources, referenceDataService, eventDataService, name, dataTime)
    {            
      // Both hour limits start at int.MaxValue. This makes UpdateElementsRange fetch the full
      // range in one chunk unless a caller lowers MinimumHoursPerQuery.
      MinimumHoursPerQuery = int.MaxValue;
      MaximumHoursPerQuery = int.MaxValue;
      MaximumIterationsPerQuery = 10;
    }

    #region Filter

    /// <summary>
    /// Keeps only elements whose relationship type is static data. When all is false, a range
    /// request keeps only the references that are not single-value, and a non-range request keeps
    /// only the single-value ones. Passing all = true keeps every static element.
    /// </summary>
    protected override DataSourceSubscriptionInfo GetStaticDataSubscriptionInfo(DataSourceSubscriptionInfo subscriber, bool isRange, bool all)
    {
      List<CacheId> filteredIdList = new List<CacheId>();

      foreach (var element in subscriber.Elements)
      {
        bool isStatic = DataReference.IsStaticDataSource(element.RelationshipTypeId);
        bool isSingleValueRef = DataReference.IsSingleValueReference(element.RelationshipTypeId);

        //filter by incoming idList
        if (isStatic)
        {
          if (!all)
          {
            if (isRange && isSingleValueRef)
              continue;
            if (!isRange && !isSingleValueRef)
              continue;
          }
          filteredIdList.Add(element);
        }
      }

      // Only the identity, callback, type and counts are copied into the new info; the
      // cancellation token is not carried over, so GetData assigns it on the returned copy.
      return new DataSourceSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount)
      {
        Elements = filteredIdList
      };
    }

    #endregion

    #region Current data value

    /// <summary>
    /// With no active buffered source this yields an empty list rather than null, so callers can
    /// iterate the result unconditionally.
    /// </summary>
    protected override IList<TimeSeriesData> UpdateElements(
      IList<CacheId> idList,
      IList<Tuple<ITimeService, TimeChanges>> timeSources,
      DataSourceSubscriptionInfo subscriberInfo,
      bool clearData)
    {
      IBufferedDataRetrieval activeDataSource = GetActiveDataSource();

      if (activeDataSource != null)
        return UpdateElementsInternal(idList, timeSources, activeDataSource);

      return new List<TimeSeriesData>();
    }

    /// <summary>
    /// For each time service, ids are split into value attributes and plain data attributes, and
    /// ids that are many-event references are excluded from the data list. Each group is bucketed
    /// by the timestamp the time service gives it, and then one request is made per distinct
    /// timestamp.
    /// </summary>
    private IList<TimeSeriesData> UpdateElementsInternal(
      IList<CacheId> idList,
      IList<Tuple<ITimeService, TimeChanges>> timeSources,
      IBufferedDataRetrieval activeDataSource)
    {      
      IList<TimeSeriesData> result = new List<TimeSeriesData>();

      if (activeDataSource == null)
        return result;

      foreach (Tuple<ITimeService, TimeChanges> tuple in timeSources)
      {
        ITimeService timeService = tuple.Item1;

        // Ids are matched to a time service by comparing RelationshipOrder with the service's
        // TimeSourceId, so an id belongs to exactly one time source.
        List<CacheId> configValueAttributeIdList = idList
          .Where((CacheId id) => { return id.RelationshipOrder == (int)timeService.TimeSourceId && IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute); })
          .ToList();

        List<CacheId> dataAttributeList = idList
          .Where((CacheId id) => { return id.RelationshipOrder == (int)timeService.TimeSourceId && (IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute) == false) && DataReference.IsManyEventReference(id.RelationshipTypeId) == false; })
          .ToList();

        if (configValueAttributeIdList.Any() || dataAttributeList.Any())
        {
          IDictionary<DateTime, IList<CacheId>> dataMap = new Dictionary<DateTime, IList<CacheId>>();
          // Seeded with MinValue so that, if the loop below adds nothing, the MinValue check
          // afterwards skips querying.
          Tuple<DateTime, Range<DateTime>, TimeSeriesMode> dataValueTimestamp = Tuple.Create(DateTime.MinValue, Range<DateTime>.Create(DateTime.MinValue, DateTime.MinValue), TimeSeriesMode.ScatterPlot);

          foreach (var id in dataAttributeList)
          {
            // After this loop, dataValueTimestamp holds the time tuple of the last id processed.
            // Its range and mode are reused for every timestamp bucket below.
            dataValueTimestamp = timeService.GetTime(id);

            if (!dataMap.TryGetValue(dataValueTimestamp.Item1, out var l))
              dataMap[dataValueTimestamp.Item1] = new List<CacheId>();

            dataMap[dataValueTimestamp.Item1].Add(id);
          }

          // The MinValue test only looks at the last id's timestamp. If that one has no time yet,
          // no bucket for this group is queried.
          if (dataMap.Any() && dataValueTimestamp.Item1 != DateTime.MinValue)
          {
            foreach (KeyValuePair<DateTime, IList<CacheId>> kvp in dataMap)
            {
              var dt = Tuple.Create(kvp.Key, dataValueTimestamp.Item2, dataValueTimestamp.Item3);
              result.Append(GetDataValueDataSource(kvp.Value, dt, activeDataSource));
            }
          }

          // The map is reused for the value-attribute group. Clearing it keeps data-attribute ids
          // from being sent to the provider.
          dataMap.Clear();

          foreach (var id in configValueAttributeIdList)
          {
            dataValueTimestamp = timeService.GetTime(id);

            if (!dataMap.TryGetValue(dataValueTimestamp.Item1, out var l))
              dataMap[dataValueTimestamp.Item1] = new List<CacheId>();

            dataMap[dataValueTimestamp.Item1].Add(id);
          }

          if (dataMap.Any() && dataValueTimestamp.Item1 != DateTime.MinValue)
          {
            foreach (KeyValuePair<DateTime, IList<CacheId>> kvp in dataMap)
            {
              var dt = Tuple.Create(kvp.Key, dataValueTimestamp.Item2, dataValueTimestamp.Item3);
              // Value attributes are resolved through the provider rather than the buffered
              // source, one call per distinct timestamp.
              result.Append(GetDataValueProvider(kvp.Value, dt, false, true));
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Fetches single-timestamp values for ids that share one time. It queries by the underlying
    /// data-attribute ids, post-processes the points per id, and then maps the results back to the
    /// caller's ids and converts them to local time.
    /// </summary>
    private IList<TimeSeriesData> GetDataValueDataSource(IList<CacheId> idList, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> dataTime, IBufferedDataRetrieval dataSource)
    {
      // AssignDataIds keeps order and count, so dataValueIdList lines up one-to-one with idList.
      // Distinct on the next line only trims the query itself.
      IList<CacheId> dataValueIdList = AssignDataIds(idList);
      IList<TimeSeriesData> result = new List<TimeSeriesData>();
      List<CacheId> dataValueIdDistinctList = dataValueIdList.Distinct().ToList();
      IList<TimeSeriesData> tsdList = new List<TimeSeriesData>();

      // The source is queried in UTC; ConvertToLocalTime at the end reverses this for the returned
      // series.
      tsdList.Append(dataSource.GetValue(CrashFileTypes.FastTrend, dataValueIdDistinctList, dataTime.Item1.ToUniversalTime()));

      dataValueIdList.Each((id) =>
      {
        var tsd = tsdList.FirstOrDefault(id.IsSameId);

        if (tsd != null)
        {
          IList<NormevexValue> points = tsd.Points;

          // Only relationship order 0 is filtered by valid data ranges, using a zero-length range
          // at the requested timestamp.
          if (id.RelationshipOrder == 0)
            points = GetValidDataRanges(Guid<IAsset>.FromRaw(id.Id), tsd.Points, Range<DateTime>.Create(dataTime.Item1, dataTime.Item1));

          // Scaled values are reprocessed only for the ReferenceData1 and ReferenceData2 time
          // sources, and only when reference data has not already been applied to that asset.
          // Every other order passes false.
          bool reprocessScaled = id.RelationshipOrder == (int)TimeSources.ReferenceData1 || id.RelationshipOrder == (int)TimeSources.ReferenceData2 ? !ReferenceDataService.IsReferenceDataApplied(Guid<IAsset>.FromRaw(tsd.Id), (TimeSources)id.RelationshipOrder) : false;

          CheckReferenceData(id, points, (TimeSources)id.RelationshipOrder);
          CheckScaledData(id, points);

          ConvertValues(id, points, reprocessScaled);

          result.Add(CreateTimeSeriesData(id, dataTime.Item2, dataTime.Item1, points, true));
        }
      });

      // Restores the caller's original ids. Requested ids with no matching data are dropped, and
      // the output follows idList order.
      result = ReassignAssetIds(result, idList);

      result.Each((tsd) =>
      {
        tsd.ConvertToLocalTime();
      });

      return result;
    }

    /// <summary>
    /// When the element is an attribute, the rack id is read from its parent element. The RackId
    /// value is read at the current local time and cast to Guid. Guid.Empty is returned when the
    /// value is null.
    /// </summary>
    protected override Guid<IAsset> GetRackId(in Guid<IAsset> elementId)
    {
      var rackId = Guid<IAsset>.Empty;

      var curElementId = elementId;

      if (Provider.IsTypeOf(Provider.GetElement(in elementId), NormevexAFElementType.Attribute))
        curElementId = Provider.GetParent(in elementId);

      object value = Provider.GetAttributeValue(in curElementId, "RackId", DateTime.Now, null);

      if (value != null)
        rackId = new Guid<IAsset>((Guid)value);

      return rackId;
    }

    /// <summary>
    /// Get "Live data" IBufferredDataRetrieval
    /// </summary>
    protected virtual IBufferedDataRetrieval GetActiveDataSource()
    {
      // The first buffered source whose IsActive returns true wins, so the order of the injected
      // enumerable decides ties. Null means none is active.
      return BufferedDataSources.FirstOrDefault((IBufferedDataRetrieval bds) => { return bds.IsActive(); });
    }

    #endregion

    #region Range values

    /// <summary>
    /// Streams range data per time service and per time chunk. Each yielded list holds one chunk's
    /// data-attribute series plus the value-attribute series evaluated over that chunk's actual
    /// data span. Cancellation is checked before each time service and each chunk.
    /// </summary>
    protected override IEnumerable<IList<TimeSeriesData>> UpdateElementsRange(
      IList<CacheId> idList, 
      IList<Tuple<ITimeService, TimeChanges>> timeSources, 
      DataSourceSubscriptionInfo subscriberInfo,
      IDictionary<CacheId, CollectionTimeAndCount> sampleCountMap,
      bool isPlaybackMode,
      DataRetrievalAlgorithm algorithm,
      bool clearData)
    {
      IBufferedDataRetrieval activeDataSource = GetActiveDataSource();

      if (activeDataSource == null)
        yield break;

      foreach (Tuple<ITimeService, TimeChanges> tuple in timeSources)
      {
        if (subscriberInfo.CancelToken.IsCancellationRequested)
          yield break;

        ITimeService timeService = tuple.Item1;
        // The query range comes from the first id for this time source. When there is none,
        // CacheId.Empty is passed to the time service, and both id lists below end up empty.
        var firstId = idList.FirstOrDefault((x) => { return x.RelationshipOrder == (int)timeService.TimeSourceId; });

        if (firstId == null)
          firstId = CacheId.Empty;

        Tuple<DateTime, Range<DateTime>, TimeSeriesMode> dataValueTimestamp = timeService.GetTime(firstId);
        var startQueryTime = dataValueTimestamp.Item2.Start.ToUniversalTime();
        var endQueryTime = dataValueTimestamp.Item2.End.ToUniversalTime();

        List<CacheId> applicableConfigValueAttributeIdList = idList
          .Where((CacheId id) => { return id.RelationshipOrder == (int)timeService.TimeSourceId && IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute); })
          .ToList();

        List<CacheId> applicableDataAttributeDataList = idList
          .Where((CacheId id) => { return id.RelationshipOrder == (int)timeService.TimeSourceId && (IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute) == false) && DataReference.IsManyEventReference(id.RelationshipTypeId) == false; })
          .ToList();

        if (applicableConfigValueAttributeIdList.Any() || applicableDataAttributeDataList.Any())
        {
          // Worked example: a 20-hour query with 10 iterations gives 2-hour chunks. If
          // MinimumHoursPerQuery were 3, each chunk would be stretched to 3 hours, which gives 7
          // chunks.
          double iterationDurationInHours = (endQueryTime - startQueryTime).TotalHours / MaximumIterationsPerQuery;
          if (iterationDurationInHours < MinimumHoursPerQuery)
            iterationDurationInHours = MinimumHoursPerQuery;

          // The start is moved up to the earliest data the source holds, so no chunks are spent on
          // empty leading time.
          DateTime dataMinimumStartTime = activeDataSource.GetMinDataTime(CrashFileTypes.FastTrend, new List<CacheId>(), startQueryTime.ToUniversalTime(), endQueryTime.ToUniversalTime());
          DateTime iterationStartTime = startQueryTime.Max(dataMinimumStartTime);

          DateTime iterationEndTime = DateTime.MinValue;
          // A MaxValue start leaves the end at MinValue, so the while condition fails and no chunk
          // is fetched for this time service. The final chunk is shortened to end exactly at
          // endQueryTime.
          if (iterationStartTime != DateTime.MaxValue)
            iterationEndTime = (endQueryTime - iterationStartTime).TotalHours < iterationDurationInHours ? endQueryTime : iterationStartTime.AddHours(iterationDurationInHours);

          // Only the first chunk of a non-Trend series is flagged as first. Trend mode never marks
          // any chunk as first.
          bool isFirst = (dataValueTimestamp.Item3 != TimeSeriesMode.Trend);

          // get values for iterationDurationInHours at a time
          while (iterationStartTime < endQueryTime && iterationStartTime < iterationEndTime)
          {
            if (subscriberInfo.CancelToken.IsCancellationRequested)
              yield break;

            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            // calculate how many samples is appropriate for this iteration, by evaluating the percentage of query that each iteration represents
            // then apply that to number of actual samples requested.
            double ratioOfSamplesToOverallQuery = subscriberInfo.SampleCount * (iterationEndTime - iterationStartTime).TotalHours / (endQueryTime - startQueryTime).TotalHours;
            // Example: 1000 requested samples for a 2-hour chunk of a 20-hour query gives 100.
            // Very short chunks are raised to at least one sample.
            if (ratioOfSamplesToOverallQuery < 1d)
              ratioOfSamplesToOverallQuery = 1d;

            // Recomputed on each chunk because GetDataAttributeId asks the provider on every call.
            IList<CacheId> dataAttributeDataIdList = AssignDataIds(applicableDataAttributeDataList);
            //  collect data from each data source, and transform to unit

            IList<TimeSeriesData> dataValueResult = GetDataValues(dataValueTimestamp, dataAttributeDataIdList.ToList()
              , activeDataSource, iterationStartTime, iterationEndTime, isFirst, ratioOfSamplesToOverallQuery, algorithm, subscriberInfo.CancelToken);

            // Maps results back to the subscriber's ids before the min/max scan and the
            // sample-count bookkeeping, which both match on those ids.
            var reassignedList = ReassignAssetIds(dataValueResult, applicableDataAttributeDataList);

            result.Append(reassignedList);

            // These track the earliest and latest non-null points across the chunk's series. If no
            // points came back, they fall back to the chunk bounds.
            DateTime minTime = DateTime.MaxValue;
            DateTime maxTime = DateTime.MinValue;

            foreach (var tsd in result)
            {
              var firstPoint = tsd.Points.FirstOrDefault((x) => { return x != null; });
              var lastPoint = tsd.Points.LastOrDefault((x) => { return x != null; });
              if (firstPoint != null && (firstPoint.TimeValue < minTime))
                minTime = firstPoint.TimeValue;
              if (lastPoint != null && (lastPoint.TimeValue > maxTime))
                maxTime = lastPoint.TimeValue;
            }

            if (minTime == DateTime.MaxValue)
              minTime = iterationStartTime;
            if (maxTime == DateTime.MinValue)
              maxTime = iterationEndTime;

            // Value attributes are evaluated over the span the data actually covers, always in
            // ScatterPlot mode, and are appended to the same chunk result.
            result.Append(GetDataValueProvider(applicableConfigValueAttributeIdList, Tuple.Create(minTime, new Range<DateTime>(minTime, maxTime), TimeSeriesMode.ScatterPlot), true, isFirst, activeDataSource));

            foreach (CacheId id in applicableDataAttributeDataList)
            {
              var tsd = result.FirstOrDefault((r) => { return id.IsSameId(r); });
              if (tsd != null)
              {
                var lastPt = tsd.Points.LastOrDefault((p) => p != null);
                // The progress map records the last non-null point time, or the overall query
                // start when there is none. Counts add up across chunks, while the last time is
                // overwritten by each chunk.
                DateTime lastCollectedTime = lastPt != null ? lastPt.TimeValue : startQueryTime;
                int collectionCount = tsd.Points.Count;

                if (sampleCountMap.TryGetValue(id, out var collectionTimeAndCount))
                {
                  collectionTimeAndCount.LastCollectedTime = lastCollectedTime;
                  collectionTimeAndCount.CollectionCount += collectionCount;
                }
                else
                {
                  sampleCountMap[id] = new CollectionTimeAndCount { LastCollectedTime = lastCollectedTime, CollectionCount = collectionCount };
                }
              }
            }

            yield return result;

            // prepare for next time
            iterationStartTime = iterationEndTime.AddTicks(1600);  // add 1600 ticks to avoid overlapping query iterations
            // The next chunk starts 1600 ticks (0.16 ms) after the previous end, and it ends at
            // endQueryTime once less than one chunk length remains.
            iterationEndTime = (endQueryTime - iterationStartTime).TotalHours < iterationDurationInHours ? endQueryTime : iterationStartTime.AddHours(iterationDurationInHours);
            isFirst = false;
          }
        }
      }
    }

    /// <summary>
    /// Returns Guid.Empty, meaning the asset's own id is used, when the name is empty, is
    /// Interestingness, or names no attribute on the asset.
    /// </summary>
    private Guid GetDataAttributeId(in Guid<IAsset> assetId, string attributeName)
    {
      Guid dataId = Guid.Empty;
      if (attributeName != string.Empty && !UseAssetId(attributeName))
      {
        AssetAttribute attribute = Provider.GetAttribute(in assetId, attributeName);
        if (attribute != null)
          dataId = attribute.Id;
      }

      return dataId;
    }

    private static bool UseAssetId(string attributeName)
    {
      return attributeName == "Interestingness";
    }

    /// <summary>
    /// Reads the asset's Is Simulated attribute at the provider's server time. It returns false
    /// when the value is null; non-null values go through Convert.ToBoolean.
    /// </summary>
    public static bool IsConstantMeasurement(in Guid<IAsset> assetId, IProvider provider)
    {
      bool result = false;

      object aValue = provider.GetAttributeValue(in assetId, "Is Simulated", provider.GetServerTime(), null);
      if (aValue != null)
      {
        result = Convert.ToBoolean(aValue);
      }

      return result;
    }

    /// <summary>
    /// True only for an existing attribute whose config is PIPointArray. An empty name
    /// short-circuits to false without a provider call.
    /// </summary>
    public static bool IsPiPointArray(in Guid<IAsset> assetId, string attributeName, IProvider provider)
    {
      if (attributeName == string.Empty)
        return false;

      AssetAttribute attribute = provider.GetAttribute(in assetId, attributeName);
      return (attribute != null && attribute.Config == AssetAttribute.AFConfig.PIPointArray);
    }

    /// <summary>
    /// True only for an existing attribute with no configured data reference (AFConfig.None).
    /// </summary>
    public static bool HasDefaultDataReferenceValue(in Guid<IAsset> assetId, string attributeName, IProvider provider)
    {
      if (attributeName == string.Empty)
        return false;

      AssetAttribute attribute = provider.GetAttribute(in assetId, attributeName);
      return (attribute != null && attribute.Config == AssetAttribute.AFConfig.None);
    }

    /// <summary>
    /// Inverse of AssignDataIds. For an id without a data attribute, data is matched by IsSameId.
    /// Otherwise it is matched by attribute id plus relationship type and rewrapped under the
    /// caller's id, so points are shared and not rebuilt. Duplicate requested ids yield duplicate
    /// entries.
    /// </summary>
    private List<TimeSeriesData> ReassignAssetIds(IList<TimeSeriesData> dataList, IList<CacheId> idList)
    {
      List<TimeSeriesData> result = new List<TimeSeriesData>();

      foreach (CacheId id in idList)
      {
        Guid dataId = GetDataAttributeId(Guid<IAsset>.FromRaw(id.Id), id.Attribute);
        if (Guid.Empty == dataId)
        {
          var data = dataList.FirstOrDefault((d) => { return id.IsSameId(d); }); 
          if (data != null)
            result.Add(data);
        }
        else
        {
          // match queried attribute id to id retrieved 
          var data = dataList.FirstOrDefault((d) => { return d.Id == dataId && d.RelationshipTypeID == id.RelationshipTypeId; });
          if (data != null)
            result.Add(new TimeSeriesData(id, data.RequestedTimeRange, data.RequestedTimestamp) { Points = data.Points });
        }
      }

      return result;
    }

    /// <summary>
    /// Swaps each id for a CacheId built on its attribute id, keeping the relationship type, unit
    /// and attribute name. Ids without a data attribute pass through unchanged.
    /// </summary>
    private IList<CacheId> AssignDataIds(IList<CacheId> idList)
    {
      IList<CacheId> result = new List<CacheId>();

      foreach (CacheId id in idList)
      {
        Guid dataId = GetDataAttributeId(Guid<IAsset>.FromRaw(id.Id), id.Attribute);
        if (Guid.Empty == dataId)
          result.Add(id);
        else
        {
          var resultId = new CacheId(dataId, id.RelationshipTypeId) { UnitName = id.UnitName, Unit = id.Unit, Attribute = id.Attribute };
          result.Add(resultId);
        }
      }

      return result;
    }

    /// <summary>
    /// Runs one chunk's buffered query. Requested ids are collapsed to distinct per-asset query
    /// ids, the points are filtered and converted per query id, and the resulting points are fanned
    /// back out to every requested id sharing that Id. Nothing is returned when no series has any
    /// point.
    /// </summary>
    private IList<TimeSeriesData> GetDataValues(Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time,
      List<CacheId> applicableIdList,
      IBufferedDataRetrieval dataSource,
      DateTime iterationStartTime, DateTime iterationEndTime, bool isFirst,
      double ratioOfSamplesToOverallQuery,
      DataRetrievalAlgorithm algorithm,
      System.Threading.CancellationTokenSource cancelToken)
    {
      IList<TimeSeriesData> result = new List<TimeSeriesData>();
      // The query ids drop the relationship type and order, so Distinct merges requests that
      // differ only in those, and each asset and attribute is fetched once.
      var idList = applicableIdList.Select((cid) => { return new CacheId(cid.Id, Guid.Empty, cid.Attribute, cid.UnitName, DataReference.HasManyValues, 0); })
        .Distinct()
        .ToList();

      if (cancelToken.IsCancellationRequested)
        return result;

      // The Recorded algorithm asks for all samples; other algorithms ask for the chunk's sample
      // share, truncated to an integer.
      IList<TimeSeriesData> tsdList = dataSource.GetValues(CrashFileTypes.FastTrend, idList, iterationStartTime.ToUniversalTime(), iterationEndTime.ToUniversalTime(), algorithm == DataRetrievalAlgorithm.Recorded ? int.MaxValue : (int)ratioOfSamplesToOverallQuery, algorithm, cancelToken);

      // If every series came back empty, no TimeSeriesData is created at all, not even empty ones.
      if (tsdList.Any(tsd => tsd.Points.Count > 0))
      {
        idList.Each((id) =>
        {
          if (cancelToken.IsCancellationRequested)
            return;

          var tsd = tsdList.FirstOrDefault(id.IsSameId);
          IList<NormevexValue> points = new List<NormevexValue>();
          if (tsd != null)
          {
            points = tsd.Points;

            if (id.RelationshipOrder == 0)
            {
              // First trims the points to the asset's valid data ranges within the chunk, then to
              // the source range allowed for the requested mode.
              points = GetValidDataRanges(Guid<IAsset>.FromRaw(id.Id), tsd.Points, Range<DateTime>.Create(iterationStartTime, iterationEndTime));

              points = GetDataWithinSourceRange(Guid<IAsset>.FromRaw(id.Id), points, time.Item3);
            }

            CheckReferenceData(id, points, (TimeSources)id.RelationshipOrder);
            CheckScaledData(id, points);

            ConvertValues(id, points);

            Unit aUnit = GetToUnit(id);
            // For step units, extra points are inserted so that a line plot holds each value until
            // the next change.
            if (aUnit != null && ExceptionDeviationHelper.IsStepUnit(aUnit.Id))
              points = PlotStepValues(points);
          }

          // Requested ids with no returned series still get an entry here, but with an empty point
          // list.
          foreach (CacheId cacheId in applicableIdList.Where((cid) => { return cid.Id == id.Id; }))
          {
            result.Add(CreateTimeSeriesData(cacheId, time.Item2, time.Item1, points, isFirst));
          }
        });
      }

      result.Each((tsd) =>
      {
        tsd.ConvertToLocalTime();
      });

      return result;
    }

    /// <summary>
    /// Produces a step shape. Example: (10:00, 5) followed by (10:05, 7) gets an extra
    /// (10:04:59.999, 5) inserted, because the values differ and the new point lands after 10:00.
    /// Null entries are skipped, and equal neighbours get no extra point.
    /// </summary>
    private static IList<NormevexValue> PlotStepValues(IList<NormevexValue> values)
    {
      IList<NormevexValue> result = new List<NormevexValue>();

      try
      {
        for (int i = 0; i < values.Count; i++)
        {
          if (values[i] != null)
          {
            result.Add(values[i]);
            // Values are compared as float, so differences below single precision count as equal
            // and get no step.
            if (i + 1 < values.Count && values[i + 1] != null && (Convert.ToSingle(values[i].DataValue) != Convert.ToSingle(values[i + 1].DataValue)))
            {
              DateTime newDateTime = values[i + 1].TimeValue.ToUniversalTime().AddMilliseconds(-1.0);
              if (newDateTime > values[i].TimeValue.ToUniversalTime())
              {
                result.Add(new NormevexValue(newDateTime, values[i].DataValue, values[i].Status));
              }
            }
          }
        }
      }
      catch (Exception exp)
      {
        // On any conversion failure, the input list is returned unchanged instead of a partial
        // result.
        exp.Log($"Failed to generate plot step values");

        // recover object but result is not modified
        result = values;
      }

      return result;
    }

    #endregion

    #region Data count

    /// <summary>
    /// Counts buffered fast-trend values for one id over the time service's range in UTC. It is 0
    /// when there is no time source or no active buffered source.
    /// </summary>
    public override int GetDataCount(CacheId id, ITimeService timeSource, System.Threading.CancellationTokenSource cancelToken)
    {
      int result = 0;

      if (timeSource != null)
      {
        Tuple<DateTime, Range<DateTime>, TimeSeriesMode> dataTimestampValue = timeSource.GetTime(id);
        IBufferedDataRetrieval activeDataSource = GetActiveDataSource();

        if (activeDataSource != null && activeDataSource.IsActive())
          result += activeDataSource.GetValueCount(CrashFileTypes.FastTrend, id, dataTimestampValue.Item2.Start.ToUniversalTime(), dataTimestampValue.Item2.End.ToUniversalTime());
      }
      return result;
    }

    #endregion

    #region TimeService

    /// <summary>
    /// Runs a one-off range fetch outside the subscription flow, using a throwaway subscription id,
    /// a fresh sample-count map and a fresh queue. The SubscriberData result is yielded as a single
    /// element.
    /// </summary>
    public override IEnumerable<IList<TimeSeriesData>> GetData(IList<CacheId> idList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, int maxSamples, System.Threading.CancellationTokenSource cancelToken)
    {
      DataSourceSubscriptionInfo info = new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Range, maxSamples, maxSamples)
      {
        Elements = idList
      };

      // all = true keeps every static-data element regardless of single-value or range kind, so
      // the isRange argument has no effect here.
      DataSourceSubscriptionInfo subInfo = GetStaticDataSubscriptionInfo(info, false, true);
      subInfo.CancelToken = cancelToken;

      var subscribers = timeSourceList.ToList().ConvertAll((ts) => { return Tuple.Create(ts, TimeChanges.None); });
      // Every time source is passed with TimeChanges.None, and clearData is false.
      yield return SubscriberData(subscribers, subInfo, new Dictionary<CacheId, CollectionTimeAndCount>(), new ConcurrentQueue<IList<TimeSeriesData>>(), algorithm, false);
    }

    #endregion

    #region Misc.

    /// <summary>
    /// Requires both the base active state and at least one active buffered source.
    /// </summary>
    public override bool IsActive()
    {
      return base.IsActive() && GetActiveDataSource() != null;
    }

    #endregion
  }
}
