using ProtoBuf;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// The protobuf header that follows the 12-byte pre-header of every frame exchanged with a
    /// device. The *Id members give the numeric values of the enumerations they mirror.
    /// </summary>
    [ProtoContract]
    public class PacketHeader
    {
        [ProtoMember(1)]
        public Command Command { get; set; }

        [ProtoMember(2)]
        public Resource Resource { get; set; }

        [ProtoMember(3)]
        public uint SourceSlot { get; set; }

        [ProtoMember(4)]
        public uint TargetSlot { get; set; }

        [ProtoMember(5)]
        public uint BodyLength { get; set; }

        [ProtoMember(6)]
        public uint BodyCRC { get; set; }

        [ProtoMember(7)]
        public Representation Format { get; set; }

        [ProtoMember(8)]
        public uint PacketNumber { get; set; }

        [ProtoMember(9)]
        public uint TotalPackets { get; set; }

        [ProtoMember(10)]
        public uint SequenceNumber { get; set; }

        [ProtoMember(11)]
        public PacketStatus Status { get; set; }

        [ProtoMember(12)]
        public uint ConfigurationSequenceNumber { get; set; }

        [ProtoMember(13)]
        public uint PaddingLength { get; set; }

        [ProtoMember(14)]
        public COMExpressCommand COMExpressCommand { get; set; }

        /// <summary>
        /// Length of the serialized header, filled in when the header is parsed; not sent.
        /// </summary>
        public int HeaderLength { get; set; }

        public int CommandId { get { return (int)Command; } }

        public int ResourceId { get { return (int)Resource; } }

        public int FormatId { get { return (int)Format; } }

        public int StatusId { get { return (int)Status; } }
    }
}
