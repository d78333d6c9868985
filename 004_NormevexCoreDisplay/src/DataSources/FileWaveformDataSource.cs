/*
 * Serves waveform, trend and timestamp data for file-backed sources by querying the buffered data
 * retrievals that report themselves active. GetWaveformSubscriptionInfo sorts a subscriber's
 * elements into waveform elements, associated single-value elements and other elements. GetData
 * runs that sort on a throwaway subscription and passes the result to the base SubscriberData. The
 * sample methods first step backwards one waveform at a time from a query time, then walk forwards
 * in windows of hours sized by GetQueryHours. They merge each series by id and finally trim points
 * to one side of the query time. Query times are converted to UTC before most retrieval calls.
 */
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
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Guid = System.Guid;

namespace Normevex.CoreDisplay.DataSources {
  /// <summary>
  /// Waveform data source whose samples, counts and timestamps come from the FastTrend and Waveform
  /// file types of the buffered retrievals; it is active only while the base is active and at least
  /// one buffered retrieval is active.
  /// </summary>
  public class FileWaveformDataSource : WaveformDataSourceBase {
    public FileWaveformDataSource(IProvider provider, IEnumerable<IBufferedDataRetrieval> bufferedDataSources,
        IEventDataService eventDataService, string name = "", IDataTime dataTime = null) : 
      base(provider, null, bufferedDataSources, eventDataService, name, dataTime) { }

    /// <summary>
    /// Sorts the subscriber's elements into three new lists and returns a copy of the subscription
    /// carrying them, with the same id, callback, type, counts and cancel token. Waveform assets go
    /// to Elements, non-waveform single-value assets go to AssociatedElements, and static sources
    /// or ids the provider cannot resolve go to OtherElements. Non-waveform assets that are not
    /// single-value are dropped. The all flag is not read here.
    /// </summary>
    protected override DataSourceSubscriptionInfo GetWaveformSubscriptionInfo(DataSourceSubscriptionInfo subscriber,
        bool all, IList<Tuple<ITimeService, TimeChanges>> timeSources) {
      List<CacheId> manywaveformIds = new List<CacheId>();
      List<CacheId> subElements = new List<CacheId>();
      List<CacheId> noAsssetIds = new List<CacheId>();

      int timeChangeFlags = 0;
      // ORs the change flags of every time source together, so a change reported by any one source
      // counts for all elements below.
      timeSources.Each(ts => timeChangeFlags |= (int)ts.Item2);

      var elements = subscriber.Elements.ToList();
      // True only when some element is a many-waveform reference and the manual time source's
      // change equals TimestampHasChanged exactly. This is an equality test, not a flag test, so a
      // value such as TimestampHasChanged | TimeRangeHasChanged leaves this false.
      var elementStartTimeChanged = elements.Any(x => DataReference.IsManyWaveformReference(x.RelationshipTypeId)) &&
          timeSources.Any(x => x.Item1.TimeSourceId == TimeSources.ManualSource)
        ? timeSources.First(x => x.Item1.TimeSourceId == TimeSources.ManualSource).Item2 == TimeChanges.TimestampHasChanged
        : false;

      foreach (var element in elements) {
        // Check if the element is an asset that needs to be looked up
        bool isAsset = DataReference.IsStaticDataSource(element.RelationshipTypeId) == false;
        // Single-value references follow timestamp changes, while other waveform references follow
        // time range changes; see the condition below.
        bool isSingleValue = DataReference.IsSingleValueReference(element.RelationshipTypeId);
        // Looked up for every element, including static sources, though the result is only used
        // when the element is an asset.
        Location asset = Provider.GetElement(Guid<IAsset>.FromRaw(element.Id));

        if (isAsset && asset != null) {
          if (asset.AssetType == NormevexAFElementType.Waveform) {
            // Order-1 waveform elements are kept regardless of the change flags, unless the manual
            // start timestamp has just changed.
            if (element.RelationshipOrder == 1) {
              //We have to only get the waveform with the latest timestamp in case of simulation so that we can properly display mode waveform
              if (!elementStartTimeChanged)
                subElements.Add(element);
            }
            else if ((timeChangeFlags.HasFlag(TimeChanges.TimeRangeHasChanged) && !isSingleValue) || (timeChangeFlags.HasFlag(TimeChanges.TimestampHasChanged) && isSingleValue)) {
              // A multi-value waveform is kept when the range changed, and a single-value one when
              // the timestamp changed. For example, flags holding only TimeRangeHasChanged keep
              // multi-value waveforms but skip single-value ones.
              subElements.Add(element);
            }
          }
          else {
            if (isSingleValue)
              manywaveformIds.Add(element);
          }
        }
        else {
          noAsssetIds.Add(element);
        }
      }
      return new DataSourceSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount,
        subscriber.MaxCount) {
        Elements = subElements,
        AssociatedElements = manywaveformIds,
        OtherElements = noAsssetIds,
        CancelToken = subscriber.CancelToken
      };
    }

    /// <summary>
    /// Collects recorded FastTrend values for one id across the query range from every active
    /// buffered source, capped at maxCount per source. Only the first series each source returns is
    /// used, and sources with no points add nothing. An empty list is returned when no source has
    /// data.
    /// </summary>
    protected virtual IList<NormevexValue> GetStaticData(CacheId id, Range<DateTime> queryTimeRange, int maxCount, CancellationTokenSource cancelToken) {
      IList<NormevexValue> normevexValues = new List<NormevexValue>();
      IList<CacheId> lCacheIds = new List<CacheId>() { id };

      foreach (var dataSource in BufferedDataSources) {
        if (dataSource.IsActive()) {
          var tsdList = dataSource.GetValues(CrashFileTypes.FastTrend, lCacheIds, queryTimeRange.Start.ToUniversalTime(),
            queryTimeRange.End.ToUniversalTime(), maxCount, DataRetrievalAlgorithm.Recorded, cancelToken);
          if (tsdList != null && tsdList.Count > 0) {
            var data = tsdList.FirstOrDefault();
            if (data != null && data.Points.Count > 0) {
              normevexValues.Append(data.Points);
            }
          }
        }
      }
      return normevexValues;
    }

    protected override Unit GetWaveformUnit(WaveformDataHelper wfHelper) {
      return GetFromUnit(wfHelper.Id);
    }

    protected override IDictionary<CacheId, object> GetWaveformInfo(CacheId waveformId, DataSourceSubscriptionInfo subscriber) {
      // The info map holds one entry, mapping the waveform id to its own raw Id.
      return new Dictionary<CacheId, object> {{waveformId, waveformId.Id}};
    }

    /// <summary>
    /// Counts recorded FastTrend points for the id over the time source's current range, taken from
    /// Item2 of GetTime, summed across active sources with no cap on count. A null time source
    /// gives 0.
    /// </summary>
    public override int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken) {
      int rval = 0;
      if (timeSource == null) return rval;

      var time = timeSource.GetTime(id);
      foreach (var dataSource in BufferedDataSources.Where(ds => ds.IsActive())) {
        var tsd = dataSource.GetValues(CrashFileTypes.FastTrend, new List<CacheId> { id }, time.Item2.Start.ToUniversalTime(),
          time.Item2.End.ToUniversalTime(), Int32.MaxValue, DataRetrievalAlgorithm.Recorded, cancelToken).FirstOrDefault();
        if (tsd != null)
          rval += tsd.Points.Count;
      }
      return rval;
    }

    /// <summary>
    /// Iterator, so nothing is queried until the result is enumerated. Every time source is tagged
    /// with both change flags, so the range test in GetWaveformSubscriptionInfo keeps both single
    /// and multi-value waveforms. The combined value also fails the exact TimestampHasChanged test,
    /// so order-1 waveforms are kept too. It yields at most one list, and nothing when no waveform
    /// elements remain.
    /// </summary>
    public override IEnumerable<IList<TimeSeriesData>> GetData(IList<CacheId> idList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, int maxSamples, CancellationTokenSource cancelToken) {
      IList<Tuple<ITimeService, TimeChanges>> timeSources = new List<Tuple<ITimeService, TimeChanges>>();

      timeSourceList.Each(ts =>
        timeSources.Add(new Tuple<ITimeService, TimeChanges>(ts, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged)));

      // The temporary subscription gets a fresh Guid, no callback and Forward type, and uses
      // maxSamples for both the sample and maximum counts.
      var subInfo = GetWaveformSubscriptionInfo(
          new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Forward, maxSamples, maxSamples) { Elements = idList, CancelToken = cancelToken }, true,
          timeSources);

      if (subInfo.Elements.Count > 0) {
        yield return SubscriberData(timeSourceList, subInfo, null, algorithm == DataRetrievalAlgorithm.Recorded);
      }
    }

    /// <summary>
    /// Begins at the static value found at the query timestamp, when there is one, and moves the
    /// start to that value's UTC time. It then adds up to count static values from a window count
    /// minutes long. For example, count 10 reads at most 10 values over the following 10 minutes.
    /// </summary>
    protected override IList<NormevexValue> GetWaveformTimestampsByCount(CacheId id, DateTime queryTimestamp, int count, CancellationTokenSource cancelToken) {
      var timestamps = new List<NormevexValue>();
      var current = queryTimestamp.ToUniversalTime();
      var mv = GetStaticValue(id, queryTimestamp);
      if (mv != null) {
        current = mv.TimeValue.ToUniversalTime();
        timestamps.Append(mv.ConvertToUniversalTime());
      }
      var wfTimes = GetStaticData(id, new Range<DateTime>(current, current.AddMinutes(count)), count, cancelToken);
      timestamps.Append(wfTimes.ConvertTime(DateTimeKind.Utc));
      return timestamps;
    }

    protected override IList<NormevexValue> GetWaveformTimestamps(CacheId id, IList<Range<DateTime>> timeRanges, CancellationTokenSource cancelToken) {
      var timestamps = new List<NormevexValue>();
      foreach (var range in timeRanges) {
        // Each range is read without a cap, and results are concatenated in the order of the
        // ranges.
        timestamps.Append(GetStaticData(id, range, Int32.MaxValue, cancelToken));
      }
      return timestamps;
    }

    /// <summary>
    /// Paired variant of GetWaveformSamples that queries every helper's ids together. It steps
    /// backward through earlier waveforms, then, when isForward is set, reads forward windows until
    /// enough whole waveforms are gathered or the end time is passed. A query or end time of
    /// DateTime.MaxValue means no end, so the forward loop runs once.
    /// </summary>
    protected override IList<TimeSeriesData> GetPairedWaveformSamples(IList<WaveformDataHelper> helpers, DateTime queryTime, DateTime endTime, bool isForward, bool isForwardOnly) {
      IList<TimeSeriesData> rval = new List<TimeSeriesData>();
      IList<TimeSeriesData> outvals = new List<TimeSeriesData>();
      var noEndTime = queryTime == DateTime.MaxValue || endTime == DateTime.MaxValue;
      var lQueryTime = queryTime.ToUniversalTime();
      var lEndTime = endTime.ToUniversalTime();

      int numMinToQuery = 0;
      //We need to find the largest waveform query size
      foreach (var helper in helpers) {
        // Adds 10% to each helper's query size, truncated, and keeps the largest; for example, a
        // size of 1000 becomes 1100.
        var size = (int)(helper.WaveformQuerySize + (helper.WaveformQuerySize * 0.1));
        if (size > numMinToQuery)
          numMinToQuery = size;
      }

      int currentNumQueved = 2048;
      //Get data point length from AF
      var firstHelper = helpers.FirstOrDefault();
      if (firstHelper != null) {
        // Reads the Data Length attribute of the first helper's asset at the current UTC time.
        // Convert.ToInt32 turns a null into 0, and a 0 keeps the default of 2048 points per
        // waveform.
        int atValue = Convert.ToInt32(Provider.GetAttributeValue(Guid<IAsset>.FromRaw(firstHelper.Id.Id), "Data Length", DateTime.UtcNow));
        if (atValue != 0)
          currentNumQueved = atValue;
      }
      //"(minutes * samples per min)/waveform max length"
      int numWaveformsToQuery = (numMinToQuery / currentNumQueved) + 1;
      //If isForward is true iterate over once or zero times if false iterate n times
      int waveformsToLoad = isForward ? (isForwardOnly ? 0 : 1) : numWaveformsToQuery;
      DateTime querystartTime = lQueryTime;
      for (int i = 0; i < waveformsToLoad; i++) {
        //Before
        var previous = GetPreviousPairedWaveformSamples(helpers, querystartTime);
        foreach (var tsd in previous) {
          // Series are merged by id. Earlier points are prepended only when the existing series is
          // empty or the new points all end before it starts, so an overlapping waveform is not
          // added twice.
          var existing = outvals.FirstOrDefault(t => t.Id == tsd.Id);
          if (existing == null)
            outvals.Add(tsd);
          else if (existing.Points.Count == 0 || tsd.Points.Count > 0 && existing.Points[0].TimeValue > tsd.Points[tsd.Points.Count - 1].TimeValue)
            existing.Points = tsd.Points.Append(existing.Points);
        }
        // The next backward query starts 1600 ticks (160 µs) before the earliest point of the
        // first returned series. When nothing came back, the time still moves back by 1600 ticks
        // so each pass asks for a different time.
        querystartTime = previous.Count > 0 && previous.First().Points.Count > 0 ? previous.First().Points[0].TimeValue.AddTicks(-1600) : querystartTime.AddTicks(-1600);
      }

      if (isForward) {
        //Remove the waveform if the waveform point contains data so that we can get the exact waveform from getnextsamples
        if (outvals.Count > 0 && outvals.First().Points.Count > 0 && outvals.First().Points[0].TimeValue == lQueryTime)
          outvals.Clear();
        // Get NLast Points in time
        DateTime queryStartTime = lQueryTime;
        // Expects at least one helper, since the hour window is taken from the first helper's
        // asset.
        var queryHours = GetQueryHours(Guid<IAsset>.FromRaw(helpers[0].Id.Id));
        DateTime queryEndTime = queryTime != DateTime.MaxValue ? lQueryTime.AddHours(queryHours) : DateTime.MaxValue;
        int totaldata = 0;
        //If the end time is end of the time range wf query then break cause we have gotten all of the data we need 
        do {
          // Each pass reads one window of queryHours hours starting at queryStartTime. The next
          // window begins 1600 ticks after the previous end, so the windows do not overlap.
          var after = GetNextPairedWaveformSamples(helpers, numWaveformsToQuery, queryStartTime, queryEndTime);

          foreach (var tsd in after) {
            var existing = outvals.FirstOrDefault(t => t.Id == tsd.Id);
            if (existing == null)
              outvals.Add(tsd);
            else if (existing.Points.Count == 0 || tsd.Points.Count > 0 && existing.Points[existing.Points.Count - 1].TimeValue < tsd.Points[0].TimeValue)
              existing.Points = existing.Points.Append(tsd.Points);
          }

          // Progress is measured on the first non-speed series: its point count divided by the
          // data length gives whole waveforms. For example, 4096 points at 2048 per waveform
          // counts 2.
          var tsdSpeed = after.FirstOrDefault(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID));

          if (tsdSpeed?.Points != null){
            totaldata += tsdSpeed.Points.Count/currentNumQueved;
          }
          if (!noEndTime) {
            if (queryEndTime != DateTime.MaxValue) {
              queryStartTime = queryEndTime.AddTicks(1600);
              queryEndTime = queryStartTime.AddHours(queryHours);
            }
            else {
              queryStartTime = DateTime.MaxValue;
            }
          }
        } while (!noEndTime && queryStartTime < lEndTime && totaldata < numWaveformsToQuery);
        //We need to break up the waveform into points before and after
        foreach (var val in outvals) {
          // Forward results keep only points at or after the query time and drop waveform start
          // and end marker points.
          val.Points = val.Points.Where(t => t.TimeValue >= lQueryTime && !t.IsWaveformEnd && !t.IsWaveformStart).ToList();
          rval.Add(val);
        }
      }
      else {
        foreach (var val in outvals) {
          // Backward results keep only points strictly before the query time, also without the
          // start and end markers.
          val.Points = val.Points.Where(t => t.TimeValue < lQueryTime && !t.IsWaveformEnd && !t.IsWaveformStart).ToList();
          rval.Add(val);
        }
      }
      return rval;
    }

    /// <summary>
    /// Single-helper version of GetPairedWaveformSamples. The points per waveform are fixed at 2048
    /// rather than read from the asset. The waveform count comes from maxSamples; for example, 5000
    /// gives 5000 / 2048 + 1 = 3. Series are merged through the base PrependWaveformData and
    /// AppendWaveformData.
    /// </summary>
    protected override IList<TimeSeriesData> GetWaveformSamples(WaveformDataHelper helper, DateTime queryTime, DateTime endTime, int maxSamples, bool isForward, bool isForwardOnly) {
      IList<TimeSeriesData> rval = new List<TimeSeriesData>();
      IList<TimeSeriesData> outvals = new List<TimeSeriesData>();
      var noEndTime = queryTime == DateTime.MaxValue || endTime == DateTime.MaxValue;

      var lQueryTime = queryTime.ToUniversalTime();
      var lEndTime = endTime.ToUniversalTime();

      int currentNumQueved = 2048;

      //"(minutes * samples per min)/waveform max length"
      int numWaveformsToQuery = (maxSamples / currentNumQueved) + 1;

      //If isForward is true iterate over once or zero times if false iterate n times
      int waveformsToLoad = isForward ? (isForwardOnly ? 0 : 1) : numWaveformsToQuery;
      DateTime querystartTime = lQueryTime;
      for (int i = 0; i < waveformsToLoad; i++) {
        //Before
        var previous = GetPreviousWaveformSamples(helper, querystartTime);
        foreach (var tsd in previous) {
          PrependWaveformData(outvals, tsd);
        }
        // Same backward step as the paired version: 1600 ticks before the earliest returned point,
        // or before the previous start when nothing came back.
        querystartTime = previous.Count > 0 && previous.First().Points.Count > 0 ? previous.First().Points[0].TimeValue.AddTicks(-1600) : querystartTime.AddTicks(-1600);
      }

      if (isForward) {
        //Remove the waveform if the waveform point contains data so that we can get the exact waveform from getnextsamples
        if (outvals.Count > 0 && outvals.First().Points.Count > 0 && outvals.First().Points[0].TimeValue == lQueryTime)
          outvals.Clear();
        // Get NLast Points in time
        DateTime queryStartTime = lQueryTime;
        var queryHours = GetQueryHours(Guid<IAsset>.FromRaw(helper.Id.Id));
        DateTime queryEndTime = queryTime != DateTime.MaxValue ? lQueryTime.AddHours(queryHours) : DateTime.MaxValue;
        int totaldata = 0;
        //If the end time is end of the time range wf query then break cause we have gotten all of the data we need 
        do {
          var after = GetNextWaveformSamples(helper, numWaveformsToQuery, queryStartTime, queryEndTime);

          foreach (var tsd in after) {
            AppendWaveformData(outvals, tsd);
          }

          var tsdSpeed = after.FirstOrDefault(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID));

          if (tsdSpeed?.Points != null){
            totaldata += tsdSpeed.Points.Count/currentNumQueved;
              }
          if (!noEndTime) {
            if (queryEndTime != DateTime.MaxValue) {
              queryStartTime = queryEndTime.AddTicks(1600);
              queryEndTime = queryStartTime.AddHours(queryHours);
            }
            else {
              queryStartTime = DateTime.MaxValue;
            }
          }
        } while (!noEndTime && queryStartTime < lEndTime && totaldata < numWaveformsToQuery);
        //We need to break up the waveform into points before and after
        foreach (var val in outvals) {
          // Point times are converted to UTC before being compared with the UTC query time.
          val.Points = val.Points.Where(t => t.TimeValue.ToUniversalTime() >= lQueryTime && !t.IsWaveformEnd && !t.IsWaveformStart).ToList();
          rval.Add(val);
        }
      }
      else {
        foreach (var val in outvals) {
          val.Points = val.Points.Where(t => t.TimeValue.ToUniversalTime() < lQueryTime && !t.IsWaveformEnd && !t.IsWaveformStart).ToList();
          rval.Add(val);
        }
      }
      return rval;
    }

    /// <summary>
    /// Each active source is queried in turn, and each result replaces the previous one, so the
    /// last active source's data is returned. With no active source, the result is empty.
    /// </summary>
    protected virtual IList<TimeSeriesData> GetNextPairedWaveformSamples(IList<WaveformDataHelper> helpers, int numberOfWaveformsToQuery, DateTime queryStart, DateTime queryEnd) {
      IList<TimeSeriesData> outvals = new List<TimeSeriesData>();
      foreach (var ds in BufferedDataSources) {
        if (ds.IsActive())
          outvals = DataSourceNextPairedWaveformSamples(helpers, numberOfWaveformsToQuery, queryStart, queryEnd, ds);
      }
      return outvals;
    }

    protected virtual IList<TimeSeriesData> GetNextWaveformSamples(WaveformDataHelper helper, int numberOfWaveformsToQuery, DateTime queryStart, DateTime queryEnd) {
      IList<TimeSeriesData> outvals = new List<TimeSeriesData>();
      foreach (var ds in BufferedDataSources) {
        if (ds.IsActive())
          outvals = DataSourceNextWaveformSamples(helper, numberOfWaveformsToQuery, queryStart, queryEnd, ds);
      }
      return outvals;
    }

    /// <summary>
    /// Gathers each helper's id and its associated ids into one list in helper order, skipping
    /// duplicates. Ids backed by value attributes are also read through GetDataValueProvider in
    /// Exact mode over the same UTC window. Those results are added to the waveform results.
    /// </summary>
    protected IList<TimeSeriesData> DataSourceNextPairedWaveformSamples(IList<WaveformDataHelper> helpers,
        int numberOfWaveformsToQuery, DateTime queryStart,
        DateTime queryEnd, IBufferedDataRetrieval dataSource) {
      var wfIds = new List<CacheId>();
      helpers.Each(wfh => {
        wfIds.Add(wfh.Id);
        foreach (var id in wfh.AssociatedIds) {
          if (!wfIds.Contains(id))
            wfIds.Add(id);
        }
      });
      var associatedSingleValueCacheIds = wfIds.Where(id => IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute)).ToList();
      //If we request data on the edges, we need to add another waveform to the numberOfWaveformsToQuery to get the proper size
      numberOfWaveformsToQuery = Math.Max(2, numberOfWaveformsToQuery);
      var outvals = dataSource.GetValues(CrashFileTypes.Waveform, wfIds, queryStart.ToUniversalTime(), queryEnd.ToUniversalTime(),
        numberOfWaveformsToQuery, DataRetrievalAlgorithm.Recorded, helpers[0].CancelToken);
      outvals.Append(
        GetDataValueProvider(associatedSingleValueCacheIds, new Tuple<DateTime, Range<DateTime>, TimeSeriesMode>(queryStart.ToUniversalTime(),
          new Range<DateTime>(queryStart.ToUniversalTime(), queryEnd.ToUniversalTime()), TimeSeriesMode.Exact), true, true, dataSource));
      return outvals;
    }

    protected IList<TimeSeriesData> DataSourceNextWaveformSamples(WaveformDataHelper helper,
        int numberOfWaveformsToQuery, DateTime queryStart,
        DateTime queryEnd, IBufferedDataRetrieval dataSource) {
      // Unlike the paired version, the associated ids are added without a duplicate check, and the
      // requested waveform count is not raised to two.
      var wfIds = new List<CacheId>() { helper.Id };
      wfIds.Append(helper.AssociatedIds);
      var associatedSingleValueCacheIds = wfIds.Where(id => IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute)).ToList();
      var outvals = dataSource.GetValues(CrashFileTypes.Waveform, wfIds, queryStart.ToUniversalTime(), queryEnd.ToUniversalTime(),
        numberOfWaveformsToQuery, DataRetrievalAlgorithm.Recorded, helper.CancelToken);
      outvals.Append(
        GetDataValueProvider(associatedSingleValueCacheIds, new Tuple<DateTime, Range<DateTime>, TimeSeriesMode>(queryStart.ToUniversalTime(),
          new Range<DateTime>(queryStart.ToUniversalTime(), queryEnd.ToUniversalTime()), TimeSeriesMode.Exact), true, true, dataSource));
      return outvals;
    }

    protected virtual IList<TimeSeriesData> GetPreviousPairedWaveformSamples(IList<WaveformDataHelper> helpers, DateTime previousWaveformQueryTime) {
      IList<TimeSeriesData> outvals = new List<TimeSeriesData>();
      foreach (var ds in BufferedDataSources) {
        if (ds.IsActive())
          outvals = DataSourcePreviousPairedWaveformSamples(helpers, previousWaveformQueryTime, ds);
      }
      return outvals;
    }

    protected virtual IList<TimeSeriesData> GetPreviousWaveformSamples(WaveformDataHelper helper, DateTime previousWaveformQueryTime) {
      IList<TimeSeriesData> outvals = new List<TimeSeriesData>();
      foreach (var ds in BufferedDataSources) {
        if (ds.IsActive())
          outvals = DataSourcePreviousWaveformSamples(helper, previousWaveformQueryTime, ds);
      }
      return outvals;
    }

    /// <summary>
    /// Reads the waveform in effect at one instant for ids that are not value attributes. Value
    /// attributes are read over a zero-length range at that instant, using the time as given rather
    /// than converted to UTC. Null points are then removed from every series.
    /// </summary>
    protected IList<TimeSeriesData> DataSourcePreviousPairedWaveformSamples(IList<WaveformDataHelper> helpers, DateTime previousWaveformQueryTime, IBufferedDataRetrieval dataSource) {
      var wfIds = new List<CacheId>();
      helpers.Each(wfh => {
        wfIds.Add(wfh.Id);
        foreach (var id in wfh.AssociatedIds) {
          if (!wfIds.Contains(id))
            wfIds.Add(id);
        }
      });
      var associatedSingleValueCacheIds = wfIds.Where(id => IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute)).ToList();
      var waveformCacheIds = wfIds.Where(id => !IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute)).ToList();
      var outvals = dataSource.GetValue(CrashFileTypes.Waveform, waveformCacheIds, previousWaveformQueryTime.ToUniversalTime());
      outvals.Append(GetDataValueProvider(associatedSingleValueCacheIds, new Tuple<DateTime, Range<DateTime>, TimeSeriesMode>(previousWaveformQueryTime,
        new Range<DateTime>(previousWaveformQueryTime, previousWaveformQueryTime), TimeSeriesMode.Exact), false, false, dataSource));
      foreach (var tsd in outvals) {
        // Null points are filtered out because the merge code above indexes Points and reads
        // TimeValue without null checks.
        tsd.Points = tsd.Points.Where(p => p != null).ToList();
      }
      return outvals;
    }

    /// <summary>
    /// Single-helper counterpart of DataSourcePreviousPairedWaveformSamples; associated ids are
    /// added without a duplicate check.
    /// </summary>
    protected IList<TimeSeriesData> DataSourcePreviousWaveformSamples(WaveformDataHelper helper, DateTime previousWaveformQueryTime, IBufferedDataRetrieval dataSource) {
      var wfIds = new List<CacheId>() { helper.Id };
      wfIds.Append(helper.AssociatedIds);
      var associatedSingleValueCacheIds = wfIds.Where(id => IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute)).ToList();
      var waveformCacheIds = wfIds.Where(id => !IsValueAttribute(Guid<IAsset>.FromRaw(id.Id), id.Attribute)).ToList();
      var outvals = dataSource.GetValue(CrashFileTypes.Waveform, waveformCacheIds, previousWaveformQueryTime.ToUniversalTime());
      outvals.Append(GetDataValueProvider(associatedSingleValueCacheIds, new Tuple<DateTime, Range<DateTime>, TimeSeriesMode>(previousWaveformQueryTime,
        new Range<DateTime>(previousWaveformQueryTime, previousWaveformQueryTime), TimeSeriesMode.Exact), false, false, dataSource));
      foreach (var tsd in outvals) {
        tsd.Points = tsd.Points.Where(p => p != null).ToList();
      }
      return outvals;
    }

    /// <summary>
    /// An attribute counts as a single value when it is a formula attribute or when the base rule
    /// says so.
    /// </summary>
    protected override bool IsValueAttribute(in Guid<IAsset> assetId, string attributeName) {
      return HasFormulaSingleValueDataReference(in assetId, attributeName, Provider) || base.IsValueAttribute(in assetId, attributeName);
    }

    /// <summary>
    /// A blank name skips the lookup and returns false; an attribute the provider cannot find also
    /// returns false.
    /// </summary>
    public static bool HasFormulaSingleValueDataReference(in Guid<IAsset> assetId, string attributeName, IProvider provider) {
      if (attributeName != string.Empty) {
        var att = provider.GetAttribute(assetId, attributeName);
        if (att != null)
          return att.Config == AssetAttribute.AFConfig.Formula;
      }

      return false;
    }

    protected int GetQueryHours(in Guid<IAsset> assetId) {
      var value = Provider.GetAttributeValue(assetId, PropertyMap.WaveformPropertyMinimumCollectionRate);
      int rval = 1;
      if (value != null) {
        // Integer arithmetic: the attribute value times 2, divided by 60. For example, 90 gives 3
        // hours, while 20 gives 40 / 60 = 0, which is raised to the minimum of 1.
        rval = Convert.ToInt32(value) * 2 / 60;
        rval = rval <= 0 ? 1 : rval;
      }
      return rval;
    }

    /// <summary>
    /// Returns the first buffered source reporting active, or null when none does.
    /// </summary>
    private IBufferedDataRetrieval GetActiveDataSource() {
      return BufferedDataSources.FirstOrDefault(bds => bds.IsActive());
    }

    public override bool IsActive() {
      return base.IsActive() && GetActiveDataSource() != null;
    }
  }
}
