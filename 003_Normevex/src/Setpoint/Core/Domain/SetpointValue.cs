/*
 * Holds one protobuf-serialized setpoint entry: a value, an under value, an enabled flag and a
 * state number.
 */
using ProtoBuf;

namespace Setpoint.Core.Domain
{
    [ProtoContract]
    public class SetpointValue
    {
        [ProtoMember(1)]
        public float Value { get; set; }

        [ProtoMember(2)]
        public float UnderValue { get; set; }

        [ProtoMember(3)]
        public bool Enabled { get; set; }

        [ProtoMember(4)]
        public int StateNumber { get; set; }
    }
}
