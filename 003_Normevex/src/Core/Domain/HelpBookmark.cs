/*
 * A help bookmark record holding a topic name, a target address, a sequence number and a technical
 * name. Each property is serialized by both DataContract and protobuf with fixed member numbers,
 * and setters go through the base Set.
 */
namespace Normevex.Core.Domain
{
    using System.Runtime.Serialization;

    using Normevex.Core.Collection;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    using SubSonic.SqlGeneration.Schema;

    [DataContract]
    [ProtoBuf.ProtoContract]
    public class HelpBookmark : Record
    {
        private string topicDescription = string.Empty;
        private string targetUri = string.Empty;
        private int sequence;
        private string technicalName = string.Empty;

        /// <summary>
        /// Queries for this type are built as a RecordQuery over this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<HelpBookmark>(this);
        }

        /// <summary>
        /// Name is stored in the topicDescription field. Protobuf numbers 1 to 4 identify the
        /// fields in stored data, so renumbering them breaks reading data already written.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        [DataMember]
        public string Name
        {
            get { return this.topicDescription; }
            set { this.Set(ref this.topicDescription, value); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(2)]
        public string TargetUri
        {
            get { return this.targetUri; }
            set { this.Set(ref this.targetUri, value); }
        }

        [ProtoBuf.ProtoMember(3)]
        [DataMember]
        public int Sequence
        {
            get { return this.sequence; }
            set { this.Set(ref this.sequence, value); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(4)]
        public string TechnicalName
        {
            get { return this.technicalName; }
            set { this.Set(ref this.technicalName, value); }
        }
    }
}
