/*
 * Presents one channel to the UI as a bindable record: it turns the status flags of the channel's
 * primary measurement into colors, visibility and text, keeps a short newest-first list of alarm
 * events with an acknowledgement flag, and pages through the channel's measurements. Setting
 * Parent picks the primary measurement's Data and subscribes to its Status and Value changes. Each
 * Status change ranks the flags through two priority lists into ActiveStatus and
 * ActiveMeasurementStatus, which the bar and status color properties then look up in static color
 * tables. AddEvent, AcknowledgeEvent and DeleteEvent keep UnacknowledgedEvents in step with the
 * stored events, and that flag chooses between the acknowledged and unacknowledged color tables.
 * Most computed properties need Parent to be set first, and the status-based ones also need
 * PrimaryMeasurementData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using Setpoint.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;

namespace Normevex.Core.Client.Display
{
    /// <summary>
    /// Display wrapper for channel.
    /// </summary>
    public class ChannelDisplay : Record, IActiveItem
    {
        /// <summary>
        /// Returns a RecordQuery typed to ChannelDisplay and bound to this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {


            return new RecordQuery<ChannelDisplay>(this);
        }

	    /// <summary>
	    /// Gets or sets the last time Alarm status for the channel was active.
	    /// </summary>
	    private DateTime lastUnacknowledgedTime = DateTime.MinValue;

	    /// <summary>
	    /// Highest-priority channel condition found in the primary measurement's Status by
	    /// SetBarBackGroundStatusFlags, or NoData when none of the ChannelHierarchy flags is set.
	    /// Every value that method can produce is a key in AcknowledgedColors, UnAcknowledgedColors
	    /// and ChannelStatusColors.
	    /// </summary>
	    private DataStatus ActiveStatus { get; set; }

		/// <summary>
		/// Measurement-level result of SetBarColorStatusFlags: DataStatusChannelDanger,
		/// DataStatusChannelAlert, Valid or Invalid. Each of these is a key of
		/// UnAcknowledgedColors, so BarIsVisible can index that table directly.
		/// </summary>
		private DataStatus ActiveMeasurementStatus { get; set; }

        /// <summary>
        /// Speed reference channel; PhaseTriggerAssigned reads it and treats null as no assignment.
        /// </summary>
        public Channel SpeedReference { get; set; }

        /// <summary>
        /// Used for fault-type states such as bypass, inhibit, trip multiply and speed faults, so
        /// those states paint no bar color.
        /// </summary>
        public static readonly Color FaultColor = Colors.Transparent;

        /// <summary>
        /// Gray is a marker as well as a color: BarIsVisible and BarBackGroundIsVisible hide an
        /// element when its looked-up color equals this value, and OverallStateOpacity dims gray
        /// states.
        /// </summary>
        public static readonly Color NotVisible = Colors.Gray;

        /// <summary>
        /// Shared converter that turns a machine state's stored Color value into a Color for
        /// OverallStateColor.
        /// </summary>
        private static readonly StringColorConverter LongToColorConverter = new StringColorConverter();

		/// <summary>
		/// Priority order for the channel condition: SetBarBackGroundStatusFlags walks it from the
		/// top and keeps the first flag that is set, so Bypass outranks danger and danger outranks
		/// alert. Example: a status carrying both the alert and Underspeed flags yields
		/// DataStatusChannelAlert.
		/// </summary>
		private static readonly List<DataStatus> ChannelHierarchy = new List<DataStatus>
		{
			DataStatus.Bypass,
			DataStatus.DataStatusChannelDanger,
			DataStatus.DataStatusChannelAlert,
			DataStatus.NotOK,
			DataStatus.DataStatusInhibitDanger,
			DataStatus.DataStatusInhibitAlert,
			DataStatus.DataStatusTripMultiply,
			DataStatus.Underspeed,
			DataStatus.DeltaSpeed
		};

		/// <summary>
		/// Priority order for the measurement bar color; Valid comes last, so a valid measurement
		/// in danger or alert shows the alarm color.
		/// </summary>
		private static readonly List<DataStatus> MeasurementHierarchy = new List<DataStatus>
		{
			DataStatus.DataStatusChannelDanger,
			DataStatus.DataStatusChannelAlert,
			DataStatus.Valid
		};

        /// <summary>
        /// Bar background colors once every stored event is acknowledged: alarm, valid and no-data
        /// states fall back to gray, which BarBackGroundIsVisible treats as hidden, while fault
        /// states keep the transparent FaultColor.
        /// </summary>
        private static readonly Dictionary<DataStatus, Color> AcknowledgedColors = new Dictionary<DataStatus, Color>
		{
			{ DataStatus.Bypass, FaultColor },
			{ DataStatus.DataStatusChannelDanger, NotVisible },
			{ DataStatus.DataStatusChannelAlert, NotVisible },
			{ DataStatus.NotOK, FaultColor },
			{ DataStatus.DataStatusInhibitDanger, FaultColor },
			{ DataStatus.DataStatusInhibitAlert, FaultColor },
			{ DataStatus.DataStatusTripMultiply, FaultColor },
			{ DataStatus.Valid, NotVisible },
			{ DataStatus.DeltaSpeed, FaultColor },
			{ DataStatus.Underspeed, FaultColor },
            { DataStatus.NoData, NotVisible }
		};

        /// <summary>
        /// Colors while an event is unacknowledged. BarColorSelector and BarIsVisible also use this
        /// table for ActiveMeasurementStatus, which is why it holds Invalid and the measurement
        /// danger and alert keys.
        /// </summary>
        private static readonly Dictionary<DataStatus, Color> UnAcknowledgedColors = new Dictionary<DataStatus, Color>
        {
            { DataStatus.Bypass, FaultColor },
            { DataStatus.DataStatusChannelDanger, Colors.Red },
            { DataStatus.DataStatusChannelAlert, Colors.Yellow },
            { DataStatus.MeasurementStatusDanger, Colors.Red },
            { DataStatus.MeasurementStatusAlert, Colors.Yellow },
            { DataStatus.NotOK, FaultColor },
            { DataStatus.DataStatusInhibitDanger, FaultColor },
            { DataStatus.DataStatusInhibitAlert, FaultColor },
            { DataStatus.DataStatusTripMultiply, FaultColor },
            { DataStatus.Valid, Colors.Green },
            { DataStatus.DeltaSpeed, FaultColor },
            { DataStatus.Underspeed, FaultColor },
            { DataStatus.Invalid, NotVisible },
            { DataStatus.NoData, Colors.Green }
        };

        /// <summary>
        /// Colors for the status text badge, keyed by ActiveStatus; StatusColor falls back to
        /// NotVisible for any status missing here.
        /// </summary>
        private static readonly Dictionary<DataStatus, Color> ChannelStatusColors = new Dictionary<DataStatus, Color>
        {
            { DataStatus.Bypass, FaultColor },
            { DataStatus.DataStatusChannelDanger, Colors.Red },
            { DataStatus.DataStatusChannelAlert, Colors.Yellow },
            { DataStatus.NotOK, FaultColor },
            { DataStatus.DataStatusInhibitDanger, FaultColor },
            { DataStatus.DataStatusInhibitAlert, FaultColor },
            { DataStatus.DataStatusTripMultiply, FaultColor },
            { DataStatus.Valid, Colors.Green },
            { DataStatus.NoData, Colors.Green },
            { DataStatus.DeltaSpeed, FaultColor },
            { DataStatus.Underspeed, FaultColor }
        };

	    /// <summary>
	    /// Cached transducer, loaded on the first read of Transducer.
	    /// </summary>
	    private Transducer transducer;

	    [IgnoreDataMember]
	    [ProtoIgnore]
		[SubSonicIgnore]
	    public Transducer Transducer
	    {
		    get
		    {
			    // Loads only while nothing is cached and a parent exists, looking the transducer
			    // up in the Online store by the parent's TransducerId. The result is kept, so a
			    // later change of Parent does not reload it.
			    if(transducer.IsNull() && Parent.IsNotNull())
			    {
				    transducer = All.AllStores[Interfaces.Stores.Online].Single<Transducer>(Parent.TransducerId);
			    }

			    return transducer;
		    }
	    }

        //Events stuff
        /// <summary>
        /// Most recent alarm event
        /// </summary>
        [DataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ObservableCollection<EventView> LastTwoAlarmEvents
        {
            get { return lastTwoEvents; }

            set { Set(ref lastTwoEvents, value, "LastTwoAlarmEvents"); }
        }

        /// <summary>
        /// AddEvent keeps this ordered newest first by TimeStamp and capped at
        /// NumberOfChannelEventsToStore entries.
        /// </summary>
        private ObservableCollection<EventView> lastTwoEvents = new ObservableCollection<EventView>();

        public string One
        {
            // Reads the newest event, so the collection must hold at least one event; the setter
            // ignores assigned values.
            get { return LastTwoAlarmEvents[0].TimeStamp.ToString(); }
            set { }
        }

        /// <summary>
        /// Removes the stored event with the same Id, if there is one, and recomputes
        /// UnacknowledgedEvents. The flag stays true only when events remain and at least one of
        /// them is unacknowledged. An Id that is not in the list changes nothing.
        /// </summary>
        public void DeleteEvent(EventView eventView)
        {
            EventView toDelete = LastTwoAlarmEvents.FirstOrDefault(e => e.Id == eventView.Id);
            if (toDelete.IsNotNull())
            {
                LastTwoAlarmEvents.Remove(toDelete);
                UnacknowledgedEvents = LastTwoAlarmEvents.All(e => e.Acknowledged) == false &&
                                       LastTwoAlarmEvents.Count > 0;
            }

        }

        /// <summary>
        /// Acknowledges every stored event at once, but only when the given event is at least as
        /// new as lastUnacknowledgedTime; an older event is ignored. Example: with an
        /// unacknowledged event stored at t=5, acknowledging one stamped t=3 does nothing, while
        /// acknowledging the t=5 event marks all stored events acknowledged and clears
        /// UnacknowledgedEvents.
        /// </summary>
        public void AcknowledgeEvent(EventView e)
        {
            if (e.TimeStamp >= lastUnacknowledgedTime)
            {
                // Moving the mark forward turns later acknowledgements of events older than this
                // one into no-ops.
                lastUnacknowledgedTime = e.TimeStamp;
                if (LastTwoAlarmEvents != null)
                {
                    foreach (var ev in LastTwoAlarmEvents)
                    {
                        ev.Acknowledged = true;
                    }
                }

                // Assigning only when the flag is true avoids raising the five notifications in
                // UnacknowledgedEvents when nothing changes.
                if (UnacknowledgedEvents == true)
                {
                    UnacknowledgedEvents = false;
                }
            }
        }

        /// <summary>
        /// Inserts the Clone result into the newest-first list unless an event with the same Id is
        /// already stored, keeping at most NumberOfChannelEventsToStore entries. Example with
        /// stored events at t=10 and t=5: a new event at t=7 finds the t=5 event at index 1 and is
        /// inserted there. The t=5 event, now at index 2, is then dropped, leaving t=10 and t=7.
        /// </summary>
        public void AddEvent(EventView newEvent)
        {
            EventView eventView = newEvent.Clone<EventView>();
            // The first stored event that is not newer than the new one marks the insertion point,
            // which keeps the list ordered newest first.
            EventView olderEvent = LastTwoAlarmEvents.FirstOrDefault(e => e.TimeStamp <= eventView.TimeStamp);
            EventView existingEvent = LastTwoAlarmEvents.FirstOrDefault(e => e.Id == eventView.Id);
            // If no stored event is older, the index is the count, so the new event goes to the
            // end. Example with two stored events, both newer: the index is 2 and nothing is
            // inserted.
            int insertIndex = olderEvent == null ? LastTwoAlarmEvents.Count : LastTwoAlarmEvents.IndexOf(olderEvent);
            if (existingEvent.IsNull())
            {
                // Outgoing events are stored as already acknowledged. An incoming unacknowledged
                // event moves lastUnacknowledgedTime forward to its TimeStamp, which is what
                // AcknowledgeEvent compares against. This happens even when the event is too old
                // to be inserted below.
                if (eventView.EventDirection == Direction.Out)
                {
                    eventView.Acknowledged = true;
                }
                else if (!eventView.Acknowledged)
                {
                    lastUnacknowledgedTime = eventView.TimeStamp > lastUnacknowledgedTime ? eventView.TimeStamp : lastUnacknowledgedTime;
                }

                // An index equal to the cap means the event is older than every event in a full
                // list, so it is not kept.
                if (insertIndex != NumberOfChannelEventsToStore)
                {
                    LastTwoAlarmEvents.Insert(insertIndex, eventView);
                }

                // Trims the oldest entry after an insert into a full list.
                if (LastTwoAlarmEvents.Count > NumberOfChannelEventsToStore)
                {
                    LastTwoAlarmEvents.RemoveAt(NumberOfChannelEventsToStore);
                }

                // Only raises the flag; AcknowledgeEvent and DeleteEvent are the ones that clear
                // it.
                if (!LastTwoAlarmEvents.All(ev => ev.Acknowledged))
                {
                    UnacknowledgedEvents = true;
                }
            }
        }

        //Doesn't always seem to get handled by Set() when UnacknowledgedEvents Property changes
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool UnacknowledgedEvents
        {
            get { return unacknowledged; }
            // Notifies every time, even when the value is unchanged, so the bar background
            // bindings re-read. Each such re-read of BarBackGroundIsVisible while events are
            // unacknowledged flips its blinking state.
            set
            {
                unacknowledged = value;
                Notify("UnacknowledgedEvents");
                Notify("BarColorBackground");
                Notify("BarColorBackgroundTabuloid");
                Notify("BarBackGroundIsVisible");
                Notify("BarBackGroundIsVisibleTabuloid");
            }
        }

        private bool unacknowledged;

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ChannelNumber
        {
            // Shows the parent's zero-based Number as one-based, so Number 0 gives "1"; Parent
            // must be set. The setter discards values.
            get
            {
                return (Parent.Number + 1).ToString();
            }
            set
            {
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Channel Parent 
        { 
            get
            {
                return parent;
            }
            // Wires the primary measurement only once. While PrimaryMeasurementData is still null,
            // the first measurement flagged IsPrimary supplies its display Data. A Status change
            // of that Data then re-ranks the states and notifies the status-driven properties, and
            // a Value change notifies the machine-state and DC properties. Later assignments
            // replace the parent but keep the first primary Data; a parent without a primary
            // measurement leaves PrimaryMeasurementData null.
            set
            {
                parent = value;
                if (PrimaryMeasurementData == null && parent != null)
                {
                    Measurement measurement = parent.Measurements.FirstOrDefault(m => m.IsPrimary);
                    if (measurement != null)
                    {
                        PrimaryMeasurementData = measurement.MeasurementDisplay.Data;
                        RedirectNotificationAction(PrimaryMeasurementData, "Status", () =>
                        {
                            // Recomputes the ranked states before notifying, because most of the
                            // properties notified below read ActiveStatus or
                            // ActiveMeasurementStatus.
                            SetBarBackGroundStatusFlags(PrimaryMeasurementData.Status);
                            SetBarColorStatusFlags(PrimaryMeasurementData.Status);
                            Notify("BarColorBackground");
                            Notify("BarColorBackgroundTabuloid");
                            Notify("BarColor");
                            Notify("SelectionBorderColorTabuloid");
                            Notify("BarIsVisible");
                            Notify("StatusText");
                            Notify("StatusColor");
                            Notify("StatusTextColorTabuloid");
                            Notify("ChannelIsBypassed");
                            Notify("ClientBypassEnabled");
                            Notify("StatusTextColor");
                            Notify("BypassButtonText");
                        });
                        // Each Value change of the primary Data is forwarded as a change of the
                        // named property, so those bindings re-read.
                        RedirectNotification(PrimaryMeasurementData, "Value", "DCMeasurementName");
                        RedirectNotification(PrimaryMeasurementData, "Value", "BarBackGroundIsVisible");
                        RedirectNotification(PrimaryMeasurementData, "Value", "BarBackGroundIsVisibleTabuloid");
                        RedirectNotification(PrimaryMeasurementData, "Value", "OverallStateText");
                        RedirectNotification(PrimaryMeasurementData, "Value", "OverallStateColor");
                        RedirectNotification(PrimaryMeasurementData, "Value", "OverallStateOpacity");
                    }
                }
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Data PrimaryMeasurementData 
        { 
            get
            {
                return primaryMeasurementData; 
            }
            // Subscribes to Status of the new Data, so the ranked states follow it even when it is
            // assigned directly rather than through Parent. Unlike the Parent path, this handler
            // raises no property notifications.
            set
            {
                primaryMeasurementData = value;
                RedirectNotificationAction(primaryMeasurementData, "Status", () =>
                {
                    SetBarBackGroundStatusFlags(primaryMeasurementData.Status);
                    SetBarColorStatusFlags(primaryMeasurementData.Status);
                });
            }
        }

        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public string OverallStateText
        {
            get
            {
                // Machine states are looked up only when the parent uses the active record store.
                // The state of the parent's machine whose Number equals the primary measurement's
                // current Value names the text. Example: a matching state named Running yields ":
                // Running"; no match or an empty name yields an empty string.
                // PrimaryMeasurementData must be set.
                if (Parent.UseActiveRecord) {
                    var mstate =
                        Parent.Store.All(new MachineState()).Where(st => st.MachineId == Parent.MachineId).ToList()
                        .FirstOrDefault(st => st.Number == primaryMeasurementData.Value);
                    if (mstate.IsNotNull())
                    { 
                        if (!mstate.StateName.IsNullOrEmpty())
                        {
                            return ": " + mstate.StateName;
                        }
                        return string.Empty;
                    }
                }
                return string.Empty;
            }
        }

        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public Color OverallStateColor
        {
            get
            {
                // Uses the same state lookup as OverallStateText. A matching state's stored color
                // goes through LongToColorConverter; Transparent is returned when there is no
                // match or the store is not used.
                if (Parent.UseActiveRecord) {
                    var mstate =
                        Parent.Store.All(new MachineState()).Where(st => st.MachineId == Parent.MachineId).ToList()
                        .FirstOrDefault(st => st.Number == primaryMeasurementData.Value);
                    if (mstate.IsNotNull())
                    {
                        return (Color)LongToColorConverter.Convert(mstate.Color, null, "", null);
                    }
                }
                return Colors.Transparent;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public double OverallStateOpacity
        {
            get
            {
                // Gray and Transparent states are drawn at 0.7 opacity and any other state color
                // at full opacity; each read of OverallStateColor repeats the store lookup.
                return OverallStateColor == Colors.Gray || OverallStateColor == Colors.Transparent ? 0.7 : 1.0;
            }
        }

        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public string DCMeasurementName
        {
            get
            {
                // Returns the display name of the first bias or gap measurement in the parent's
                // order, or an empty string if there is none.
                foreach (Measurement item in Parent.Measurements) {
                    if (item.TypeId == ConfigurationRetrieve.BIAS_TYPE_ID || item.TypeId == ConfigurationRetrieve.GAP_TYPE_ID) 
                        return item.DisplayName;
                }
                return string.Empty;
            }
        }

        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public MeasurementDisplay DCMeasurementDisplay
        {
            get
            {
                // Same search as DCMeasurementName, but returns the display object, or null when
                // the channel has no bias or gap measurement.
                foreach (Measurement item in Parent.Measurements)
                {
                    if (item.TypeId == ConfigurationRetrieve.BIAS_TYPE_ID || item.TypeId == ConfigurationRetrieve.GAP_TYPE_ID)
                        return item.MeasurementDisplay;
                }
                return null;
            }
        }


        [DataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Data ChannelData
        {
            get
            {
                // Creates a Data with this record's Id on the first read, assigning it through the
                // property so the setter also wires the StatusTwo notifications.
                CoreExtensions.If(channelData.IsNull(), () => ChannelData = new Data{Id = Id});
                return channelData;
            }
            set
            {
                // Each StatusTwo change of the new Data is forwarded as a change of all four BNC
                // properties, since each is derived from that field.
                this.channelData = value;
                RedirectNotification(channelData, "StatusTwo", "BNCDriving");
                RedirectNotification(channelData, "StatusTwo", "BNCStatus");
                RedirectNotification(channelData, "StatusTwo", "BNCStatusChannel");
                RedirectNotification(channelData, "StatusTwo", "BNCStatusColorGradient");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool BNCDriving
        {
            get
            {
                // Driving means at least one of the three BNC flags is set. This reads the field,
                // so it never creates ChannelData, and a missing ChannelData counts as not
                // driving.
                return channelData.IsNotNull() && channelData.StatusTwo.HasAnyFlag(DataStatusTwo.BNCOne, DataStatusTwo.BNCTwo, DataStatusTwo.BNCThree);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string BNCStatus
        {
            get
            {
                return BNCDriving ? "Driving".Translate() : "NotDriving".Translate();
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string BNCStatusChannel
        {
            get
            {
                var retValue = string.Empty;
                // When more than one BNC flag is set, BNCOne wins over BNCTwo and BNCTwo over
                // BNCThree; the text is the translation of the matching key.
                if (BNCDriving)
                {
                    if (channelData.StatusTwo.HasFlag(DataStatusTwo.BNCOne))
                    {
                        retValue = "DrivingBNC_PT".Translate();
                    }
                    else if (channelData.StatusTwo.HasFlag(DataStatusTwo.BNCTwo))
                    {
                        retValue = "DrivingBNC_1".Translate();
                    }
                    else if (channelData.StatusTwo.HasFlag(DataStatusTwo.BNCThree))
                    {
                        retValue = "DrivingBNC_2".Translate();
                    }
                }
                else
                {
                    retValue = "NotDrivingBNC".Translate();
                }
                return retValue;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Color BNCStatusColorGradient
        {
            get
            {
                // Green while driving, otherwise the transparent FaultColor.
                return BNCDriving ? Colors.Green : FaultColor;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool ChannelContainsHoldableMeasurementValues
        {
            get
            {
                bool retValue = false;
                // True as soon as one measurement's Meta is a MeasurementType marked IsHeldValue;
                // a Meta that is null or of another type is skipped. An empty measurement list
                // gives false.
                foreach (var measurement in Parent.Measurements)
                {
                    MeasurementType meta = measurement.Meta as MeasurementType;
                    if (meta?.IsHeldValue == true)
                    {
                        retValue = true;
                        break;
                    }
                }
                return retValue;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool ChannelIsBypassed
        {
            get
            {
                // This and the following flag properties read PrimaryMeasurementData directly, so
                // it must be set.
                return PrimaryMeasurementData.Status.HasFlag(DataStatus.Bypass);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool IsInhibitDanger
        {
            get
            {
                return PrimaryMeasurementData.Status.HasFlag(DataStatus.DataStatusInhibitDanger);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool IsInhibitAlert
        {
            get
            {
                return PrimaryMeasurementData.Status.HasFlag(DataStatus.DataStatusInhibitAlert);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool IsTripMultiplied
        {
            get
            {
                return PrimaryMeasurementData.Status.HasFlag(DataStatus.DataStatusTripMultiply);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool IsNotOk
        {
            get
            {
                return PrimaryMeasurementData.Status.HasFlag(DataStatus.NotOK);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool IsInvalid
        {
            get
            {
                // Inverted: true whenever the Valid flag is absent, regardless of any other flags.
                return !PrimaryMeasurementData.Status.HasFlag(DataStatus.Valid);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string BypassButtonText
        {
            get
            {
                // Shows the action that toggles the current state: DisableBypass while client
                // bypass is on, EnableBypass otherwise.
                return StringTable.Get(ClientBypassEnabled ? "DisableBypass" : "EnableBypass");
            }
        }

        private bool clientBypassEnabled;

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool ClientBypassEnabled
        {
            get
            {
                // The status flag takes precedence: whenever primary data exists, each read
                // overwrites the stored value. A value assigned through the setter therefore lasts
                // only while there is no primary data.
                if (PrimaryMeasurementData.IsNotNull())
                {
                    clientBypassEnabled = PrimaryMeasurementData.Status.HasFlag(DataStatus.ClientBypass);
                }
                return clientBypassEnabled;
            }
            set
            {
                clientBypassEnabled = value;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public SolidColorBrush StatusTextColor
        {
            get
            {
                SolidColorBrush retValue = new SolidColorBrush(Colors.White);
                // Black text on yellow, white on every other status color.
                if (StatusColor.Equals(Colors.Yellow))
                {
                    retValue = new SolidColorBrush(Colors.Black);
                }
                return retValue;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Color StatusColor
        {
            get
            {
                Color retValue;
                // Statuses missing from ChannelStatusColors show as NotVisible.
                return ChannelStatusColors.TryGetValue(ActiveStatus, out retValue) == false ? NotVisible : retValue;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Color BarColorBackgroundTabuloid
        {
            get
            {
                // With every event acknowledged this shows the bar's own color, which is blue when
                // selected; otherwise it shows the unacknowledged background color for
                // ActiveStatus.
                if (UnacknowledgedEvents == false)
                {
                    return BarColor;
                }
                return BarColorBackground;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public SolidColorBrush TachColorBackground
        {
            get
            {
                // Same choice as BarColorBackgroundTabuloid, wrapped in a new brush on each read.
                return new SolidColorBrush(UnacknowledgedEvents ? BarColorBackground : BarColor);
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Color BarColorBackground
        {
            get
            {
                // Indexes the tables directly, so ActiveStatus must be one of the values
                // SetBarBackGroundStatusFlags produces; each of those is a key in both tables.
                if (UnacknowledgedEvents == false)
                {
                    return AcknowledgedColors[ActiveStatus];
                }
                return UnAcknowledgedColors[ActiveStatus];
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Visibility BarIsVisible
        {
            get
            {
                // Hidden only when ActiveMeasurementStatus maps to NotVisible, which among its
                // possible values happens only for Invalid.
                if(UnAcknowledgedColors[ActiveMeasurementStatus] != NotVisible)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
            set { }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Visibility BarBackGroundIsVisibleTabuloid
        {
            get
            {
                // With every event acknowledged this is always Visible; otherwise it follows the
                // blinking BarBackGroundIsVisible.
                if (UnacknowledgedEvents == false)
                {
                    return Visibility.Visible;
                }
                return BarBackGroundIsVisible;
            }
            set { }
        }

		/// <summary>
		/// Toggle state for the blinking background; BarBackGroundIsVisible flips it on each read
		/// while events are unacknowledged.
		/// </summary>
		private Visibility backgroundBarIsVisible = Visibility.Hidden;

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Visibility BarBackGroundIsVisible
        {
            get
            {
                // While events are unacknowledged, each read alternates between Visible and
                // Hidden, starting with Visible from the initial Hidden, so the blink rate is set
                // by how often bindings re-read it. Statuses whose unacknowledged color is
                // NotVisible stay Hidden without toggling.
                if (UnacknowledgedEvents)
                {
                    Color colorCheck;
					if (UnAcknowledgedColors.TryGetValue(ActiveStatus, out colorCheck) && colorCheck == NotVisible)
					{
						return Visibility.Hidden;
					}

                    backgroundBarIsVisible = backgroundBarIsVisible == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
                    return backgroundBarIsVisible;
                }
                // When acknowledged, statuses mapped to gray are hidden, which covers danger,
                // alert, valid and no data; fault statuses mapped to transparent stay Visible.
                if(AcknowledgedColors[ActiveStatus] == NotVisible)
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
            set { }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public double SelectionBorderOpacity
        {
            get
            {
                // Full opacity when selected, 0.2 otherwise.
                return channelSelected ? 1 : .2;
            }
            set { }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public SolidColorBrush SelectionBorderColor
        {
            get
            {
                return new SolidColorBrush(channelSelected ? Colors.Blue : Colors.Black);
            }
            set { }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public SolidColorBrush StatusTextColorTabuloid
        {
            get
            {
                SolidColorBrush retValue = new SolidColorBrush(Colors.White);
                // Black only for a yellow status on an unselected channel; a selected channel
                // keeps white text.
                if (StatusColor.Equals(Colors.Yellow) && !channelSelected)
                {
                    retValue = new SolidColorBrush(Colors.Black);
                }
                return retValue;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public SolidColorBrush SelectionBorderColorTabuloid
        {
            get
            {
                // Blue when selected, otherwise the measurement bar color from BarColor.
                return new SolidColorBrush(channelSelected ? Colors.Blue : BarColor);
            }
            set { }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool ActiveItem
        {
            // Stores the selection and notifies the color, border and text properties that depend
            // on it.
            set
            {
                channelSelected = value;
                Notify("BarColor");
                Notify("BarColorBackground");
                Notify("BarColorBackgroundTabuloid");
                Notify("SelectionBorderColor");
                Notify("SelectionBorderColorTabuloid");
                Notify("SelectionBorderOpacity");
                Notify("StatusTextColorTabuloid");
            }
            get
            {
                return channelSelected;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool HasBNCAssignment
        {
            get
            {
                return hasBNCAssignment;
            }

            set
            {
                // Notifies the BNC text properties alongside the flag.
                hasBNCAssignment = value;
                Notify("HasBNCAssignment");
                Notify("BNCStatus");
                Notify("BNCStatusChannel");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool BNCPanelEnabled
        {
            get
            {
                return bncPanelEnabled;
            }
            set
            {
                Set(ref this.bncPanelEnabled, value, "BNCPanelEnabled");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public int BNCNumber
        {
            get
            {
                // Parses the stored assignment string, which holds "-1" until BNCNumberDisplay is
                // assigned.
                return Convert.ToInt32(bncAssignedNumber);
            }
            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string BNCNumberDisplay
        {
            get
            {
                // The stored value "1" displays as the fixed label, and any other value is shown
                // one lower: "3" gives "2", and the initial "-1" gives "-2". The value must parse
                // as a 16-bit integer.
                string retValue = "ØT";
                if (!bncAssignedNumber.Equals("1"))
                {
                    retValue = (Convert.ToInt16(bncAssignedNumber) - 1).ToString();
                }
                return retValue;
            }
            // Stores the raw assignment string; the getter and BNCNumber interpret it.
            set
            {
                bncAssignedNumber = value;
                Notify("BNCNumberDisplay");
            }
        }
        
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string StatusText
        {
            get 
            {
                // Looked up on every read as the StringTable entry for ActiveStatus's name, so a
                // value assigned through the setter is replaced at the next read.
                statusText = StringTable.Get(ActiveStatus.Name());
                return statusText; 
            }
            set { statusText = value; }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public Color BarColor
        {
            get
            {
                // Selection overrides the status color: a selected channel is always blue.
                return ActiveItem ? Colors.Blue : BarColorSelector();
            }
        }
        
        /// <summary>
        /// Path segments: indexes 0 and 1 feed AssetLevels and AssetName, and index 2 feeds
        /// ChannelName, so a set path needs at least three entries for ChannelName.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public List<string> Path { get; set; }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool PhaseTriggerAssigned
        {
            get 
            {
                // Assigned only when a speed reference exists with a non-empty display name and
                // its primary measurement shows a non-empty value.
                return SpeedReference.IsNotNull() && SpeedReference.DisplayName != string.Empty && SpeedReference.PrimaryMeasurement.MeasurementDisplay.Value != string.Empty;
            }
            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string ChannelName
        {
            get
            {
                // A null Path gives an empty name.
                if (!Path.IsNotNull())
                {
                    return string.Empty;
                }
                return Path[2];
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string AssetName
        {
            get
            {
                if (!Path.IsNotNull())
                {
                    return string.Empty;
                }
                return Path[1];
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string AssetLevels
        {
            get
            {
                // Combines the first two segments: if only one is non-empty, that one is returned,
                // and if both are non-empty they are combined with " | " through AppendAfter. Both
                // empty or a null Path give an empty string.
                if (Path.IsNotNull())
                {
                    if (Path[0].Equals(string.Empty) && !Path[1].Equals(string.Empty))
                    {
                        return Path[1];
                    }

                    if (!Path[0].Equals(string.Empty) && Path[1].Equals(string.Empty))
                    {
                        return Path[0];
                    }

                    if (!Path[0].Equals(string.Empty) && !Path[1].Equals(string.Empty))
                    {
                        return Path[0].AppendAfter(" | ").AppendAfter(Path[1]);
                    }
                }
                return "";
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public int NumberOfSegmentMeasurementPages
        {
            get
            {
                // A page holds two rows of MeasurementsPerRow, which is 12 measurements. For
                // example, 13 segment measurements give Ceiling(13 / 12.0) = 2 pages, and none
                // give 0.
                return (int)Math.Ceiling(((double)SortedSegmentMeasurements().Count) / (MeasurementsPerRow * 2));
            }
            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public int SegmentMeasurementPage
        {
            get
            {
                return segmentMeasurementPage;
            }
            set
            {
                // Changing the page also notifies PageOfSegmentMeasurements, which is computed
                // from it.
                Set(ref this.segmentMeasurementPage, value, "SegmentMeasurementPage");
                Notify("PageOfSegmentMeasurements");
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ObservableCollection<Measurement> PageOfSegmentMeasurements
        {
            get
            {
                // Skips whole pages of 12 and takes the next 12: page 1 of 13 measurements holds
                // only the thirteenth, and a page past the end is empty.
                return new ObservableCollection<Measurement>(SortedSegmentMeasurements().Skip(SegmentMeasurementPage * MeasurementsPerRow * 2).Take(MeasurementsPerRow * 2));
            }
            set
            {
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ObservableCollection<Measurement> AllMeasurements
        {
            get
            {
                // Rebuilt from SortedMeasurements on every read.
                return new ObservableCollection<Measurement>(SortedMeasurements());
            }
            set
            {
                allMeasurements = value;
            }
        }

        private ObservableCollection<Measurement> allMeasurements;

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool HasSegmentMeasurements
        {
            get
            {
                return SortedSegmentMeasurements().Count > 0;
            }
            set
            {
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool CanMeasurementsScroll
        {
            get
            {
                // Scrolling is offered once there are more measurements than fit on one 12-item
                // page.
                return SortedMeasurements().Count > MeasurementsPerRow * 2;
            }
            set
            {
            }
        }

        /// <summary>
        /// At most this many alarm events are kept in LastTwoAlarmEvents.
        /// </summary>
        private const int NumberOfChannelEventsToStore = 2;
        /// <summary>
        /// Two rows of this many measurements make one page.
        /// </summary>
        private const int MeasurementsPerRow = 6;
        /// <summary>
        /// Raw BNC assignment text, "-1" until assigned.
        /// </summary>
        private string bncAssignedNumber = "-1";
        private string statusText = string.Empty;
        private bool channelSelected;
        private bool hasBNCAssignment;
        private bool bncPanelEnabled;
        private int segmentMeasurementPage;

        private Data primaryMeasurementData;
        private Data channelData;
        private Channel parent;

        /// <summary>
        /// Recognises the six reciprocating segment measurement types; null is not a segment
        /// measurement.
        /// </summary>
        private bool IsSegmentMeasurement(Measurement meas)
        {
            return meas.IsNotNull() && (meas.TypeId == Measurement.RecipSegmentAccelFirstMeasurementTypeId
                   || meas.TypeId == Measurement.RecipSegmentAccelOthersMeasurementTypeId
                   || meas.TypeId == Measurement.RecipSegmentRVFirstMeasurementTypeId
                   || meas.TypeId == Measurement.RecipSegmentRVOthersMeasurementTypeId
                   || meas.TypeId == Measurement.RecipSegmentVelFirstMeasurementTypeId
                   || meas.TypeId == Measurement.RecipSegmentVelOthersMeasurementTypeId);
        }

        /// <summary>
        /// Collects the active segment measurements in Index order through the Append extension;
        /// the segment paging properties read this list.
        /// </summary>
        private List<Measurement> SortedSegmentMeasurements()
        {
            var retValue = new List<Measurement>();
            retValue.Append(Parent.Measurements.Where(m => m.IsActive && IsSegmentMeasurement(m))
                .OrderBy(m => m.Index));
            return retValue;
        }

        /// <summary>
        /// Orders the channel's measurements for display: the active primary first, then the first
        /// bias or gap measurement (active or not), then the other active measurements sorted by
        /// DisplayName. The last filter excludes primary, bias, gap and segment measurements, which
        /// keeps the first two from repeating and leaves segment measurements to the segment pages.
        /// It also drops Index 99.
        /// </summary>
        private List<Measurement> SortedMeasurements()
        {
            var retValue = new List<Measurement>();

            Measurement primaryMeasurement = Parent.Measurements.FirstOrDefault(m => m.IsPrimary && m.IsActive);
            if (primaryMeasurement.IsNotNull())
            {
                retValue.Add(primaryMeasurement);
            }

            Measurement measurement = Parent.Measurements.FirstOrDefault(m => m.TypeId == Measurement.BiasMeasurementTypeId || m.TypeId == Measurement.GapMeasurementTypeId);
            if (measurement.IsNotNull())
            {
                retValue.Add(measurement);
            }

            retValue.Append(Parent.Measurements.Where(m => m.Index != 99 && m.IsActive && !m.IsPrimary && m.TypeId != Measurement.BiasMeasurementTypeId && m.TypeId != Measurement.GapMeasurementTypeId && !IsSegmentMeasurement(m)).OrderBy(m => m.DisplayName));

            return retValue;
        }

		/// <summary>
		/// Resets to NoData, then keeps the first ChannelHierarchy flag found in status, so a
		/// status with none of those flags shows as NoData.
		/// </summary>
		private void SetBarBackGroundStatusFlags(uint status)
		{
			ActiveStatus = DataStatus.NoData;
			foreach (DataStatus stat in ChannelHierarchy)
			{
				if (status.HasFlag(stat))
				{
					ActiveStatus = stat;
					break;
				}
			}
		}

		/// <summary>
		/// Picks the first MeasurementHierarchy flag in status, then forces Invalid whenever the
		/// Valid flag is missing, so danger or alert survive only on a valid measurement. Example:
		/// danger plus Valid gives DataStatusChannelDanger, while danger without Valid gives
		/// Invalid. A zero result is also mapped to Invalid.
		/// </summary>
		private void SetBarColorStatusFlags(uint status)
		{
			ActiveMeasurementStatus = DataStatus.Invalid;
			foreach (DataStatus stat in MeasurementHierarchy)
			{
				if (status.HasFlag(stat))
				{
					ActiveMeasurementStatus = stat;
					break;
				}
			}
			if (!status.HasFlag(DataStatus.Valid))
				ActiveMeasurementStatus = DataStatus.Invalid;

			if (ActiveMeasurementStatus == 0)
				ActiveMeasurementStatus = DataStatus.Invalid;
		}

		/// <summary>
		/// Looks up the measurement bar color, falling back to NotVisible for any status not in
		/// UnAcknowledgedColors.
		/// </summary>
		private Color BarColorSelector()
        {
            Color retValue;
            return UnAcknowledgedColors.TryGetValue(ActiveMeasurementStatus, out retValue) == false ? NotVisible : retValue;
        }
    }
}
