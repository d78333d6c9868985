/*
 * Turns event records from the event data service into time-series points for subscribers, using
 * only elements whose relationship type is HasManyAlarmEvents. GetDataForSubscriber filters a
 * subscription down to those elements and registers it. It then schedules UpdateEvents, which
 * loads the overall time range and hands points to EnqueueCallback in growing batches through
 * SendEvents. Event handlers from the service keep registered subscribers current: additions and
 * updates push only the new in-range points, while deletions schedule a full reload. The
 * subscriber list is shared by these paths and guarded by a ReaderWriterLockSlim; GetData is a
 * separate one-shot pull that returns a single batch.
 */
using System;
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
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.DataSources
{
  public class EventDataSource : DataSourceBase
  {
    #region Constructors/Destructors

    public EventDataSource(IProvider assetProvider, 
                           IEventDataService eventDataService, 
                           IEventDataServiceEvents eventDataServiceEvents,
                           ITimeService overallTimeService, 
                           string name = "") 
      : base( assetProvider, null, null, null, null, eventDataService, name )
    {
      overallUserTimeService = overallTimeService;
      // Without an events source the data source still serves GetData and GetDataCount but
      // receives no live additions, updates or deletions.
      if (eventDataServiceEvents != null)
      {
        eventDataServiceEvents.EventDataAddedEvent += EventDataAdded;
        // Updates share the addition handler, so an updated record arrives as an appended point
        // with ClearData false rather than replacing the old one.
        eventDataServiceEvents.EventDataUpdatedEvent += EventDataAdded;
        eventDataServiceEvents.EventDataDeletedEvent += EventDataDeleted;
      }
    }

    #endregion

    #region Private Events

    /// <summary>
    /// Deleted records cannot be removed point by point, so every subscriber is reloaded. The first
    /// batch of that reload carries ClearData true and replaces what the subscriber holds.
    /// </summary>
    private void EventDataDeleted(IList<CmsEventRecordView> deletedEvents)
    {
      if (overallUserTimeService == null) return;
      var times = overallUserTimeService.GetTime( CacheId.Empty );
      try
      {
        // A read lock is enough because the list is only enumerated, and UpdateEventElement merely
        // schedules work, so the lock is held briefly.
        subscriberListLock.EnterReadLock();
        foreach (var sub in subscriberList)
        {
          UpdateEventElement(sub.Elements, sub, times);
        }
      }
      finally { subscriberListLock.ExitReadLock(); }
    }

    /// <summary>
    /// Only records whose cursor time lies inside the current overall range, bounds included, are
    /// forwarded, and they are appended without clearing. Example: with a range of 10:00 to 11:00
    /// local, a record at 11:00 is sent and one at 11:01 is dropped.
    /// </summary>
    private void EventDataAdded(IList<CmsEventRecordView> eventList)
    {
      var times = overallUserTimeService.GetTime( CacheId.Empty );

      //using UTC until ConvertTime is called
      var start = times.Item2.Start.ToLocalTime();
      var end = times.Item2.End.ToLocalTime();
      var localRange = new Range<DateTime>(start, end);

      var convertedMeasuredValues = new List<NormevexValue>();
      // Reversed as in UpdateEvents, so a newest-first list goes out oldest first.
      foreach (var ev in eventList.Reverse())
      {
        var evTime = ev.Event.CursorTime.ToLocalTime();
        if (localRange.Start <= evTime && evTime <= localRange.End)
        {
          // We don't know value and quality
          var mv = new NormevexValue(ev.Event.CursorTime, 0.0, 0x02 ) { Description = ev };
          convertedMeasuredValues.Add(mv);
        }
      }
      //Put on to queue for execution
      if (!convertedMeasuredValues.Any())
      {
        // Nothing in range means no subscriber is notified at all.
        return;
      }
      try
      {
        subscriberListLock.EnterReadLock();
        foreach (var sub in subscriberList)
        {
          // The conversion runs inside the loop so each subscriber receives its own list instance.
          var localValues = convertedMeasuredValues.ConvertTime(DateTimeKind.Local).ToList();
          SendEvents(sub.Elements, sub, times, localValues, false);
        }
      }
      finally { subscriberListLock.ExitReadLock(); }
    }

    #endregion

    #region Private Methods
    private void UpdateEventElement(IList<CacheId> nodeIds, DataSourceSubscriptionInfo subscriptionInfo, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> userTime)
    {
      // Subscriptions without event elements are left alone, which keeps deletions from scheduling
      // work for them.
      if (subscriptionInfo.Elements.All(e => e.RelationshipTypeId != DataReference.HasManyAlarmEvents)) return;
      schedulerService.Add( Guid.Empty, () => UpdateEvents( nodeIds, userTime, subscriptionInfo ));
    }


    /// <summary>
    /// Runs on the scheduler. It fetches the records for the range and sends them in batches whose
    /// threshold starts at 25 and grows by 25 up to 100. A batch goes out once the pending count
    /// exceeds the threshold, so the sizes are 26, 51, 76, then 101 each time after that. The
    /// remainder is flushed at the end.
    /// </summary>
    private void UpdateEvents(IList<CacheId> nodeIds, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> times, DataSourceSubscriptionInfo subscriptionInfo)
    {
      if (subscriptionInfo.CancelToken.IsCancellationRequested)
      {
        UnsubscribeForData(subscriptionInfo);
        return;
      }

      var eventDataValues = new List<NormevexValue>();

      // Only the first batch sent clears the subscriber's existing points; every later batch
      // appends.
      bool clearData = true;

      IList<CmsEventRecordView> eventData = EventDataService.GetEventData(nodeIds.Select( cid => Guid<IAsset>.FromRaw(cid.Id)).ToList(), times.Item2.Start, times.Item2.End, false, false);


      int maxEventsProcessed = InitialEventsToProcess;
      int sampleCount = 0;
      //Events are sorted in descending order. Therefore, iterate through the range in reverse order
      if (eventData != null && eventData.Count > 0)
      {
        //Locked to ensure there are not callbacks after an unsubscribe
        lock (SubscribersLock)
        {
          foreach (var ev in eventData.Reverse())
          {
            // The check comes before adding, so up to SampleCount + 1 points are collected.
            // Example: with a SampleCount of 10, eleven points are added and the loop breaks on
            // the twelfth record.
            if (sampleCount > subscriptionInfo.SampleCount)
            {
              Log.AtWarning("EventDataSource::UpdateEvents::Max Samples encountered -- may be more events available.");
              break;
            }
            var mv = new NormevexValue(ev.Event.CursorTime, 0.0, 0x02) { Description = ev };
            eventDataValues.Add(mv);
            sampleCount++;

            // Cancellation only suppresses intermediate sends; collection continues, and the check
            // after the loop then unsubscribes instead of flushing.
            if (!subscriptionInfo.CancelToken.IsCancellationRequested && eventDataValues.Count > maxEventsProcessed)
            {
              SendEvents(nodeIds, subscriptionInfo, times, eventDataValues.ConvertTime(DateTimeKind.Local).ToList(), clearData);

              clearData = false;
              eventDataValues = new List<NormevexValue>();
              maxEventsProcessed += EventsToProcessIncrement;
              if (maxEventsProcessed > MaxEventsToProcess)
              {
                maxEventsProcessed = MaxEventsToProcess;
              }
            }
          }
        }
      }

      if (subscriptionInfo.CancelToken.IsCancellationRequested)
      {
        UnsubscribeForData(subscriptionInfo);
        return;
      }

      // If no records were found, clearData is still true and an empty clearing batch is sent,
      // which empties the subscriber's previous data.
      SendEvents(nodeIds, subscriptionInfo, times, eventDataValues.ConvertTime(DateTimeKind.Local).ToList(), clearData);
    }

    private void SendEvents(IList<CacheId> nodeIds, DataSourceSubscriptionInfo subscriptionInfo, Tuple<DateTime, Range<DateTime>, TimeSeriesMode> times, IList<NormevexValue> eventDataValues, bool clearData)
    {
      // Empty appending batches are dropped, but a clearing batch is sent even when empty.
      if (!clearData && eventDataValues.Count <= 0) return;

      var data = new List<TimeSeriesData> 
      { 
        new TimeSeriesData(nodeIds.First(), times.Item2, times.Item1)
        { 
          ClearData = clearData,
          Points = eventDataValues
        } 
      };
      EnqueueCallback(subscriptionInfo, data);
    }

    #endregion

    #region Public Methods
    public override void GetDataForSubscriber( DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
    {
      try
      {
        if (subscriptionInfo.Elements.All(e => e.RelationshipTypeId != DataReference.HasManyAlarmEvents)) return;
        // The filtered copy keeps the subscription Id, so a later UnsubscribeForData by Id still
        // finds it. It carries its own new CancellationTokenSource, and that token is the one
        // UpdateEvents checks.
        DataSourceSubscriptionInfo subscribers = GetEventDataSubscriptionInfo(subscriptionInfo);

        // check if there are any elements that we subscribe to.
        if (subscribers.Elements.Count > 0)
        {
          SubscribeForData(subscriptionInfo, timeSources);
          try
          {
            // Only the overall time source triggers the initial load; if it is absent the
            // subscriber is registered but no data is scheduled.
            var top = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.Overall);
            if (top != null)
            {
              var times = top.Item1.GetTime(CacheId.Empty);
              UpdateEventElement(subscribers.Elements, subscribers, times);
            }
          }
          catch (OperationCanceledException e)
          {
            Log.AtDebug($"EventDataSource::GetDataForSubscriber cancelled::{e.Message}");
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure is logged and swallowed, so the caller never sees an exception from this
        // method.
        ex.Log("Failed to get data for subscriber");
      }
    }

    private DataSourceSubscriptionInfo GetEventDataSubscriptionInfo(DataSourceSubscriptionInfo subscriber)
    {
      var eventElements = subscriber.Elements.Where(el => el.RelationshipTypeId == DataReference.HasManyAlarmEvents).ToList();

      // Elements are narrowed to event relationships; Id, callback, type and counts are copied
      // from the original subscription.
      return new DataSourceSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount) { Elements = eventElements, CancelToken = new CancellationTokenSource() };
    }

    public override int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken)
    {
      int cnt = 0;
      // Without a time source the count is 0 and the service is not queried.
      if (timeSource != null)
      {
        var times = timeSource.GetTime( id );
        cnt = EventDataService.GetEventData(new List<Guid<IAsset>>() { Guid<IAsset>.FromRaw(id.Id) }, times.Item2.Start, times.Item2.End, false, true ).Count;
      }

      return cnt;
    }

    /// <summary>
    /// Because this is an iterator, nothing is fetched until enumeration begins. The time source is
    /// the one whose numeric TimeSourceId equals the RelationshipOrder of the first event element,
    /// and it yields one batch or nothing.
    /// </summary>
    public override IEnumerable<IList<TimeSeriesData>> GetData(IList<CacheId> idList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, int maxSamples, CancellationTokenSource cancelToken)
    {
      if (idList.All(e => e.RelationshipTypeId != DataReference.HasManyAlarmEvents)) yield break;

      var subscriptionInfo = new DataSourceSubscriptionInfo( Guid.NewGuid(), null, TimeSeriesType.Event, maxSamples, maxSamples ) { Elements = idList, CancelToken = cancelToken };
      var eventSubscriber = GetEventDataSubscriptionInfo(subscriptionInfo);

      var topElement = eventSubscriber.Elements.FirstOrDefault();
      if (topElement == null) yield break;

      var timeSource = timeSourceList.FirstOrDefault(t => (int)t.TimeSourceId == topElement.RelationshipOrder);
      if (timeSource == null) yield break;


      var times = timeSource.GetTime(topElement);
      // Historical mode is passed through to the service here, unlike the subscription paths,
      // which pass false.
      var eventData = EventDataService.GetEventData(eventSubscriber.Elements.Select(e => Guid<IAsset>.FromRaw(e.Id)).ToList(), times.Item2.Start, times.Item2.End, times.Item3 == TimeSeriesMode.Historical, false).Reverse();

      var convertedMeasuredValues = new List<NormevexValue>();
      foreach (var ev in eventData)
      {
        var mv = new NormevexValue(ev.Event.CursorTime, 0.0, 0x02) { Description = ev };
        convertedMeasuredValues.Add(mv);
      }

      TimeSeriesData data = new TimeSeriesData(topElement, times.Item2, times.Item1)
      {
        Points = CoreExtensions.ConvertTime(convertedMeasuredValues, DateTimeKind.Utc)
      };
      // Points are first converted with UTC kind, and only then is the whole series converted to
      // local time.
      data.ConvertToLocalTime();

      yield return  new List<TimeSeriesData> { data };
    }

    public override void SubscribeForData(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
    {
      //Filter eventElements
      DataSourceSubscriptionInfo subscribers = GetEventDataSubscriptionInfo(subscriptionInfo);

      if (subscribers.Elements.Count <= 0) return;

      try
      {
        // The upgradeable lock lets the duplicate check and the add happen without another writer
        // slipping in between them.
        subscriberListLock.EnterUpgradeableReadLock();
        // check if info is already in the list
        if (subscriberList.Any(sub => sub.Id == subscribers.Id))
        {
          // Already listed as a subscriber...
          return;
        }

        try
        {
          subscriberListLock.EnterWriteLock();
          subscriberList.Add(subscribers);
        }
        finally { subscriberListLock.ExitWriteLock(); }
      }
      finally { subscriberListLock.ExitUpgradeableReadLock(); }
    }

    public override void UnsubscribeForData( DataSourceSubscriptionInfo subscriptionInfo)
    {
      try
      {
        subscriberListLock.EnterUpgradeableReadLock();
        // An unknown Id returns before the write lock is taken.
        if (subscriberList.All(sub => sub.Id != subscriptionInfo.Id))
        {
          return;
        }

        try
        {
          subscriberListLock.EnterWriteLock();
          // Every entry with the Id is removed, not just the first one.
          var removeItems = subscriberList.Where(sub => sub.Id == subscriptionInfo.Id).ToList();
          foreach (var removeItem in removeItems)
          {
            subscriberList.Remove(removeItem);
          }
        }
        finally { subscriberListLock.ExitWriteLock(); }
      }
      finally { subscriberListLock.ExitUpgradeableReadLock(); }
    }

    #endregion

    #region Data

    private readonly IList<DataSourceSubscriptionInfo> subscriberList = new List<DataSourceSubscriptionInfo>();
    private readonly ReaderWriterLockSlim subscriberListLock = new ReaderWriterLockSlim();
    private readonly SchedulerService schedulerService = new SchedulerService { ScheduleType = ScheduleType.FirstTime };
    private readonly ITimeService overallUserTimeService;

    /// <summary>
    /// Batch thresholds used by UpdateEvents: the first send happens after 25 points, and each
    /// later threshold grows by 25 up to the cap of 100.
    /// </summary>
    private const int InitialEventsToProcess = 25;
    private const int EventsToProcessIncrement = 25;
    private const int MaxEventsToProcess = 100;
    #endregion
  }
}
