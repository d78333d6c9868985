/*
 * Holds the raw numeric results of a TMM channel's manufacturing test, one record per slot and
 * channel, as a Record whose setters each pass the new value and the property's name to the base
 * Set. Slot and channel numbers are protobuf fields 1 and 2 marked Required, so they are always
 * written, while the six result codes in fields 3 to 8 are optional. Every property carries
 * SubSonicIgnore, which keeps it out of SubSonic's schema generation.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Results from testing a TMM channel.
    /// </summary>
    [ProtoContract]
    public class ChannelMfgTestTmmResults : Record, ISlotChannel
    {
        /// <summary>
        /// Slot and channel together identify which channel these results belong to, and they back
        /// the ISlotChannel members.
        /// </summary>
        private int slotNumber;
        private int channelNumber;
        /// <summary>
        /// Result codes are kept as unsigned integers exactly as received; nothing here interprets
        /// or checks them.
        /// </summary>
        private uint analogOutFSResult;
        private uint analogOutMinResult;
        private uint analogOutOverrangeResult;
        private uint analogOutZeroResult;
        private uint fourWireRTDResult;
        private uint threeWireRTDResult;

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(1, Options = MemberSerializationOptions.Required)]
        public int SlotNumber
        {
            get { return slotNumber; }
            set { Set(ref slotNumber, value, "SlotNumber"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(2, Options = MemberSerializationOptions.Required)]
        public int ChannelNumber
        {
            get { return channelNumber; }
            set { Set(ref channelNumber, value, "ChannelNumber"); }
        }

        /// <summary>
        /// Fields 3 to 8 are optional in protobuf, so a result that is absent from a message is
        /// left at the default of zero on a new instance.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(3)]
        public uint AnalogOutFSResult
        {
            get { return analogOutFSResult; }
            set { Set(ref analogOutFSResult, value, "AnalogOutFSResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(4)]
        public uint AnalogOutMinResult
        {
            get { return analogOutMinResult; }
            set { Set(ref analogOutMinResult, value, "AnalogOutMinResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(5)]
        public uint AnalogOutOverrangeResult
        {
            get { return analogOutOverrangeResult; }
            set { Set(ref analogOutOverrangeResult, value, "AnalogOutOverrangeResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(6)]
        public uint AnalogOutZeroResult
        {
            get { return analogOutZeroResult; }
            set { Set(ref analogOutZeroResult, value, "AnalogOutZeroResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(7)]
        public uint FourWireRTDResult
        {
            get { return fourWireRTDResult; }
            set { Set(ref fourWireRTDResult, value, "FourWireRTDResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(8)]
        public uint ThreeWireRTDResult
        {
            get { return threeWireRTDResult; }
            set { Set(ref threeWireRTDResult, value, "ThreeWireRTDResult"); }
        }
    }
}
