/*
 * Holds a named reference-data record that points to an asset, a time range, an event frame, a
 * parent and a unit, along with a flags int that four read-only booleans are derived from. Every
 * date setter runs its value through TimeAndModeSetting.ReconcileDateTime before storing it, and
 * GetRecordTime returns one end of the range in UTC. The asset id is kept as a typed Guid<IAsset>
 * but serialized through the raw AssetIdRaw property. Clone copies every backing field into a new
 * instance.
 */
using System;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [Serializable]
    [DataContract]
    [ProtoContract]
    public class ReferenceData : Record, IRecordTime, INamed
    {
        /// <summary>
        /// Starts as an empty string, so Name is never null until a caller assigns one.
        /// </summary>
        string name = string.Empty;

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        DateTime dynamicTimestamp = DateTime.MinValue;

        [DataMember]
        [ProtoMember(2)]
        public DateTime DynamicTimestamp
        {
            get { return dynamicTimestamp; }
            set
            {
                // Reassigning value before Set means Set receives the reconciled date, not the one
                // the caller passed in.
                value = TimeAndModeSetting.ReconcileDateTime(value);
                Set(ref dynamicTimestamp, value, "DynamicTimestamp");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public DateTime LocalDynamicTimestamp
        {
            // This is computed from the stored value on every read; no local copy is kept.
            get { return dynamicTimestamp.ToLocalTime(); }
        }

        DateTime timeRangeStart = DateTime.MinValue;

        [DataMember]
        [ProtoMember(3)]
        public DateTime TimeRangeStart
        {
            get { return timeRangeStart; }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                Set(ref timeRangeStart, value, "TimeRangeStart");
            }
        }

        DateTime timeRangeEnd = DateTime.MinValue;

        [DataMember]
        [ProtoMember(4)]
        public DateTime TimeRangeEnd
        {
            get { return timeRangeEnd; }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                Set(ref timeRangeEnd, value, "TimeRangeEnd");
            }
        }

        Guid<IAsset> assetId = Guid<IAsset>.Empty;

        [DataMember]
        [ProtoMember(5)]
        public Guid AssetIdRaw
        {
            get { return assetId.RawGuid; }
            // This setter writes the field directly instead of through Set, unlike AssetId.
            // Serialization and the typed property therefore share one backing field.
            set { assetId = new Guid<IAsset>(value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid<IAsset> AssetId
        {
            get { return assetId; }
            set { Set(ref assetId, value, "AssetId"); }
        }

        int flags;

        [DataMember]
        [ProtoMember(6)]
        public int Flags
        {
            get { return flags; }
            set { Set(ref flags, value, "Flags"); }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsReference { get { return Flags.HasFlag(TimeSources.ReferenceData); } }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsSlowRoll { get { return Flags.HasFlag(TimeSources.SlowRoll); } }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsGapReference { get { return Flags.HasFlag(TimeSources.GapReference); } }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsInstantaneousOverlay { get { return Flags.HasFlag(TimeSources.IsInstantaneousOverlay); } }

        Guid eventFrameId = Guid.Empty;

        [DataMember]
        [ProtoMember(7)]
        public Guid EventFrameId
        {
            get { return eventFrameId; }
            set { Set(ref eventFrameId, value, "EventFrameId"); }
        }

        bool isManualReferenceData;
        [DataMember]
        [ProtoMember(8)]
        public bool IsManual
        {
            get { return isManualReferenceData; }
            set { Set(ref isManualReferenceData, value, "IsManual"); }
        }

        float manualReferenceValue;
        [DataMember]
        [ProtoMember(9)]
        public float ManualReferenceValue
        {
            get { return manualReferenceValue; }
            set { Set(ref manualReferenceValue, value, "ManualReferenceValue"); }
        }

        string annotation = string.Empty;
        [DataMember]
        [ProtoMember(10)]
        public string Annotation 
        { 
            get { return annotation; }
            set { Set(ref annotation, value, "Annotation"); } 
        }

        Guid parentId = Guid.Empty;
        [DataMember]
        [ProtoMember(11)]
        public Guid ParentId { get { return parentId; } set { Set(ref parentId, value, "ParentId"); } }

        Guid unitId = Guid.Empty;
        [DataMember]
        [ProtoMember(12)]
        public Guid UnitId { get { return unitId; } set { Set(ref unitId, value, "UnitId"); } }

        public void Invalidate()
        {
            // No field changes here; the method only passes the indexer name Item[] to Notify.
            Notify("Item[]");
        }

        public DateTime GetRecordTime(bool isLatest)
        {
            // When isLatest is true the end of the range is returned, otherwise the start. A value
            // of Kind Utc comes back unchanged, while a Local or Unspecified value is shifted by
            // the local offset.
            return isLatest ? TimeRangeEnd.ToUniversalTime() : TimeRangeStart.ToUniversalTime();
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ReferenceData>(this);
        }

        public override T Clone<T>()
        {
            // The initializer copies fields directly, skipping Set and the date reconciliation, so
            // the clone holds exactly the values already stored.
            var retVal = new ReferenceData
            {
                Id = Id,
                name = name,
                dynamicTimestamp = dynamicTimestamp,
                timeRangeStart = timeRangeStart,
                timeRangeEnd = timeRangeEnd,
                assetId = assetId,
                flags = flags,
                eventFrameId = eventFrameId,
                isManualReferenceData = isManualReferenceData,
                manualReferenceValue = manualReferenceValue,
                annotation = annotation,
                parentId = parentId,
                unitId = unitId,
            };

            return (T)(object)retVal;
        }
    }

}
