/*
 * A record carrying one Length value, serialized as protobuf field 1 and as a data-contract
 * member. ToString prints its Id and Length separated by a comma.
 */
namespace Normevex.Core.Domain.DataRecords
{
    using System.Runtime.Serialization;
    
    using Interfaces;
    using Model;
    using ProtoBuf;

    [DataContract]
    [ProtoContract]
    public class ProtoIndexedHeader : Record
    {
        [DataMember]
        [ProtoMember(1)]
        public long Length { get; set; }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ProtoIndexedHeader>(this);
        }

        public override string ToString()
        {
            return Id + ", " + Length;
        }
    }
}
