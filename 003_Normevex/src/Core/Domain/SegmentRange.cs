/*
 * Records which channel of a measurement a segment belongs to, its position among segments and its
 * start and end orientation offsets. Changes go through Record.Set, and the protobuf member
 * numbers fix the wire layout of the five stored values.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    [DataContract, ProtoContract]
    public class SegmentRange : Record
    {
        /// <summary>
        /// Guid.Empty until assigned, so an unlinked range is recognizable by comparing against it.
        /// </summary>
        private Guid measurementId = Guid.Empty;
        private Guid channelId = Guid.Empty;
        private int segmentOrder;
        private int orientationOffsetStart;
        private int orientationOffsetEnd;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SegmentRange>(this);
        }

        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            // An empty list means no validation advisories are ever produced for this record.
            return new List<Func<IStore, Advisory>> ();
        }

        [ProtoMember(1), DataMember]
        public Guid MeasurementId
        {
            get { return measurementId; }
            set { Set(ref measurementId, value); }
        }

        [ProtoMember(2), DataMember]
        public Guid ChannelId
        {
            get { return channelId; }
            set { Set(ref channelId, value); }
        }

        [ProtoMember(3), DataMember]
        public int SegmentOrder
        {
            get { return segmentOrder; }
            set { Set(ref segmentOrder, value); }
        }

        [ProtoIgnore, IgnoreDataMember]
        public int SegmentOrderUI
        {
            get => SegmentOrder + 1;
            // Writes are discarded so bindings can assign without changing SegmentOrder.
            set { }
        }

        [ProtoMember(4), DataMember]
        public int OrientationOffsetStart
        {
            get { return orientationOffsetStart; }
            set { Set(ref orientationOffsetStart, value); }
        }

        [ProtoMember(5), DataMember]
        public int OrientationOffsetEnd
        {
            get { return orientationOffsetEnd; }
            set { Set(ref orientationOffsetEnd, value); }
        }
    }
}
