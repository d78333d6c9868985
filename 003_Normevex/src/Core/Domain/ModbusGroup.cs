/*
 * Describes one Modbus register group: its register type, group level, offset, width, mask, data
 * format and severity, plus the measurement group it maps to. Enum-valued settings are excluded
 * from protobuf and SubSonic and travel instead through integer Id twins on protobuf fields 2, 3,
 * 7, 8 and 11. MeasurementTypes lazily resolves the IDs of the measurement types that belong to
 * the measurement group. It does this from a static list that is loaded once from Metadata.Store
 * and shared by every instance.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;
using System.Linq;
using Normevex.Core.Events;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Extensions;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class ModbusGroup : Record, INamed
    {
        public ModbusGroup()
        {

        }
        #region Fields
        /// <summary>
        /// Sentinel group ID: when MeasurementGroupId equals it, MeasurementTypes does no lookup.
        /// </summary>
        public static Guid ModbusMeasurementGroupNoneId = new Guid("23A1C059-20E3-4605-A990-ABDEACE4FCD7"); 
        /// <summary>
        /// Static cache behind MeasurementTypeList; it is filled on first read and then reused by
        /// all ModbusGroup instances.
        /// </summary>
        private static IEnumerable<MeasurementType> measurementTypeList = null;
        private string name = "";
        private ModbusRegisterType registerType;
        private ModbusGroupLevel modbusGroupLevel;
        private int offset;
        private Guid measurementGroupId = Guid.Empty;
        private int measurementIndex;
        private RegisterSeverity severity;
        /// <summary>
        /// Unlike the other enum fields, which start at their zero value, the width starts at Two.
        /// </summary>
        private RegisterWidth registerWidth = RegisterWidth.Two;
        private bool isBitWide;
        private int mask;
        private RegisterDataFormat dataFormat;
        private List<Guid> measurementTypes;
        #endregion
        #region Public Properties

        [ProtoMember(1)]
        [DataMember]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, nameof(Name)); }
        }
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ModbusRegisterType RegisterType
        {
            get { return registerType; }
            set { Set(ref registerType, value, nameof(RegisterType)); }
        }

        [DataMember]
        [ProtoMember(2)]
        public int RegisterTypeId
        {
            // Reads and writes the same field as RegisterType, but the setter assigns it directly
            // rather than through Set, as do the other Id setters in this class.
            get { return (int) registerType;  }
            set { registerType = (ModbusRegisterType) value; }
        }
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ModbusGroupLevel ModbusGroupLevel
        {
            get { return modbusGroupLevel; }
            set { Set(ref modbusGroupLevel, value, nameof(ModbusGroupLevel)); }
        }
        
        [DataMember]
        [ProtoMember(3)]
        public int ModbusGroupLevelId
        {
            get { return (int) modbusGroupLevel;  }
            set { modbusGroupLevel = (ModbusGroupLevel) value; }
        }
        [DataMember]
        [ProtoMember(4)]
        public int Offset
        {
            get { return offset; }
            set { Set(ref offset, value, nameof(Offset)); }
        }

        [DataMember]
        [ProtoMember(5)]
        public Guid MeasurementGroupId
        {
            get { return measurementGroupId; }
            set { Set(ref measurementGroupId, value, nameof(MeasurementGroupId)); }
        }
        [DataMember]
        [ProtoMember(6)]
        public int MeasurementIndex
        {
            get { return measurementIndex; }
            set { Set(ref measurementIndex, value, nameof(MeasurementIndex)); }
        }
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public RegisterSeverity RegisterSeverity
        {
            get { return severity; }
            set { Set(ref severity, value, nameof(RegisterSeverity)); }
        }
        [DataMember]
        [ProtoMember(7)]
        public int RegisterSeverityId
        {
            get { return (int) severity; }
            set { severity = (RegisterSeverity) value; }
        }
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public RegisterWidth RegisterWidth
        {
            get { return registerWidth; }
            set { Set(ref registerWidth, value, nameof(RegisterWidth)); }
        }
        [DataMember]
        [ProtoMember(8)]
        public int RegisterWidthId
        {
            get { return (int) registerWidth; }
            set { registerWidth = (RegisterWidth) value; }
        }
        [DataMember]
        [ProtoMember(9)]
        public bool IsBitWide
        {
            get { return isBitWide; }
            set { Set(ref isBitWide, value, nameof(IsBitWide)); }
        }
        [DataMember]
        [ProtoMember(10)]
        public int Mask
        {
            get { return mask; }
            set { Set(ref mask, value, nameof(Mask)); }
        }
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public RegisterDataFormat RegisterDataFormat
        {
            get { return dataFormat; }
            set { Set(ref dataFormat, value, nameof(RegisterDataFormat)); }
        }
        [DataMember]
        [ProtoMember(11)]
        public int RegisterDataFormatId
        {
            get { return (int) dataFormat; }
            set { dataFormat = (RegisterDataFormat) value; }
        }
        /// <summary>
        /// Excluded from data-contract serialization but sent as protobuf field 12, so the protobuf
        /// copy carries whatever the getter yields at that moment.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(12)]
        public List<Guid> MeasurementTypes
        {
            get
            {
                // The list is computed only when UseActiveRecord is true, the group is not the
                // none sentinel and nothing is cached yet; otherwise the stored value is returned,
                // and that value may be null.
                if (UseActiveRecord && (ModbusMeasurementGroupNoneId != MeasurementGroupId) && measurementTypes == null)
                    measurementTypes =
                        MeasurementTypeList.Where(s => s.MeasurementGroupId == MeasurementGroupId).Select(s => s.Id).ToList();

                return measurementTypes;
            }
            set { Set(ref measurementTypes, value, nameof(MeasurementTypes)); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public static IEnumerable<MeasurementType> MeasurementTypeList
        {
            get
            {
                // Loads every MeasurementType record from Metadata.Store on first access only;
                // later reads return the cached sequence.
                if (measurementTypeList == null)
                    measurementTypeList = Metadata.Store.All<MeasurementType>(new MeasurementType());

                return measurementTypeList;
            }
        }
        #endregion

        /// <summary>
        /// Supplies a RecordQuery typed to ModbusGroup and bound to this instance for the base
        /// Record.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ModbusGroup>(this);
        }
}
}
