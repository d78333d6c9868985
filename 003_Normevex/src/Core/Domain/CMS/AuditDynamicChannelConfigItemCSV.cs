/*
 * Flattens an AuditDynamicChannelConfigItem into a plain object with one auto-property per
 * exported value, without the Record base or the serializer attributes of the source.
 */
namespace Normevex.Core.Domain.CMS
{
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis data Dynamic Channel ConfigurationCSV.
    /// </summary>
    public class AuditDynamicChannelConfigItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDynamicChannelConfigItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        public AuditDynamicChannelConfigItemCSV(AuditDynamicChannelConfigItem record)
        {
            // A null record leaves every property at its default: false, zero, or null for the
            // strings. Non-null strings are copied as they are, with no empty-text substitution
            // for null.
            if (record.IsNotNull())
            {
                // Ten values are copied one to one. The record's SlotName has no counterpart here,
                // so it is not carried over.
                this.Active = record.Active;
                this.SlotNumber = record.SlotNumber;
                this.ChannelNumber = record.ChannelNumber;
                this.ChannelType = record.ChannelType;
                this.Transducer = record.Transducer;
                this.StoredUnit = record.StoredUnit;
                this.ChannelName = record.ChannelName;
                this.AssetPath = record.AssetPath;
                this.ConfiguredMinimumMinutesForWaveform = record.ConfiguredMinimumMinutesForWaveform;
                this.ConfiguredPercentChangeThreshold = record.ConfiguredPercentChangeThreshold;
            }
        }

        public bool Active { get; set; }

        public int SlotNumber { get; set; }

        public int ChannelNumber { get; set; }

        public string ChannelType { get; set; }

        public string Transducer { get; set; }

        public string StoredUnit { get; set; }

        public string ChannelName { get; set; }

        public string AssetPath { get; set; }

        public float ConfiguredMinimumMinutesForWaveform { get; set; }

        public float ConfiguredPercentChangeThreshold { get; set; }
    }
}
