/*
 * Holds one dynamic channel's configuration as a Record that can travel through both DataContract
 * and protobuf serialization. Each public property reads its private field and writes through the
 * inherited Set helper. GetQuery hands the base class a RecordQuery typed to this class, so
 * queries over these items are built for AuditDynamicChannelConfigItem.
 */
namespace Normevex.Core.Domain.CMS
{
    using Normevex.Core.Interfaces;
    using System;
    using System.Runtime.Serialization;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The protobuf side identifies each value by its ProtoMember number, not by property name or
    /// order. Changing or reusing a number makes data written earlier land in the wrong property or
    /// be skipped.
    /// </summary>
    [Serializable]
    [DataContract]
    [ProtoContract]
    public class AuditDynamicChannelConfigItem : Record
    {
        private bool active = false;

        private int slotNumber = 0;

        /// <summary>
        /// String fields start empty rather than null, so an item built in code and never assigned
        /// reads back as empty text.
        /// </summary>
        private string channelType = string.Empty;
        private string transducer = string.Empty;
        private string channelName = string.Empty;
        private string assetPath = string.Empty;

        private int channelNumber = 0;
        /// <summary>
        /// Numeric settings start at zero, which is also what an item reports when these values
        /// were never assigned.
        /// </summary>
        private float configuredMinimumMinutesForWaveform = 0;
        private float configuredPercentChangeThreshold = 0;
        private string storedUnit = "";
        /// <summary>
        /// SlotName carries the highest ProtoMember number, 11, so a new property needs 12 or above
        /// to keep existing numbers intact.
        /// </summary>
        private string slotName = String.Empty;

        [DataMember]
        [ProtoMember(1)]
        public bool Active
        {
            get { return this.active; }
            set { this.Set(ref this.active, value); }
        }

        [DataMember]
        [ProtoMember(2)]
        public int SlotNumber
        {
            get { return this.slotNumber; }
            set { this.Set(ref this.slotNumber, value); }
        }

        [DataMember]
        [ProtoMember(3)]
        public int ChannelNumber
        {
            get { return this.channelNumber; }
            set { this.Set(ref this.channelNumber, value); }
        }

        [DataMember]
        [ProtoMember(4)]
        public string ChannelType
        {
            get { return this.channelType; }
            set { this.Set(ref this.channelType, value); }
        }

        [DataMember]
        [ProtoMember(5)]
        public string Transducer
        {
            get { return this.transducer; }
            set { this.Set(ref this.transducer, value); }
        }

        [DataMember]
        [ProtoMember(6)]
        public string ChannelName
        {
            get { return this.channelName; }
            set { this.Set(ref this.channelName, value); }
        }

        [DataMember]
        [ProtoMember(7)]
        public string AssetPath
        {
            get { return this.assetPath; }
            set { this.Set(ref this.assetPath, value); }
        }

        [DataMember]
        [ProtoMember(8)]
        public float ConfiguredMinimumMinutesForWaveform
        {
            get { return this.configuredMinimumMinutesForWaveform; }
            set { this.Set(ref this.configuredMinimumMinutesForWaveform, value); }
        }

        [DataMember]
        [ProtoMember(9)]
        public float ConfiguredPercentChangeThreshold
        {
            get { return this.configuredPercentChangeThreshold; }
            set { this.Set(ref this.configuredPercentChangeThreshold, value); }
        }

        [DataMember]
        [ProtoMember(10)]
        public string StoredUnit
        {
            get { return this.storedUnit; }
            set { this.Set(ref this.storedUnit, value); }
        }

        [DataMember]
        [ProtoMember(11)]
        public string SlotName
        {
            get { return this.slotName; }
            set { this.Set(ref this.slotName, value); }
        }

        /// <summary>
        /// Supplies the base class with a query bound to this instance and to this concrete type.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditDynamicChannelConfigItem>(this);
        }
    }
}
