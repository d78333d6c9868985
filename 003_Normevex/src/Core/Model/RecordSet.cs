/*
 * Protobuf-serializable container whose record list is field 1.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Normevex.Core.Model
{
    [ProtoContract]
    public class RecordSet
    {
        [ProtoMember(1)]
        public IList<Record> Records { get; set; }
    }
}
