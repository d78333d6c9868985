/*
 * Holds one simulated measurement as a persistable record: its identity, owning machine, slot,
 * current value, ramp settings, range limits and status flags. The class serializes through both
 * DataContract and protobuf. Most properties route writes through the inherited Set helper
 * together with the property name, while MeasurementId, Channel and Path are plain
 * auto-properties. One derived flag tells whether this measurement is the machine-state
 * measurement. GetQuery hands the base Record a typed query object for database access.
 */
using System;
using System.Windows;

namespace Normevex.Core.Domain
{
    using Normevex.Core.Client;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    using ProtoBuf;
    using System.Runtime.Serialization;
    using SubSonic.SqlGeneration.Schema;

    /// <summary>
    /// Protobuf tag numbers 1 to 15 are assigned out of declaration order; each is unique, and
    /// changing one breaks reading data written with the old numbering.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class SimulatorMeasurement : Record
    {
        private float rampRate;
        private bool isRamping;
        private float value;
        private float minimum;
        private int slot;
        private float maximum;
        private bool dataInvalid;
        private bool bypass;
        private bool isNotOk;
        private Guid machineId;
        private Guid machineStateMeasurementId;

        /// <summary>
        /// Starts as an empty string, so MeasurementName reads as "" rather than null before
        /// anything assigns it.
        /// </summary>
        private string measurementName = string.Empty;

        public SimulatorMeasurement()
        {
        }

        /// <summary>
        /// IsMachineStateMeasurement compares this id with MeasurementId.
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        public Guid MachineStateMeasurementId
        {
            get
            {
                return this.machineStateMeasurementId;
            }

            set
            {
                this.Set(ref this.machineStateMeasurementId, value, "MachineStateMeasurementId");
            }
        }

        /// <summary>
        /// Unlike most properties here, this auto-property skips Set, so writes to it take no path
        /// through the base helper.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid MeasurementId { get; set; }

        [DataMember]
        [ProtoMember(13)]
        public string MeasurementName
        {
            get
            {
                return this.measurementName;
            }

            set
            {
                this.Set(ref this.measurementName, value, "MeasurementName");
            }
        }

        /// <summary>
        /// Derived on every read and excluded from DataContract, protobuf and SubSonic, so it is
        /// never stored. It is true only when the two ids are equal and not Guid.Empty: with both
        /// ids Empty the result is false, and with both set to the same non-empty Guid it is true.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsMachineStateMeasurement
        {
            get
            {
                return this.MachineStateMeasurementId != Guid.Empty && this.MachineStateMeasurementId == this.MeasurementId;
            }
        }

        [DataMember]
        [ProtoMember(14)]
        public Guid MachineId
        {
            get
            {
                return this.machineId;
            }

            set
            {
                this.Set(ref this.machineId, value, "MachineId");
            }
        }

        [DataMember]
        [ProtoMember(4)]
        public float Value
        {
            get
            {
                return this.value;
            }

            set
            {
                this.Set(ref this.value, value, "Value");
            }
        }

        /// <summary>
        /// Auto-property that skips Set, like MeasurementId and Path.
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        public int Channel { get; set; }

        [DataMember]
        [ProtoMember(6)]
        public int Slot
        {
            get
            {
                return this.slot;
            }

            set
            {
                this.Set(ref this.slot, value, "Slot");
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public bool IsRamping
        {
            get
            {
                return this.isRamping;
            }

            set
            {
                this.Set(ref this.isRamping, value, "IsRamping");
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public float RampRate
        {
            get
            {
                return this.rampRate;
            }

            set
            {
                this.Set(ref this.rampRate, value, "RampRate");
            }
        }

        [DataMember]
        [ProtoMember(5)]
        public float Minimum
        {
            get
            {
                return this.minimum;
            }

            set
            {
                this.Set(ref this.minimum, value, "Minimum");
            }
        }

        [DataMember]
        [ProtoMember(8)]
        public float Maximum
        {
            get
            {
                return this.maximum;
            }

            set
            {
                this.Set(ref this.maximum, value, "Maximum");
            }
        }

        /// <summary>
        /// Auto-property that skips Set.
        /// </summary>
        [DataMember]
        [ProtoMember(9)]
        public string Path { get; set; }

        [DataMember]
        [ProtoMember(10)]
        public bool DataInvalid
        {
            get
            {
                return this.dataInvalid;
            }

            set
            {
                this.Set(ref this.dataInvalid, value, "DataInvalid");
            }
        }

        [DataMember]
        [ProtoMember(11)]
        public bool Bypass
        {
            get
            {
                return this.bypass;
            }

            set
            {
                this.Set(ref this.bypass, value, "Bypass");
            }
        }

        [DataMember]
        [ProtoMember(12)]
        public bool IsNotOk
        {
            get
            {
                return this.isNotOk;
            }

            set
            {
                this.Set(ref this.isNotOk, value, "IsNotOk");
            }
        }

        #region SubSonic

        /// <summary>
        /// Gives the base Record a RecordQuery bound to this instance for SubSonic persistence.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SimulatorMeasurement>(this);
        }

        #endregion
    }
}
