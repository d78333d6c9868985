using System;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using Domain = Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using ProtoBuf;
using DM = System.Runtime.Serialization;

namespace Normevex.Core.Events
{
    /// <summary>
    /// This object is a record that represents an event that took place within the Normevex Core Collection Environment.
    /// </summary>
    [DM.DataContract]
    [ProtoContract]
    public class Event : Model.Record
    {
        #region Fields

        // The machineId will store a Guid that really shouldn't change...
        private Guid machineId = Guid.Empty;
        /// <summary>
        /// Backing field so the setter can go through Set like MachineId.
        /// </summary>
        private int stateNumber;
        #endregion

        #region Public Properties
        /// <summary>
        /// This is the unique number for the message as it pertains to the collector as a whole.
        /// This is not necessarily unique per rack and device, and should only be used for informational purposes. 
        /// This is also a 32 bit number that can roll over multiple times per day.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(1)]
        public UInt32 SequenceNumber { get; set; }

        /// <summary>
        /// Date and time of the data that came from the device with the given rack.
        /// For transactional events (new record, corrupt data) this is the time that the event took place.
        /// For heartbeat events, (rack online, etc) this is the date and time of the last record that came from
        /// that device.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(2)]
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// The type of event that took place.
        /// </summary>
        [DM.IgnoreDataMember]
        public EventType EventType
        {
            // The cast does not check the range; an unknown id yields an EventType value with no
            // name.
            get { return (EventType) EventTypeId; }
            set { EventTypeId = (int) value; }
        }

        /// <summary>
        /// The stored, serialized form of EventType; the enum property itself is ignored by data
        /// contract serialization.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(3)]
        public int EventTypeId { get; set; }

        /// <summary>
        /// This is the rack identifier.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(4)]
        public Guid Source { get; set; }

        /// <summary>
        /// Proto tags must stay fixed; tag 9 is unused, and reusing or renumbering a tag breaks
        /// reading existing data.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(5)]
        public Direction EventDirection { get; set; }
        [DM.DataMember]
        [ProtoMember(6)]
        public int SlotId { get; set; }
        /// <summary>
        /// Meaning depends on the event type.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(7)]
        public uint Data1 { get; set; }
        [DM.DataMember]
        [ProtoMember(8)]
        public uint Data2 { get; set; }

        /// <summary>
        /// This is the unique Guid for the current machine.
        /// </summary>
        [DM.DataMember]
        [ProtoMember(10)]
        public Guid MachineId
        {
            get { return machineId; }
            // Goes through Set rather than assigning the field directly.
            set { Set(ref machineId, value); }
        }

        [DM.DataMember]
        [ProtoMember(11)]
        public int StateNumber
        {
            get { return stateNumber; }
            set { Set(ref stateNumber, value); }
        }
        #endregion

        #region Record Overrides
        protected override IQueryableRecord GetQuery()
        {
            // Queries for this record type use RecordQuery over Event.
            return new RecordQuery<Event>(this);
        }
        #endregion
    }
}
