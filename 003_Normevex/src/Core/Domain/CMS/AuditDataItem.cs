/*
 * Holds one audited data point as a flat record. Each value lives in a private field behind a
 * property whose setter calls the base Record's Set with the property name as a string. Every
 * stored property carries two markings, [DataMember] for data-contract serialization and
 * [ProtoMember(n)] for protobuf-net, and the class itself is [Serializable]. GetQuery hands Record
 * a RecordQuery typed to this class. Clone builds a new instance by copying Id and every backing
 * field directly, so the copy never passes through the setters.
 */
using System;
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
    public class AuditDataItem : Record, IDescribed
    {
        private bool isGood;
        /// <summary>
        /// The string fields start as string.Empty rather than null, so a new item exposes empty
        /// text for TagName, Uom, PointType, Description and PiServer until they are assigned.
        /// </summary>
        private string tagName = string.Empty;
        private double eventCount;
        private int itemId;
        private int recNo;
        private double span;
        private double minimum;
        private double maximum;
        private double zero;
        private double exceptionDeviationSetting;
        private double compressionSetting;
        private double compressionMaxSeconds;
        private string uom = string.Empty;
        private string pointType = string.Empty;
        private string description = string.Empty;
        private bool isStep;
        private bool isCompressing;
        private bool isArchiving;
        private bool isStaticData;
        private float eventsPerSecond;
        private float consumedSizeMb;
        private string piServer = string.Empty;
        private double exceptionMinSeconds;
        private double exceptionMaxSeconds;

        /// <summary>
        /// Creates a RecordQuery closed over AuditDataItem and bound to this instance; a class
        /// copying this pattern must change the type argument to its own type.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditDataItem>(this);
        }

        /// <summary>
        /// The protobuf tag numbers identify each field on the wire. Changing or reusing one stops
        /// existing protobuf data from reading back into the same property. The data contract
        /// matches by member name instead, so a rename affects that format.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public bool IsGood
        {
            get { return isGood; }
            // Set receives the field by reference plus the property name as a literal, and nothing
            // checks the literal against the property, so a rename must update both by hand.
            set { Set(ref isGood, value, "IsGood"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string TagName
        {
            get { return tagName; }
            set { Set(ref tagName, value, "TagName"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public double EventCount
        {
            get { return eventCount; }
            set { Set(ref eventCount, value, "EventCount"); }

        }

        /// <summary>
        /// Tags jump here from 3 to 12, so numbers 4 through 11 are not used by this class; any new
        /// member must take a number no other property here already uses.
        /// </summary>
        [DataMember]
        [ProtoMember(12)]
        public int ItemId
        {
            get { return itemId; }
            set { Set(ref itemId, value, "ItemId"); }

        }

        [DataMember]
        [ProtoMember(13)]
        public int RecNo
        {
            get { return recNo; }
            set { Set(ref recNo, value, "RecNo"); }
        }

        [DataMember]
        [ProtoMember(14)]
        public double Span
        {
            get { return span; }
            set { Set(ref span, value, "Span"); }
        }

        [DataMember]
        [ProtoMember(15)]
        public double Minimum
        {
            get { return minimum; }
            set { Set(ref minimum, value, "Minimum"); }
        }

        [DataMember]
        [ProtoMember(16)]
        public double Maximum
        {
            get { return maximum; }
            set { Set(ref maximum, value, "Maximum"); }
        }

        [DataMember]
        [ProtoMember(17)]
        public double Zero
        {
            get { return zero; }
            set { Set(ref zero, value, "Zero"); }
        }

        [DataMember]
        [ProtoMember(18)]
        public double ExceptionDeviationSetting
        {
            get { return exceptionDeviationSetting; }
            set { Set(ref exceptionDeviationSetting, value, "ExceptionDeviationSetting"); }
        }

        [DataMember]
        [ProtoMember(19)]
        public double CompressionSetting
        {
            get { return compressionSetting; }
            set { Set(ref compressionSetting, value, "CompressionSetting"); }
        }

        [DataMember]
        [ProtoMember(20)]
        public double CompressionMaxSeconds
        {
            get { return compressionMaxSeconds; }
            set { Set(ref compressionMaxSeconds, value, "CompressionMaxSeconds"); }
        }


        [DataMember]
        [ProtoMember(21)]
        public string Uom
        {
            get { return uom; }
            set { Set(ref uom, value, "Uom"); }
        }

        [DataMember]
        [ProtoMember(22)]
        public string PointType
        {
            get { return pointType; }
            set { Set(ref pointType, value, "PointType"); }
        }

        [DataMember]
        [ProtoMember(23)]
        public string Description
        {
            get { return description; }
            set { Set(ref description, value, "Description"); }
        }

        [DataMember]
        [ProtoMember(24)]
        public bool IsStep
        {
            get { return isStep; }
            set { Set(ref isStep, value, "IsStep"); }
        }

        [DataMember]
        [ProtoMember(25)]
        public bool IsCompressing
        {
            get { return isCompressing; }
            set { Set(ref isCompressing, value, "IsCompressing"); }
        }

        [DataMember]
        [ProtoMember(26)]
        public bool IsArchiving
        {
            get { return isArchiving; }
            set { Set(ref isArchiving, value, "IsArchiving"); }
        }

        [DataMember]
        [ProtoMember(27)]
        public bool IsStaticData
        {
            get { return isStaticData; }
            set { Set(ref isStaticData, value, "IsStaticData"); }
        }

        [DataMember]
        [ProtoMember(28)]
        public float EventsPerSecond
        {
            get { return eventsPerSecond; }
            set { Set(ref eventsPerSecond, value, "EventsPerSecond"); }
        }

        [DataMember]
        [ProtoMember(29)]
        public float ConsumedSizeMb
        {
            get { return consumedSizeMb; }
            set { Set(ref consumedSizeMb, value, "ConsumedSizeMb"); }
        }

        [DataMember]
        [ProtoMember(30)]
        public string PiServer
        {
            get { return piServer; }
            set { Set(ref piServer, value, "PiServer"); }
        }

        /// <summary>
        /// Backed by the field exceptionMinSeconds, while the property and the name passed to Set
        /// use the longer ExceptionDeviationMinSeconds; ExceptionDeviationMaxSeconds below is
        /// paired the same way with exceptionMaxSeconds.
        /// </summary>
        [DataMember]
        [ProtoMember(31)]
        public double ExceptionDeviationMinSeconds
        {
            get { return exceptionMinSeconds; }
            set { Set(ref exceptionMinSeconds, value, "ExceptionDeviationMinSeconds"); }

        }

        [DataMember]
        [ProtoMember(32)]
        public double ExceptionDeviationMaxSeconds
        {
            get { return exceptionMaxSeconds; }
            set { Set(ref exceptionMaxSeconds, value, "ExceptionDeviationMaxSeconds"); }
        }

        /// <summary>
        /// Builds the copy with an object initializer that writes private fields directly, so no
        /// Set call runs on the new instance. A field later added to the class but left out of this
        /// list keeps its initializer value in the clone (0, false, or string.Empty for strings).
        /// The cast through object compiles for any T but throws InvalidCastException at runtime
        /// unless AuditDataItem is assignable to T.
        /// </summary>
        public override T Clone<T>()
        {
            return (T)(object)new AuditDataItem
            {
                // Id is inherited from Record, and copying it gives the clone the same identifier
                // as the source; the copied strings are shared references, which cannot change
                // because strings are immutable.
                Id = Id,
                isGood = isGood,
                tagName = tagName,
                eventCount = eventCount,
                itemId = itemId,
                recNo = recNo,
                span = span,
                minimum = minimum,
                maximum = maximum,
                zero = zero,
                exceptionDeviationSetting = exceptionDeviationSetting,
                compressionSetting = compressionSetting,
                compressionMaxSeconds = compressionMaxSeconds,

                uom = uom,
                pointType = pointType,
                description = description,
                isStep = isStep,
                isCompressing = isCompressing,
                isArchiving = isArchiving,
                isStaticData = isStaticData,

                eventsPerSecond = eventsPerSecond,
                consumedSizeMb = consumedSizeMb,
                piServer = piServer,
                exceptionMinSeconds = exceptionMinSeconds,
                exceptionMaxSeconds = exceptionMaxSeconds

            };
        }
    }
}
