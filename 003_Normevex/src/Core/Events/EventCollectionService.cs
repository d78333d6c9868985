/*
 * Pulls system and alarm event records from the active device, turns them into EventView rows in a
 * store, tracks which ones the device reports as acknowledged, and caches how many of each kind
 * are still unacknowledged. The constructor hands CollectEvents to the poller. Each pass first
 * checks for a requested reset or a device change and empties the store if one is found. It then
 * reads the acknowledgement sequence numbers, seeds once after a reset, and loops, asking for
 * records after the highest stored sequence number until it has caught up or reached a bound. The
 * sequence and count fields are shared by these steps, and Disconnect sets a flag that the next
 * pass reads.
 */
namespace Normevex.Core.Events {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using CommunicationDevice;
  using Domain;
  using System.ServiceModel.Description;
  using Cache;
  using System.ServiceModel;
  using Model;
  using TimeZone;
  using System.Threading;
  using System.Timers;
  using Extensions;
  using Interfaces;
  using Timer = System.Timers.Timer;
  using System.Diagnostics.CodeAnalysis;
  using Wcf;

  /// <summary>
  /// One instance serves each client session, and operations may run concurrently on it.
  /// MaxItemsInObjectGraph is raised to Int32.MaxValue so large event lists can be serialized.
  /// </summary>
  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.PerSession,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    IncludeExceptionDetailInFaults = true,
    MaxItemsInObjectGraph = Int32.MaxValue
  )]
  public class EventCollectionService : IEventCollectionService, IService {
    #region Private Data

    /// <summary>
    /// Maximum number of stored events of one kind before RollOver trims the oldest. It is set to
    /// RolloverEventThresholdDefault in the constructor. The collection loop's exit bound uses the
    /// constant, not this property.
    /// </summary>
    public int RolloverEventThreshold { get; set; }
    /// <summary>
    /// All bits set; passed as the sequence number when seeding the store after a reset.
    /// </summary>
    public const uint REQUEST_LATEST_SEQUENCE = 0xFFFFFFFF;

    public const int RolloverEventThresholdDefault = 1000;
    /// <summary>
    /// Used both as the pause in milliseconds between collection passes and as the minimum batch
    /// that RollOver deletes.
    /// </summary>
    public const int SleepInterval = 50;
    public const int RunningEventCollectionInterval = 2000;

    /// <summary>
    /// Cache keys under which UpdateCacheAcknowledgmentCounts stores the number of unacknowledged
    /// events of each kind.
    /// </summary>
    public const string UnacknowledgedSystemEvents = "EventCollectionService.UnacknowledgedSystemEvents";
    public const string UnacknowledgedAlarmEvents = "EventCollectionService.UnacknowledgedAlarmEvents";

    /// <summary>
    /// The "current" sequence fields hold the highest sequence number stored, and the next request
    /// asks for that value plus one. The "Ack" fields hold the device's latest acknowledged
    /// sequence number. The "previousAck" fields hold what CheckForOutdatedAcknowledgedEvents last
    /// processed, so any difference means the store needs updating.
    /// </summary>
    uint currentAlarmEventSequenceNumber;
    uint currentSystemEventSequenceNumber;
    uint currentAckAlarmEventSequenceNumber;
    uint currentAckSystemEventSequenceNumber;
    uint previousAckAlarmEventSequenceNumber;
    uint previousAckSystemEventSequenceNumber;

    /// <summary>
    /// Running counts of stored events per kind. GetEventData raises them and RollOver's result
    /// lowers them, and CheckForReset zeroes them.
    /// </summary>
    int currentNumberAlarmEvents;
    int currentNumberSystemEvents;

    /// <summary>
    /// Callback clients added by Register; NotifyInAlarms raises EventAcknowledgementChanged on
    /// them.
    /// </summary>
    readonly ClientEventsCollection<IEventCollectionServiceEvents>
      clientEventsCollection = new ClientEventsCollection<IEventCollectionServiceEvents>();

    private readonly IActiveDisplayConfig activeDisplayConfig;
    /// <summary>
    /// Holds the result of deviceCloneAction for the device seen on the previous CheckForReset. It
    /// is compared with currentDevice by Id and ConnectionType to detect a switch.
    /// </summary>
    private IDevice previousDevice;
    private IDevice currentDevice;
    private readonly IStore eventsStore;
    readonly ITimeZoneService timeZoneService;
    readonly ICacheService cacheService;
    readonly Func<IEventCollectionServiceEvents> clientFactory;
    /// <summary>
    /// initialize_collection makes the next pass seed the store; it is true at construction and
    /// after each reset. reset_once is set by Disconnect and cleared when CheckForReset acts on it.
    /// Both are volatile because service calls and the poller touch them.
    /// </summary>
    private volatile bool initialize_collection = true;
    private volatile bool reset_once;
    /// <summary>
    /// When false, a vanished or changed device no longer triggers a reset, and only Disconnect can
    /// clear the store.
    /// </summary>
    private bool reset_on_disconnect = true;
    /// <summary>
    /// Maps an event type and direction to a severity. The static constructor fills it once, and
    /// SafeSeverity reads it.
    /// </summary>
    public static Dictionary<Tuple<EventType, Direction>, EventSeverity> EventSeverities;
    private readonly IPoller dataPoller;
    private Func<CommunicationDevice.Device, CommunicationDevice.Device> deviceCloneAction;

    #endregion

    #region Instance Creation / Initialization

    /// <summary>
    /// Any exception while wiring up is logged and not rethrown, so construction itself never
    /// fails.
    /// </summary>
    public EventCollectionService(
      IActiveDisplayConfig activeDisplayConfig,
      IStore eventsStore,
      ITimeZoneService timeZoneService,
      IDeviceSelector deviceSelector,
      ICacheService cacheService,
      Func<IEventCollectionServiceEvents> clientFactory,
      IPoller dataPoller,
      Func<CommunicationDevice.Device, CommunicationDevice.Device> deviceCloneAction,
      bool reset_on_disconnect = true
      ) {
      Log.AtInfo( "EventCollectionService(...) Called" );

      try {
        this.activeDisplayConfig = activeDisplayConfig;

        this.dataPoller = dataPoller;
        this.cacheService = cacheService;
        this.eventsStore = eventsStore;
        this.timeZoneService = timeZoneService;
        this.clientFactory = clientFactory;
        this.reset_on_disconnect = reset_on_disconnect;

        // The threshold is set before CollectEvents is handed to the poller below.
        RolloverEventThreshold = RolloverEventThresholdDefault;

        //  Forward on events to DataPoller...
        dataPoller.Loop( CollectEvents );
        this.deviceCloneAction = deviceCloneAction;
      } catch(Exception e) {
        e.Log( "EventCollectionService(...) Constructor Exception: " );
      }
    }
    #endregion

    #region Instance Properties

    #endregion

    #region Instance Methods

    /// <summary>
    /// Builds the severity table once for the type. An exception is logged so the type still loads,
    /// and any pair left unmapped resolves to Information through SafeSeverity.
    /// </summary>
    static EventCollectionService() {
      EventSeverities = new Dictionary<Tuple<EventType, Direction>, EventSeverity>();
      try {
        CreateEventMapping();
      } catch(Exception e) {
        e.Log( "Default EventCollectionService() Constructor Exception: " );
      }
    }

    /// <summary>
    /// For directional events the In entry carries the event's severity, and most Out entries map
    /// to Information. Events with no direction are keyed with NotApplicableDirection.
    /// </summary>
    private static void CreateEventMapping() {
      //  Info Events  //
      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.InhibitDanger,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.InhibitDanger,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.InhibitAlert,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.InhibitAlert,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.InhibitRelay,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.InhibitRelay,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SpecialAlarmInhibit,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SpecialAlarmInhibit,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SetpointMultiply,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SetpointMultiply,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.BypassChannel,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.BypassChannel,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ConfigurationUpdated,
        Direction.NotApplicableDirection ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.CriticalHardwareFailure,
        Direction.In ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.CriticalHardwareFailure,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ModuleRebooted,
        Direction.NotApplicableDirection ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SelfTestPassed,
        Direction.NotApplicableDirection ), EventSeverity.Information );

      //  Danger Events  //
      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SlotIDfailure,
        Direction.NotApplicableDirection ), EventSeverity.Danger );

      //  Not Ok Events  //
      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SystemMonitorNotCommunicating,
        Direction.In ), EventSeverity.NotOk );

      // The Out side of a fault reports that it has cleared, so it maps to Information.
      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.SystemMonitorNotCommunicating,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ConfigurationFailure,
        Direction.NotApplicableDirection ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.RelayFailure,
        Direction.In ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.RelayFailure,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.PhaseTriggerLost,
        Direction.In ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.PhaseTriggerLost,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ChannelFailureNotOK,
        Direction.In ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ChannelFailureNotOK,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ModuleNotCommunicating,
        Direction.In ), EventSeverity.NotOk );

      // ModuleNotCommunicating is the only pair whose Out entry keeps a severity other than
      // Information.
      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ModuleNotCommunicating,
        Direction.Out ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.CMProcessorRebooted,
        Direction.NotApplicableDirection ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ModuleInsertedIntoSystem,
        Direction.NotApplicableDirection ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.ModuleRemovedFromSystem,
        Direction.NotApplicableDirection ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.EventListOverwriting,
        Direction.NotApplicableDirection ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.AlarmListOverwriting,
        Direction.NotApplicableDirection ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.IndustrialCommunicationFailure,
        Direction.In ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.IndustrialCommunicationFailure,
        Direction.Out ), EventSeverity.Information );

      //  Alert/Danger Events
      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.Alert,
        Direction.In ), EventSeverity.Alert );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.Alert,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.Danger,
        Direction.In ), EventSeverity.Danger );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.Danger,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.RelayActivated,
        Direction.In ), EventSeverity.Danger );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.RelayActivated,
        Direction.Out ), EventSeverity.Information );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.FailureNotOK,
        Direction.In ), EventSeverity.NotOk );

      EventSeverities.AddKeyValue( new Tuple<EventType, Direction>( EventType.FailureNotOK,
        Direction.Out ), EventSeverity.Information );
    }

    /// <summary>
    /// Returns the number of events to subtract from the caller's running count. Example with
    /// threshold 1000: a count of 1020 is 20 over, which is raised to 50, so the 50 lowest sequence
    /// numbers of that kind are deleted and 50 is returned. A count of 1200 gives 200, and a count
    /// of 1000 or less gives 0. The returned value is the planned count even if fewer rows matched
    /// or the delete threw.
    /// </summary>
    private Int32 RollOver( int listCount, Resource resource ) {
      if(listCount <= RolloverEventThreshold)
        return 0;

      var intDeleteCount = listCount - RolloverEventThreshold;

      // Small overruns are trimmed in a batch of at least SleepInterval events, which leaves room
      // before the next trim.
      intDeleteCount = intDeleteCount < SleepInterval ? SleepInterval : intDeleteCount;

      try {
        // Reads every stored event and keeps those of the given kind. Here EventType holds the
        // Resource kind, not the device event type. They are ordered oldest first by sequence
        // number.
        var allEvents = eventsStore.All<EventView>( new EventView() );
        var deleteEvents =
          allEvents
            .Where( x => x.EventType == resource )
            .OrderBy( x => x.SequenceNumber )
            .Take( intDeleteCount )
            .ToList();

        if(deleteEvents.Count > 0) {
          eventsStore.DeleteMany( deleteEvents );
        }
      } catch(Exception e) {
        e.Log( "Failed to delete events" );
      }

      return intDeleteCount;
    }

    /// <summary>
    /// Poller callback. The reset check runs before the guard so a vanished device still empties
    /// the store. After the guard, acknowledgement numbers are read before any events are fetched,
    /// so ExtendEvents flags new events correctly. Sequence numbers advance only after the store
    /// add succeeds, so a failed pass is retried from the same point on the next poll.
    /// </summary>
    private void CollectEvents() {
      try {
        CheckForReset();

        // Collection needs an active, connected device and a loaded configuration, because
        // ExtendEvents resolves sources and asset paths through the configuration.
        if(!currentDevice.IsNotNull() ||
          !DeviceSelector.Selector.IsConnected ||
          !activeDisplayConfig.IsConfigurationLoaded ) {
          return;
        }

        var timeZoneId = GetTimeZoneInformation();

        UpdateAcknowledgedEvents();

        //  Start Running Events Collection...
        var loopCount = 0;
        var runningEventCount = 0;

        var exitLoop = false;

        // Seeding passes update_counters as false, which leaves counts and sequence numbers at
        // zero. The loop below therefore starts requesting from sequence 1, and
        // CheckForOutdatedAcknowledgedEvents then refreshes the cached counts.
        if(initialize_collection) {
          GetEventData( RequestEvent( REQUEST_LATEST_SEQUENCE ),
            Resource.SystemEvents, false, timeZoneId,
            ref currentNumberSystemEvents, ref currentSystemEventSequenceNumber );

          GetEventData( RequestEvent( REQUEST_LATEST_SEQUENCE ),
            Resource.AlarmEvents, false, timeZoneId,
            ref currentNumberAlarmEvents, ref currentAlarmEventSequenceNumber );

          initialize_collection = false;
          CheckForOutdatedAcknowledgedEvents();
        }

        // Loop till caught up...
        while(!exitLoop && 
          DeviceSelector.Selector.IsConnected) {
          // Each pass asks for the record after the highest stored sequence number of each kind.
          var systemEventAcquisitionCount = GetEventData(
            RequestEvent( currentSystemEventSequenceNumber + 1u ),
            Resource.SystemEvents, true, timeZoneId,
            ref currentNumberSystemEvents, ref currentSystemEventSequenceNumber );

          var alarmEventAcquisitionCount = GetEventData(
            RequestEvent( currentAlarmEventSequenceNumber + 1u ),
            Resource.AlarmEvents, true, timeZoneId,
            ref currentNumberAlarmEvents, ref currentAlarmEventSequenceNumber );

          CheckForOutdatedAcknowledgedEvents();

          // runningEventCount totals alarm records and loopCount totals system records returned
          // during this call.
          runningEventCount += alarmEventAcquisitionCount;
          loopCount += systemEventAcquisitionCount;

          // Stops when both kinds returned nothing, or when either total passes 1000 in this call.
          // Example: four passes of 300 system records give 1200, so the loop exits and the next
          // poll carries on from the stored sequence number.
          exitLoop = 
            runningEventCount > RolloverEventThresholdDefault || 
            loopCount > RolloverEventThresholdDefault ||
            (systemEventAcquisitionCount == 0 && alarmEventAcquisitionCount == 0);

          // Pauses 50 ms between passes, including after the last one.
          Thread.Sleep( SleepInterval );
        }
      } catch (System.ServiceModel.FaultException<DeviceBusyException> e) {
        e.Log( "FaultException<DeviceBusyException> in EventCollectionService for CollectEvents()" );
      } catch(Exception e) {
        e.Log( "Exception in CollectEvents: " + e.Message );
      }
    }

    private string GetTimeZoneInformation() {
      return timeZoneService.TimeZoneId;
    }

    /// <summary>
    /// The id is not used. Assigning the flag means a call with false cancels a pending reset that
    /// CheckForReset has not yet acted on.
    /// </summary>
    public void Disconnect( Guid id, bool clear_events ) {
      reset_once = clear_events;
    }

    /// <summary>
    /// Builds a request record that carries only the sequence number to fetch and a fresh Id; the
    /// default is 0.
    /// </summary>
    public static Event RequestEvent( uint sequenceNumber = 0 ) {
      return new Event {
        Id = Guid.NewGuid(),
        SequenceNumber = sequenceNumber
      };
    }

    /// <summary>
    /// Resets when a Disconnect asked for it. With reset_on_disconnect set, it also resets when the
    /// device disappeared, was replaced by one with a different Id, or kept its Id but changed
    /// ConnectionType. The snapshot saved at the end is what the next call compares against.
    /// </summary>
    private void CheckForReset() {
      // If there is no selector, currentDevice keeps the value from the previous call.
      if(DeviceSelector.Selector.IsNotNull())
        currentDevice = DeviceSelector.Selector.ActiveDevice;

      var comm_path_index_changed = false;

      if(previousDevice.IsNotNull() 
        && currentDevice.IsNotNull() 
        && ((CommunicationDevice.Device)previousDevice).ConnectionType != (currentDevice as CommunicationDevice.Device).ConnectionType) {
        comm_path_index_changed = true;
      }

      if(reset_once ||
        (
          reset_on_disconnect &&
          (
            (
              !currentDevice.IsNotNull() &&
              previousDevice.IsNotNull()
            ) ||
            (
              currentDevice.IsNotNull() &&
              previousDevice.IsNotNull() &&
              ((CommunicationDevice.Device)previousDevice).Id != (currentDevice as CommunicationDevice.Device).Id
            ) ||
            comm_path_index_changed
          )
        ) ) {

        Log.AtDebug( "Resetting Event Store" );
        reset_once = false;
        // Empties the store, zeroes every sequence number and count, and re-arms seeding. The
        // cached unacknowledged counts are set to 0 to match the empty store.
        eventsStore.InitializeToEmptyStore();
        currentAlarmEventSequenceNumber = 0;
        currentAckAlarmEventSequenceNumber = 0;
        currentSystemEventSequenceNumber = 0;
        currentAckSystemEventSequenceNumber = 0;
        previousAckSystemEventSequenceNumber = 0;
        previousAckAlarmEventSequenceNumber = 0;
        currentNumberAlarmEvents = 0;
        currentNumberSystemEvents = 0;
        initialize_collection = true;

        cacheService.Set( UnacknowledgedAlarmEvents, 0 );

        cacheService.Set( UnacknowledgedSystemEvents, 0 );
      }
      previousDevice = currentDevice.IsNotNull() ? deviceCloneAction.Invoke( currentDevice as CommunicationDevice.Device ) : null;
    }

    /// <summary>
    /// True when either kind's acknowledged sequence number moved since the last
    /// CheckForOutdatedAcknowledgedEvents.
    /// </summary>
    private Boolean AreNewAcknowledgedEvents() {
      return (currentAckAlarmEventSequenceNumber != previousAckAlarmEventSequenceNumber) ||
        (currentAckSystemEventSequenceNumber != previousAckSystemEventSequenceNumber);
    }

    /// <summary>
    /// Takes the first record of each acknowledgement resource. If either is missing or is not an
    /// Event, both numbers stay unchanged, so the pair is always updated together.
    /// </summary>
    private void UpdateAcknowledgedEvents() {
      var ackAlarm = currentDevice.Get( Resource.AckAlarmEvent );
      if(ackAlarm == null || ackAlarm.Count == 0)
        return;

      var ackAlarmEvent = ackAlarm.First() as Event;
      ackAlarm = currentDevice.Get( Resource.AckSystemEvent );
      if(ackAlarm == null || ackAlarm.Count == 0)
        return;

      var ackSystemEvent = ackAlarm.First() as Event;

      if(ackAlarmEvent == null || ackSystemEvent == null)
        return;

      currentAckAlarmEventSequenceNumber = ackAlarmEvent.SequenceNumber;
      currentAckSystemEventSequenceNumber = ackSystemEvent.SequenceNumber;
    }

    /// <summary>
    /// When an acknowledgement moved, marks the affected stored events of both kinds and writes
    /// them in one UpdateMany. The cache counts are refreshed on every call. Copying current into
    /// previous means the next call does nothing until the device reports a new acknowledgement.
    /// </summary>
    private void CheckForOutdatedAcknowledgedEvents() {
      if(AreNewAcknowledgedEvents()) {
        Log.Start( "UpdateAcknowledged" );
        var allEventViews = eventsStore.All( new EventView() );
        var acknowledgedEventViews = new List<EventView>();
        UpdateAcknowledgedEventViews( allEventViews, acknowledgedEventViews, currentAckSystemEventSequenceNumber,
          previousAckSystemEventSequenceNumber, Resource.SystemEvents );
        UpdateAcknowledgedEventViews( allEventViews, acknowledgedEventViews, currentAckAlarmEventSequenceNumber,
          previousAckAlarmEventSequenceNumber, Resource.AlarmEvents );
        if(acknowledgedEventViews.Count > 0) {
          eventsStore.UpdateMany( acknowledgedEventViews );
        }

        Log.Lap( "UpdateAcknowledged", "UpdateAcknowledged", true );
      }

      UpdateCacheAcknowledgmentCounts();
      previousAckSystemEventSequenceNumber = currentAckSystemEventSequenceNumber;
      previousAckAlarmEventSequenceNumber = currentAckAlarmEventSequenceNumber;
    }

    /// <summary>
    /// Selects events of the given kind whose Acknowledged flag, compared via NotEqual, differs
    /// from whether their sequence number is at or below the acknowledged one. It sets those flags
    /// and appends the events to the shared list. Example: the ack moves from 30 to 40, and a
    /// stored unacknowledged event 35 is marked and collected.
    /// </summary>
    private void UpdateAcknowledgedEventViews( IEnumerable<EventView> allEventViews,
      IList<EventView> acknowledgedEventViews, uint currentAckEventSequenceNumber, uint previousAckEventSequenceNumber,
      Resource eventType ) {
      if(currentAckEventSequenceNumber == previousAckEventSequenceNumber)
        return;

      foreach(var eventView in allEventViews) {
        if(eventView.EventType.Equals( eventType )
          && eventView.Acknowledged.NotEqual( eventView.SequenceNumber <= currentAckEventSequenceNumber )) {
          eventView.Acknowledged = true;
          acknowledgedEventViews.Add( eventView );
        }
      }
    }

    /// <summary>
    /// Returns how many records the device returned, which can exceed the number stored because
    /// ExtendEvents drops records whose source is not in the configuration. With update_counters
    /// set, the count grows by the events stored, and the sequence number becomes the highest one
    /// returned. RollOver then trims the store. Example: 1000 stored plus 30 new makes 1030,
    /// RollOver deletes 50, and the count ends at 980.
    /// </summary>
    private int GetEventData( Event eventRequest, Resource resource, bool update_counters, string timeZoneId,
      ref int event_count, ref uint sequence_number ) {
      var records =
        currentDevice.Get( resource, new List<Record> { eventRequest } );

      if(records == null) {
        return 0;
      }

      var recordsCount = records.Count;

      if(records != null && records.Count > 0) {
        var newEvents = ExtendEvents( records, resource, timeZoneId );

        // The latest event fetched after a reset (update_counters false) comes again in the
        // loop that follows, and is notified only there.
        if(update_counters)
          NotifyInAlarms( newEvents );

        eventsStore.AddMany( newEvents );

        if(update_counters) {
          event_count = event_count + newEvents.Count();

          // The maximum is taken over all returned records, including dropped ones, so they are
          // not requested again. Every record is cast to Event.
          sequence_number = records.Select(
            x => ((Event)x).SequenceNumber
          ).Max();

          // Set up rolling...
          event_count -= RollOver( event_count, resource );
        }
      }
      return recordsCount;
    }

    /// <summary>
    /// Collects incoming alarm events and raises the notification to registered clients, even when
    /// the list is empty.
    /// </summary>
    private void NotifyInAlarms( IEnumerable<EventView> events ) {
      var notifications = new List<EventView>();

      foreach(var e in events) {
        if(e.EventDirection.Equals( Direction.In ) &&
          e.EventType == Resource.AlarmEvents)
          notifications.Add( e );
      }

      clientEventsCollection.RaiseEvent( x => x.EventAcknowledgementChanged( notifications ) );
    }

    /// <summary>
    /// Pairs missing from the table default to Information.
    /// </summary>
    private EventSeverity SafeSeverity( Tuple<EventType, Direction> eventDescription ) {
      return EventSeverities.ContainsKey( eventDescription ) ? EventSeverities[eventDescription] : EventSeverity.Information;
    }

    /// <summary>
    /// Casting in the foreach requires every record to be an Event. Events whose source does not
    /// resolve are skipped. Each event is flagged acknowledged when its sequence number is at or
    /// below the current acknowledgement of its kind: with an alarm ack of 40, event 40 is
    /// acknowledged and event 41 is not.
    /// </summary>
    private List<EventView> ExtendEvents( IEnumerable<Record> records, Resource eventResourceType, string timeZoneId ) {
      var eventViews = new List<EventView>();

      foreach(Event evnt in records) {
        // On a match with the fixed text, the raw enum value is logged, and the event is still
        // processed.
        evnt.EventType.Name().Translate().Equals( "! No Entry, go back to start!" ).If( () => {
          Log.AtError( "Unknown Event Detected. Enum value: ".AppendAfter( ((int)evnt.EventType).ToString() ) );
        } );

        var sourceRecord = LookupConfigurationItem( evnt.Source, evnt );
        if(!sourceRecord.IsNotNull())
          continue;

        var acknowledged = eventResourceType == Resource.AlarmEvents
          ? currentAckAlarmEventSequenceNumber >= evnt.SequenceNumber
          : currentAckSystemEventSequenceNumber >= evnt.SequenceNumber;

        var extendedEvent = new EventView {
          Id = evnt.Id != Guid.Empty ? evnt.Id : Guid.NewGuid(),
          SequenceNumber = evnt.SequenceNumber,
          TimeStamp = evnt.TimeStamp,
          Event = evnt.EventType,
          AssetPath = activeDisplayConfig.GetAssetPath( evnt.Source ),
          Source = evnt.Source,
          Severity = SafeSeverity( new Tuple<EventType, Direction>( evnt.EventType, evnt.EventDirection ) ),
          EventDirection = evnt.EventDirection,
          EventType = eventResourceType,
          Acknowledged = acknowledged,
          TimeZoneId = timeZoneId
        };

        // Slot, channel and type fields depend on the kind of source record. Measurements borrow
        // them from their channel, relays take their slot from their module, and contacts take
        // theirs from their channel. Any field whose lookup fails stays unset.
        if(sourceRecord is Module) {
          extendedEvent.Slot = (sourceRecord as Module).SlotNumberUI.ToString();
          extendedEvent.ChannelType = ModuleName( sourceRecord );
        } else if(sourceRecord is Channel) {
          var channel = sourceRecord as Channel;
          extendedEvent.Slot = channel.Module.SlotNumberUI.ToString();
          extendedEvent.Channel = channel.ChannelNumberUI.ToString();
          extendedEvent.ChannelType = ChannelName( channel );
        } else if(sourceRecord is Measurement) {
          var correspondingChannel = activeDisplayConfig.GetCorrespondingChannel( sourceRecord.Id );

          correspondingChannel.IsNotNull().If( () => {
            extendedEvent.Slot = correspondingChannel.Module.SlotNumberUI.ToString();
            extendedEvent.Channel = correspondingChannel.ChannelNumberUI.ToString();
            extendedEvent.ChannelType = ChannelName( correspondingChannel );
          } );
        } else if(sourceRecord is Relay) {
          // For relays and contacts the asset path is replaced by the relay's display name or the
          // contact group name.
          extendedEvent.AssetPath = (sourceRecord as Relay).DisplayName;
          extendedEvent.ChannelType = "Relay".Translate();

          var correspondingModule = activeDisplayConfig.Modules.FirstOrDefault( m => m.Id == (sourceRecord as Relay).ModuleId );

          correspondingModule.IsNotNull().If( () => {
            extendedEvent.Slot = correspondingModule.SlotNumberUI.ToString();
          } );

          extendedEvent.Channel = (sourceRecord as Relay).NumberUI.ToString();
        } else if(sourceRecord is Contact) {
          extendedEvent.AssetPath = (sourceRecord as Contact).ContactGroupName;

          var channelRecord = activeDisplayConfig.GetRecord( (sourceRecord as Contact).ChannelId );

          // A record that is not a Channel leaves the slot and channel fields unset.
          if(channelRecord.IsNotNull() && (channelRecord as Channel).IsNotNull()) {
            var channel = channelRecord as Channel;

            extendedEvent.Slot = channel.Module.SlotNumberUI.ToString();
            extendedEvent.Channel = channel.ChannelNumberUI.ToString();
            extendedEvent.ChannelType = ChannelName( channel );
          }
        }
        eventViews.Add( extendedEvent );
      }

      return eventViews;
    }

    /// <summary>
    /// Gives the module type's display name, or an empty string when Meta is not a ModuleType.
    /// </summary>
    private static string ModuleName( Record sourceRecord ) {
      var type = sourceRecord.Meta as ModuleType;
      return type.IsNotNull() ? type.DisplayName : String.Empty;
    }

    /// <summary>
    /// Gives the channel type's display name, or an empty string when Meta is not a ChannelType.
    /// </summary>
    private static string ChannelName( Channel correspondingChannel ) {
      var type = correspondingChannel.Meta as ChannelType;

      return type.IsNotNull() ? type.DisplayName : String.Empty;
    }

    /// <summary>
    /// Events without a source Id but with a positive slot Id resolve to the module in that slot.
    /// All others are looked up by their source Id.
    /// </summary>
    private Record LookupConfigurationItem( Guid sourceId, Event eventItem ) {
      if(sourceId.Equals( Guid.Empty ) && eventItem.SlotId > 0)
        return activeDisplayConfig.Modules.FirstOrDefault( x => x.SlotNumber == eventItem.SlotId );

      return activeDisplayConfig.GetRecord( sourceId );
    }

    /// <summary>
    /// Reads the whole store twice and counts unacknowledged events of each kind into the cache. If
    /// a read fails, the error is logged, and any count not yet written keeps its previous cached
    /// value.
    /// </summary>
    private void UpdateCacheAcknowledgmentCounts() {
      try {
        var count = 0;

        count = eventsStore.All<EventView>( new EventView() ).Where( ev => !ev.Acknowledged &&
          ev.EventType == Resource.AlarmEvents ).Count();

        cacheService.Set( UnacknowledgedAlarmEvents, count );

        count = eventsStore.All<EventView>( new EventView() ).Where( ev => !ev.Acknowledged &&
          ev.EventType == Resource.SystemEvents ).Count();

        cacheService.Set( UnacknowledgedSystemEvents, count );
      } catch(Exception e) {
        e.Log( "Update cache acknowledgement counts failed" );
      }
    }
    #endregion

    /// <summary>
    /// Each call creates one callback client through clientFactory and adds it to the collection
    /// notified by NotifyInAlarms. An exception is logged and not rethrown.
    /// </summary>
    public void Register() {
      Log.AtInfo( "EventCollectionService::Register() Called" );
      try {
        clientEventsCollection.AddEvent( clientFactory() );
      } catch(Exception e) {
        e.Log( "EventCollectionService::Register() Exception" );
      }
    }

    /// <summary>
    /// Returns without touching any state.
    /// </summary>
    public void HeartBeat() {
    }

    public void DefaultOperation() {
    }
  }
}
