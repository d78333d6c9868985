using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using ProtoBuf;

namespace Normevex.Core.Model
{
    /// <summary>
    /// Protobuf field numbers 1 to 3 must stay fixed to read existing data.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class TestRecordObjectType : Record, INamed
    {
        /// <summary>
        /// Ties this type to the generic query so the record can be added, updated, deleted and
        /// fetched.
        /// </summary>
        protected override IQueryableRecord GetQuery() => new RecordQuery<TestRecordObjectType>(this);

        /// <summary>
        /// Name data for this record
        /// </summary>
        private string name = "Direct";
        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get => name;
            // Set raises change notification.
            set => Set(ref name, value);
        }

        /// <summary>
        /// Meta data for maximum value.
        /// </summary>
        private float maximum = 100f;
        [DataMember]
        [ProtoMember(2)]
        public float MetaMaximum
        {
            get => maximum;
            set => Set(ref maximum, value);
        }

        /// <summary>
        /// Meta data for minimum value.
        /// </summary>
        private float minimum;
        [DataMember]
        [ProtoMember(3)]
        public float MetaMinimum
        {
            get => minimum;
            set => Set(ref minimum, value);
        }
        /// <summary>
        /// The firmware revisions carry neither DataMember nor ProtoMember, so neither serializer
        /// writes them.
        /// </summary>
        public int FirmwareMajorRevision { get; set; }
        public int FirmwareMinorRevision { get; set; }
    }
}
