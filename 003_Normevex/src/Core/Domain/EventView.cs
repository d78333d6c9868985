/*
 * Holds one event for display and transfer: when it started and ended, its event type, severity
 * and direction, whether it was acknowledged, and where it came from (asset path, slot, channel,
 * machine). Several string getters turn a null field into an empty string. Local time and the
 * shortened path are recomputed from stored values on every read. A 64-bit sequence number is
 * split across two uint members. Clone copies backing fields into a new instance, and
 * ConvertToCmsSsdFormat adjusts such a copy.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
	[Serializable]
	[DataContract]
	[ProtoContract]

	// Virtual Backing Fields
	public class EventView : Record, IRecordTime
	{
		private DateTime timestamp;
		private int eventTypeId;
		private bool acknowledged;
		private DateTime endTimeStamp;
		private Guid machineId;
		private int stateNumber;
		private string channelType = string.Empty;
		private string truncatedPath = string.Empty;
		private string slot = string.Empty;
		private string channel = string.Empty;
		private string timeZoneId = string.Empty;

		/// <summary>
		/// Low 32 bits of SequenceNumberLong.
		/// </summary>
		[DataMember, ProtoMember(1)]
		public uint SequenceNumber { get; set; }


		[SubSonicIgnore, IgnoreDataMember]
		public string FormattedLocalTimeStamp
		{
			get
			{
				return LocalTimeStamp.ToString(SetpointDateTimeFormat.PlotDateFormat, SetpointDateTimeFormat.MpsDateTimeCulture);
			}
		}

		[SubSonicIgnore, IgnoreDataMember]
		public DateTime LocalTimeStamp
		{
			get
			{
				// Treats TimeStamp as UTC and converts it to the zone named by TimeZoneId. With an
				// empty id the stored value is returned unchanged. If the zone lookup or the
				// conversion throws, the error is logged and the unconverted TimeStamp is returned
				// instead.
				try
				{
					var localTimestamp = TimeStamp;
					if (!string.IsNullOrEmpty(TimeZoneId))
					{
						var localTimezone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
						localTimestamp = TimeZoneInfo.ConvertTimeFromUtc(TimeStamp, localTimezone);
					}
					return localTimestamp;
				}
				catch (Exception ex)
				{
					Log.AtError(string.Format("EventView::LocalTimeStamp::Failed to get Time Zone ({0}). {1}", TimeZoneId, ex.Message));
				}
				return TimeStamp;
			}
		}

		[DataMember, ProtoMember(2)]
		public DateTime TimeStamp
		{
			get { return timestamp; }
			// Each assigned value passes through ReconcileDateTime before it is stored;
			// EndTimeStamp does the same.
			set { timestamp = TimeAndModeSetting.ReconcileDateTime(value); }
		}


		[IgnoreDataMember]
		public EventType Event
		{
			// Typed view over EventTypeId, with unchecked casts; only the int is serialized.
			get { return (EventType)EventTypeId; }
			set { EventTypeId = (int)value; }
		}

		[DataMember, ProtoMember(3)]
		public int EventTypeId
		{
			get { return eventTypeId; }
			set
			{
				eventTypeId = value;
			}
		}

		[DataMember, ProtoMember(4)]
		public string AssetPath { get; set; }

		[DataMember, ProtoMember(5)]
		public string ChannelType
		{
			get
			{
				// A null field reads back as an empty string, while the setter stores null as
				// given. Slot, Channel and TimeZoneId behave the same way.
				var result = string.Empty;
				if (channelType != null)
				{
					result = channelType;
				}
				return result;
			}
			set
			{
				channelType = value;
			}
		}

		[DataMember, ProtoMember(6)]
		public EventSeverity Severity { get; set; }

		[DataMember, ProtoMember(7)]
		public Direction EventDirection { get; set; }

		[DataMember, ProtoMember(8)]
		public Resource EventType { get; set; }

		[DataMember, ProtoMember(9)]
		public bool Acknowledged
		{
			get { return acknowledged; }
			set { this.Set(ref acknowledged, value); }
		}

		[DataMember, ProtoMember(10)]
		public string TruncatedPath
		{
			get
			{
				// Computed from AssetPath on every read. For "Plant\Unit1\Bearing", index points
				// at the last backslash, so the substring "\Bearing" keeps it and is then passed
				// through AppendBefore("...") and SpaceAfter. A path with no backslash is returned
				// whole, and a null path gives an empty string.
				if (AssetPath == null)
				{
					return string.Empty;
				}

				var index = AssetPath.LastIndexOf("\\");
				if (index == -1)
				{
					return AssetPath;
				}

				return AssetPath.Substring(index, AssetPath.Length - index).AppendBefore("...").SpaceAfter();
			}
			set { truncatedPath = value; }
		}

		[DataMember, ProtoMember(11)]
		public Guid Source { get; set; }

		[DataMember, ProtoMember(12)]
		public string Slot
		{
			get
			{
				var result = string.Empty;
				if (slot != null)
				{
					result = slot;
				}
				return result;
			}
			set
			{
				slot = value;
			}
		}

		[DataMember, ProtoMember(13)]
		public string Channel
		{
			get
			{
				var result = string.Empty;
				if (channel != null)
				{
					result = channel;
				}
				return result;
			}
			set
			{
				channel = value;
			}
		}

		[DataMember, ProtoMember(14)]
		public string TimeZoneId
		{
			get
			{
				var result = string.Empty;
				if (timeZoneId != null)
				{
					result = timeZoneId;
				}
				return result;
			}
			set
			{
				timeZoneId = value;
			}
		}

		[DataMember, ProtoMember(15)]
		public DateTime EndTimeStamp
		{
			get { return endTimeStamp; }
			set { endTimeStamp = TimeAndModeSetting.ReconcileDateTime(value); }
		}


		[DataMember, ProtoMember(16)]
		public Guid MachineId
		{
			get { return machineId; }
			set { this.Set(ref machineId, value); }
		}

		[DataMember, ProtoMember(17)]
		public int StateNumber
		{
			get { return stateNumber; }
			set { this.Set(ref stateNumber, value); }
		}

		#region Discarded for compatability - Serialize Only Use SequenceNumberLong

		/// <summary>
		/// Holds the high 32 bits of SequenceNumberLong; Data1 and Data2 are carried only for
		/// serialization.
		/// </summary>
		[DataMember, ProtoMember(18)]
		public uint SequenceNumber2 { get; set; }

		[DataMember, ProtoMember(19)]
		public uint Data1 { get; set; }

		[DataMember, ProtoMember(20)]
		public uint Data2 { get; set; }
		#endregion

		[IgnoreDataMember]
		public long SequenceNumberLong
		{
			get
			{
				// Joins the two halves: SequenceNumber2 = 1 and SequenceNumber = 5 give
				// 4294967301. The setter masks off the low half and shifts down the high half.
				return (((long)SequenceNumber2 << 32) + SequenceNumber);
			}
			set
			{
				SequenceNumber = (uint)(value & 0xffffffff);
				SequenceNumber2 = (uint)(value >> 32);
			}
		}
		protected override IQueryableRecord GetQuery()
		{
			return new RecordQuery<EventView>(this);
		}

		#region IRecordTime Membmers
		/// <summary>
		/// Gets the timestamp of the record representing the time of practical arrival.
		/// </summary>
		/// <param name="isLatest">
		/// True indicates that the record should also be checked for a timestamp of practicle arrival
		///  in the future, and returned as the record time instead.
		/// </param>
		/// <returns>The proper time this record arrived in the database.</returns>
		public DateTime GetRecordTime(bool isLatest)
		{
			// ToUniversalTime leaves a Utc value as is but treats an Unspecified or Local one as
			// local time.
			return TimeStamp.ToUniversalTime();
		}
		#endregion

		public EventView ConvertToCmsSsdFormat()
		{
			// Works on a clone, so this instance keeps its own values. ChannelType is replaced by
			// the translated event name, and the end time is set equal to the start time.
			var result = Clone<EventView>();
			result.ChannelType = result.Event.Name().TranslateGeneratedString();
			result.EndTimeStamp = result.TimeStamp;
			return result;
		}

		public override T Clone<T>()
		{
			// Copies backing fields directly, so ReconcileDateTime and Set are not run again.
			// TruncatedPath receives the computed value through its setter. The as-cast yields
			// null when T is not compatible with EventView.
			return new EventView
			{
				Id = Id,
				SequenceNumber = SequenceNumber,
				SequenceNumber2 = SequenceNumber2,
				timestamp = timestamp,
				eventTypeId = eventTypeId,
				AssetPath = AssetPath,
				channelType = channelType,
				Severity = Severity,
				EventDirection = EventDirection,
				EventType = EventType,
				acknowledged = acknowledged,
				TruncatedPath = TruncatedPath,
				Source = Source,
				slot = slot,
				channel = channel,
				timeZoneId = timeZoneId,
				endTimeStamp = endTimeStamp,
				machineId = machineId,
				stateNumber = stateNumber,
				Data1 = Data1,
				Data2 = Data2
			} as T;
		}
	}
}
