/*
 * Holds transient-detection settings and results for one path. It carries a list of Data speed
 * values, a detection window in whole seconds, five float thresholds and a transient count. Every
 * property uses the same field-plus-Set pattern, with protobuf tags 1 to 9 in declaration order.
 * Unlike AuditDataItem, it adds neither a Clone override nor any computed member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    [ProtoContract]
    [DataContract]
    public class AuditDataTransientItem : Record
    {
        /// <summary>
        /// SpeedValues starts as an empty List&lt;Data&gt;, so a new item enumerates with zero
        /// entries instead of being null.
        /// </summary>
        private IList<Data> speedValues = new List<Data>();
        private string path = string.Empty;
        private int transientWindowInSeconds;
        /// <summary>
        /// The field's spelling differs from the property it backs,
        /// TransientDetectionSpeedSlowLimit, and the string passed to Set uses the property's
        /// spelling, so search by the property name when tracing uses.
        /// </summary>
        private float transientDectectionSpeedSlowLimit;
        private float transientDetectionSpeedSlow;
        private float transientDetectionSpeedMediumLimit;
        private float transientDetectionSpeedMediumPercent;
        private float transientDetectionSpeedFastPercent;
        private int transientCount;
        

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditDataTransientItem>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public IList<Data> SpeedValues
        {
            get { return speedValues; }
            set { Set(ref speedValues, value, "SpeedValues"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string Path
        {
            get { return path; }
            set { Set(ref path, value, "Path"); }
        }

        /// <summary>
        /// Held as an int, so the window is a whole number of seconds and a fractional window
        /// cannot be stored here.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public int TransientWindowInSeconds
        {
            get { return transientWindowInSeconds; }
            set { Set(ref transientWindowInSeconds, value, "TransientWindowInSeconds"); }

        }

        /// <summary>
        /// The five threshold floats are plain stored values; nothing in this class checks their
        /// range or their order relative to one another.
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public float TransientDetectionSpeedSlowLimit
        {
            get { return transientDectectionSpeedSlowLimit; }
            set { Set(ref transientDectectionSpeedSlowLimit, value, "TransientDetectionSpeedSlowLimit"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public float TransientDetectionSpeedSlow
        {
            get { return transientDetectionSpeedSlow; }
            set { Set(ref transientDetectionSpeedSlow, value, "TransientDetectionSpeedSlow"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public float TransientDetectionSpeedMediumLimit
        {
            get { return transientDetectionSpeedMediumLimit; }
            set { Set(ref transientDetectionSpeedMediumLimit, value, "TransientDetectionSpeedMediumLimit"); }
        }

        [DataMember]
        [ProtoMember(7)]
        public float TransientDetectionSpeedMediumPercent
        {
            get { return transientDetectionSpeedMediumPercent; }
            set { Set(ref transientDetectionSpeedMediumPercent, value, "TransientDetectionSpeedMediumPercent"); }
        }

        [DataMember]
        [ProtoMember(8)]
        public float TransientDetectionSpeedFastPercent
        {
            get { return transientDetectionSpeedFastPercent; }
            set { Set(ref transientDetectionSpeedFastPercent, value, "TransientDetectionSpeedFastPercent"); }
        }
        [DataMember]
        [ProtoMember(9)]
        public int TransientCount
        {
            get { return transientCount; }
            set { Set(ref transientCount, value, "TransientCount"); }
        }
    }
}
