using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// The type (Meta record) of a transducer: the limits that its checks use.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class TransducerType : Record, INamed
    {
        private string name = "Transducer Type";
        private Guid unitSetId = Guid.Empty;
        private float minimumSpan;
        private float okCheckBuffer;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<TransducerType>(this);
        }

        [DataMember, ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { this.Set(ref name, value, nameof(Name)); }
        }

        /// <summary>
        /// The unit set the transducer's units come from.
        /// </summary>
        [DataMember, ProtoMember(2)]
        public Guid UnitSetId
        {
            get { return unitSetId; }
            set { this.Set(ref unitSetId, value, nameof(UnitSetId)); }
        }

        /// <summary>
        /// Smallest measurement range, in base units, a measurement on this transducer may span.
        /// </summary>
        [DataMember, ProtoMember(3)]
        public float MinimumSpan
        {
            get { return minimumSpan; }
            set { this.Set(ref minimumSpan, value, nameof(MinimumSpan)); }
        }

        /// <summary>
        /// Voltage kept clear of the OK limits when ranges are checked.
        /// </summary>
        [DataMember, ProtoMember(4)]
        public float OKCheckBuffer
        {
            get { return okCheckBuffer; }
            set { this.Set(ref okCheckBuffer, value, nameof(OKCheckBuffer)); }
        }
    }
}
