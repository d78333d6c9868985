/*
 * Carries the waveform audit result for one path and tag: a good flag, two lists of Data
 * interestingness values, thresholds, per-hour figures, a target index, an event rate, a count and
 * a consumed size. Properties follow the field-plus-Set pattern with protobuf tags 1 to 14. Clone
 * produces a new instance by copying Id and every field, but the two lists are copied by
 * reference, so the clone and the source share the same list objects.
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
    public class AuditDataWaveformItem : Record
    {
        private string path = string.Empty;
        private bool isGood;
        /// <summary>
        /// Both lists start as empty List&lt;Data&gt; instances; they are the only mutable
        /// reference members here, which is what makes the sharing in Clone visible.
        /// </summary>
        private IList<Data> asyncInterestingnessValues = new List<Data>();
        private IList<Data> syncInterestingnessValues = new List<Data>();
        /// <summary>
        /// The current threshold and the recommended one are separate fields; setting one never
        /// changes the other.
        /// </summary>
        private float waveformPercentChangeThreshold;
        private float recommendedWaveformPercentChangeThreshold;
        /// <summary>
        /// The configured, target and calculated per-hour figures are three independent stored
        /// floats, and nothing here derives the calculated figure from the event counts or rates.
        /// </summary>
        private float configuredWaveformPerHour;
        private float targetWaveformPerHour;
        private float calculatedWaveformPerHour;
        /// <summary>
        /// A plain int with no bounds check against either list.
        /// </summary>
        private int targetIndex;
        private float eventsPerSecond;
        private int eventCount;
        private float consumedSizeMb;

        /// <summary>
        /// TagName takes tag 14 even though its field is declared apart from the rest; protobuf
        /// tags, not declaration order, decide which value goes where on the wire.
        /// </summary>
        private string tagName = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditDataWaveformItem>(this);
        }


        [DataMember]
        [ProtoMember(1)]
        public string Path
        {
            get { return path; }
            set { Set(ref path, value, "Path"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public bool IsGood
        {
            get { return isGood; }
            set { Set(ref isGood, value, "IsGood"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public IList<Data> AsyncInterestingnessValues
        {
            get { return asyncInterestingnessValues; }
            set { Set(ref asyncInterestingnessValues, value, "AsyncInterestingnessValues"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public IList<Data> SyncInterestingnessValues
        {
            get { return syncInterestingnessValues; }
            set { Set(ref syncInterestingnessValues, value, "SyncInterestingnessValues"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public float WaveformPercentChangeThreshold
        {
            get { return waveformPercentChangeThreshold; }
            set { Set(ref waveformPercentChangeThreshold, value, "WaveformPercentChangeThreshold"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public float RecommendedWaveformPercentChangeThreshold
        {
            get { return recommendedWaveformPercentChangeThreshold; }
            set
            {
                Set(ref recommendedWaveformPercentChangeThreshold, value,
                     "RecommendedWaveformPercentChangeThreshold");
            }
        }

        [DataMember]
        [ProtoMember(7)]
        public float ConfiguredWaveformPerHour
        {
            get { return configuredWaveformPerHour; }
            set { Set(ref configuredWaveformPerHour, value, "ConfiguredWaveformPerHour"); }
        }

        [DataMember]
        [ProtoMember(8)]
        public float TargetWaveformPerHour
        {
            get { return targetWaveformPerHour; }
            set { Set(ref targetWaveformPerHour, value, "TargetWaveformPerHour"); }
        }

        [DataMember]
        [ProtoMember(9)]
        public float CalculatedWaveformPerHour
        {
            get { return calculatedWaveformPerHour; }
            set { Set(ref calculatedWaveformPerHour, value, "CalculatedWaveformPerHour"); }
        }

        [DataMember]
        [ProtoMember(10)]
        public int TargetIndex
        {
            get { return targetIndex; }
            set { Set(ref targetIndex, value, "TargetIndex"); }
        }

        [DataMember]
        [ProtoMember(11)]
        public float EventsPerSecond
        {
            get { return eventsPerSecond; }
            set { Set(ref eventsPerSecond, value, "EventsPerSecond"); }
        }

        [DataMember]
        [ProtoMember(12)]
        public int EventCount
        {
            get { return eventCount; }
            set { Set(ref eventCount, value, "EventCount"); }
        }

        [DataMember]
        [ProtoMember(13)]
        public float ConsumedSizeMb
        {
            get { return consumedSizeMb; }
            set { Set(ref consumedSizeMb, value, "ConsumedSizeMb"); }
        }

        [DataMember]
        [ProtoMember(14)]
        public string TagName
        {
            get { return tagName; }
            set { Set(ref tagName, value, "TagName"); }
        }

        /// <summary>
        /// The object initializer writes fields directly, so no Set call runs on the clone. Because
        /// the list references are shared, adding a Data item to the clone's
        /// AsyncInterestingnessValues also adds it to the source's list. A field added to the class
        /// but missing here keeps its initializer value in the clone. The cast via object throws
        /// InvalidCastException when AuditDataWaveformItem is not assignable to T.
        /// </summary>
        public override T Clone<T>()
        {
            return (T)(object)new AuditDataWaveformItem
            {
                Id = Id,
                path = path,
                isGood = isGood,
                asyncInterestingnessValues = asyncInterestingnessValues,
                syncInterestingnessValues = syncInterestingnessValues,
                waveformPercentChangeThreshold = waveformPercentChangeThreshold,
                recommendedWaveformPercentChangeThreshold = recommendedWaveformPercentChangeThreshold,
                configuredWaveformPerHour = configuredWaveformPerHour,
                targetWaveformPerHour = targetWaveformPerHour,
                calculatedWaveformPerHour = calculatedWaveformPerHour,
                targetIndex = targetIndex,
                eventsPerSecond = eventsPerSecond,
                eventCount = eventCount,
                consumedSizeMb = consumedSizeMb,
                tagName = tagName

            };
        }
    }
}
