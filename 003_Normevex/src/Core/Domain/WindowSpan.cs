using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// The window settings of one measurement; at most one per MeasurementId.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class WindowSpan : Record
    {
        private Guid measurementId = Guid.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<WindowSpan>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid MeasurementId
        {
            get { return measurementId; }
            set { Set(ref measurementId, value, nameof(MeasurementId)); }
        }
    }
}
