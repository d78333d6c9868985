/*
 * Holds manufacturing test results for one channel in one slot. The record is keyed by slot and
 * channel numbers, which are required protobuf fields, and carries ten result values as unsigned
 * integers that are stored without interpretation. Every property is marked SubSonicIgnore, so
 * SubSonic schema generation maps none of them to columns. Each setter goes through Set with the
 * property's own name.
 */
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain 
{
    [ProtoContract]
    public class ChannelMfgTestResults : Record, ISlotChannel
    {
        /// <summary>
        /// Together with channelNumber, this identifies which slot and channel the results belong
        /// to.
        /// </summary>
        private int slotNumber;
        private int channelNumber;
        /// <summary>
        /// Raw result codes; nothing here checks or converts their values.
        /// </summary>
        private uint analogOutFSResult;
        private uint analogOutMinResult;
        private uint analogOutOverrangeResult;
        private uint analogOutZeroResult;
        private uint sigPathMaxScaleResult;
        private uint sigPathMinScaleResult;
        private uint movingCoilBiasResult;
        private uint iepeNoLoadResult;
        private uint iIepeCurrentResult;
        private uint xdcrPwrLimitResult;

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(1, Options = MemberSerializationOptions.Required)]
        public int SlotNumber
        {
            get { return slotNumber; }
            // The name string passed to Set must match the property name for change notifications
            // to reach listeners.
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
        public uint SigPathMaxScaleResult
        {
            get { return sigPathMaxScaleResult; }
            set { Set(ref sigPathMaxScaleResult, value, "SigPathMaxScaleResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(8)]
        public uint SigPathMinScaleResult
        {
            get { return sigPathMinScaleResult; }
            set { Set(ref sigPathMinScaleResult, value, "SigPathMinScaleResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(9)]
        public uint MovingCoilBiasResult
        {
            get { return movingCoilBiasResult; }
            set { Set(ref movingCoilBiasResult, value, "MovingCoilBiasResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(10)]
        public uint IepeNoLoadResult
        {
            get { return iepeNoLoadResult; }
            set { Set(ref iepeNoLoadResult, value, "IepeNoLoadResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(11)]
        public uint IepeCurrentResult
        {
            get { return iIepeCurrentResult; }
            set { Set(ref iIepeCurrentResult, value, "IepeCurrentResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(12)]
        public uint XdcrPwrLimitResult
        {
            get { return xdcrPwrLimitResult; }
            set { Set(ref xdcrPwrLimitResult, value, "XdcrPwrLimitResult"); }
        }
    }
}
