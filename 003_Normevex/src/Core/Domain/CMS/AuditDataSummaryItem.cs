/*
 * Summarises a whole audit for one server and database. It holds the audit times, event and error
 * totals, consumption and size estimates, timezone text, and the list of component versions as
 * AuditVersionItem records. Each stored value sits in a private field behind a property that calls
 * Record's Set. Protobuf tags 1 to 16 follow declaration order, and EstimatedGbPerYear is left out
 * because it is computed on read. Unlike AuditDataItem there is no Clone override.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    [ProtoContract]
    [DataContract]
    public class AuditDataSummaryItem : Record
    {
        /// <summary>
        /// ServerName and DatabaseName start as empty strings, not null.
        /// </summary>
        private string serverName = string.Empty;
        private string databaseName = string.Empty;
        /// <summary>
        /// The start time begins at DateTime.MaxValue and the end and audited times at
        /// DateTime.MinValue, so a freshly created summary reports a start later than its end until
        /// both are set.
        /// </summary>
        private DateTime auditStartTime = DateTime.MaxValue;
        private DateTime auditEndTime = DateTime.MinValue;
        private DateTime whenAuditedTime = DateTime.MinValue;
        /// <summary>
        /// TotalEventCount is an unsigned 64-bit count, while EventCount further down is a signed
        /// 32-bit int; they are separate fields and nothing in this class keeps them in step.
        /// </summary>
        private ulong totalEventCount;
        private float staticDataConsumption;
        private float waveformDataConsumption;
        private int transientCount;

        private float estimatedMbStatic;
        private float estimatedMbDynamic;
        private float estimatedGbPerDay;

        /// <summary>
        /// Starts as an empty List, so a new summary exposes an empty Versions collection rather
        /// than null.
        /// </summary>
        private IList<AuditVersionItem> versions = new List<AuditVersionItem>();
        private int eventCount;
        private int errorCount;
        
        private string timezoneInformation = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditDataSummaryItem>(this);
        }


        [DataMember]
        [ProtoMember(1)]
        public string ServerName
        {
            get { return serverName; }
            set { Set(ref serverName, value, "ServerName"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string DatabaseName
        {
            get { return databaseName; }
            set { Set(ref databaseName, value, "DatabaseName"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public DateTime AuditStartTime
        {
            get { return auditStartTime; }
            set { Set(ref auditStartTime, value, "AuditStartTime"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public DateTime AuditEndTime
        {
            get { return auditEndTime; }
            set { Set(ref auditEndTime, value, "AuditEndTime"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public DateTime WhenAuditedTime
        {
            get { return whenAuditedTime; }
            set { Set(ref whenAuditedTime, value, "WhenAuditedTime"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public ulong TotalEventCount
        {
            get { return totalEventCount; }
            set { Set(ref totalEventCount, value, "TotalEventCount"); }
        }

        [DataMember]
        [ProtoMember(7)]
        public float StaticDataConsumption
        {
            get { return staticDataConsumption; }
            set { Set(ref staticDataConsumption, value, "StaticDataConsumption"); }
        }

        [DataMember]
        [ProtoMember(8)]
        public float WaveformDataConsumption
        {
            get { return waveformDataConsumption; }
            set { Set(ref waveformDataConsumption, value, "WaveformDataConsumption"); }
        }

        [DataMember]
        [ProtoMember(9)]
        public int TransientCount
        {
            get { return transientCount; }
            set { Set(ref transientCount, value, "TransientCount"); }
        }
        [DataMember]
        [ProtoMember(10)]
        public float EstimatedMbStatic
        {
            get { return estimatedMbStatic; }
            set { Set(ref estimatedMbStatic, value, "EstimatedMbStatic"); }
        }

        [DataMember]
        [ProtoMember(11)]
        public float EstimatedMbDynamic
        {
            get { return estimatedMbDynamic; }
            set { Set(ref estimatedMbDynamic, value, "EstimatedMbDynamic"); }
        }
        [DataMember]
        [ProtoMember(12)]
        public float EstimatedGbPerDay
        {
            get { return estimatedGbPerDay; }
            set { Set(ref estimatedGbPerDay, value, "EstimatedGbPerDay"); }
        }
        [DataMember]
        [ProtoMember(13)]
        public int EventCount
        {
            get { return eventCount; }
            set { Set(ref eventCount, value, "EventCount"); }
        }
        [DataMember]
        [ProtoMember(14)]
        public int ErrorCount
        {
            get { return errorCount; }
            set { Set(ref errorCount, value, "ErrorCount"); }
        }

        /// <summary>
        /// Computed on every read as estimatedGbPerDay times 365, so 2.5 per day gives 912.5; a
        /// 366-day year is not considered. The three ignore attributes keep it out of
        /// data-contract, protobuf and SubSonic handling, so it is never stored and always follows
        /// the current daily figure.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public float EstimatedGbPerYear { get { return this.estimatedGbPerDay * 365; } }

        /// <summary>
        /// Items are AuditVersionItem records, serialized nested under tag 15.
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        public IList<AuditVersionItem> Versions
        {
            get { return versions; }
            set { Set(ref versions, value, "Versions"); }
        }

        [DataMember]
        [ProtoMember(16)]
        public string TimezoneInformation
        {
            get { return timezoneInformation; }
            set { Set(ref timezoneInformation, value, "TimezoneInformation"); }
        }
    }
}
