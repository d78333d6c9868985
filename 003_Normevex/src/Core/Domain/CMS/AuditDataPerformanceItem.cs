/*
 * Records one performance indicator of an audit: a name, a description and three Data values,
 * labelled as taken at the start of the audit, at its end and when it was audited. It uses the
 * same field-plus-Set property pattern and protobuf tags 1 to 5 as the other audit records. It
 * does not override Clone<T>, so whatever Record provides applies.
 */
using System;
using System.Runtime.Serialization;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    [ProtoContract]
    [DataContract]
    public class AuditDataPerformanceItem : Record
    {
        private string performanceIndicator = string.Empty;
        private string performanceDescription = string.Empty;
        /// <summary>
        /// The three Data fields have no initializer, so each holds the default for the Data type
        /// until it is assigned.
        /// </summary>
        private Data performanceValueAtAuditStart;
        private Data performanceValueAtAuditEnd;
        private Data performanceValueWhenAudited;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditDataPerformanceItem>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string PerformanceIndicator
        {
            get { return performanceIndicator; }
            set { Set(ref performanceIndicator, value, "PerformanceIndicator"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string PerformanceDescription
        {
            get { return performanceDescription; }
            set { Set(ref performanceDescription, value, "PerformanceDescription"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public Data PerformanceValueAtAuditStart
        {
            get { return performanceValueAtAuditStart; }
            set { Set(ref performanceValueAtAuditStart, value, "PerformanceValueAtAuditStart"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public Data PerformanceValueAtAuditEnd
        {
            get { return performanceValueAtAuditEnd; }
            set { Set(ref performanceValueAtAuditEnd, value, "PerformanceValueAtAuditEnd"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public Data PerformanceValueWhenAudited
        {
            get { return performanceValueWhenAudited; }
            set { Set(ref performanceValueWhenAudited, value, "PerformanceValueWhenAudited"); }
        }
    }
}
