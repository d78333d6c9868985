/*
 * Describes one Modbus register as a serializable record whose fields are each persisted through
 * DataContract and protobuf attributes and assigned through the base Set helper. Its single
 * validation flags bit-packed registers, those in block 3 or 4 with register type 7, when a SAM
 * module in the in-memory store has firmware below 3.80, and it reports the result as an Advisory
 * with a string-table message. A static Send callback reconciles the Edit store's
 * register-to-tag-order relationships. It pairs group-level-3 registers with tag orders by
 * AssetName and TagName, and removes links whose ends no longer exist.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using ProtoBuf;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class ModbusRegister : Record
    {
        #region Frontend Fields

        private int slaveId;
        private int addressOffset;
        private int slot;
        private int channel;
        private Guid measurementTypeId = Guid.Empty;
        private int measurementIndex;
        private int groupLevel;
        private int registerType;
        private int modbusBlock;
        private int statusMask;
        private int registerSeverity;
        private int registerWidth;
        private Guid systemRecordId = Guid.Empty;
        private int bit;
        private string assetName = string.Empty;
        /// <summary>
        /// Together these two constants set the minimum firmware revision of 3.80 that
        /// CheckFirmwareRevision compares against; the two strings below are the advisory key and
        /// the string-table key for its message.
        /// </summary>
        public const int BitPackedModbusMinimumMajorFirmwareRevision = 3;
        public const int BitPackedModbusMinimumMinorFirmwareRevision = 80;
        public const string SAMFWVersionCheck = "SAMFWVersionCheck";
        public const string SAMFWNotSupportBitPackedModbus = "SAMFWNotSupportBitPackedModbus";
        #endregion

        #region Frontend API

        /// <summary>
        /// The ProtoMember numbers 1 to 15 are the protobuf field tags, so renumbering or reusing
        /// one changes the wire format and breaks reading data serialized earlier.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public int SlaveId
        {
            get { return slaveId; }
            set { Set(ref slaveId, value); }
        }

        [DataMember]
        [ProtoMember(2)]
        public int AddressOffset
        {
            get { return addressOffset; }
            set { Set(ref addressOffset, value); }
        }

        [DataMember]
        [ProtoMember(3)]
        public int Slot
        {
            get { return slot; }
            set { Set(ref slot, value); }
        }

        [DataMember]
        [ProtoMember(4)]
        public int Channel
        {
            get { return channel; }
            set { Set(ref channel, value); }
        }

        [DataMember]
        [ProtoMember(5)]
        public Guid MeasurementTypeId
        {
            get { return measurementTypeId; }
            set { Set(ref measurementTypeId, value); }
        }

        [DataMember]
        [ProtoMember(6)]
        public int MeasurementIndex
        {
            get { return measurementIndex; }
            set { Set(ref measurementIndex, value); }
        }

        [DataMember]
        [ProtoMember(7)]
        public int GroupLevel
        {
            get { return groupLevel; }
            set { Set(ref groupLevel, value); }
        }

        [DataMember]
        [ProtoMember(8)]
        public int RegisterType
        {
            get { return registerType; }
            set { Set(ref registerType, value); }
        }

        [DataMember]
        [ProtoMember(9)]
        public int ModbusBlock
        {
            get { return modbusBlock; }
            set { Set(ref modbusBlock, value); }
        }

        [DataMember]
        [ProtoMember(10)]
        public int StatusMask
        {
            get { return statusMask; }
            set { Set(ref statusMask, value); }
        }

        [DataMember]
        [ProtoMember(11)]
        public int RegisterSeverity
        {
            get { return registerSeverity; }
            set { Set(ref registerSeverity, value); }
        }

        [DataMember]
        [ProtoMember(12)]
        public int RegisterWidth
        {
            get { return registerWidth; }
            set { Set(ref registerWidth, value); }
        }

        [DataMember]
        [ProtoMember(13)]
        public Guid SystemRecordId
        {
            get { return systemRecordId; }
            set { Set(ref systemRecordId, value); }
        }

        [DataMember]
        [ProtoMember(14)]
        public int Bit
        {
            get { return bit; }
            set { Set(ref bit, value); }
        }

        /// <summary>
        /// Gets or Sets the associated Asset Name
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        public string AssetName
        {
            get { return assetName; }
            set { Set(ref assetName, value); }
        }
        #endregion

        #region Frontend Core Functions
        /// <summary>
        /// Gives the base record a query typed to ModbusRegister, built around this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ModbusRegister>(this);
        }
        #endregion

        #region Transducer-specific Methods

        /// <summary>
        /// Gets the list of Property Changed Validations
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var validations = new List<Func<IStore, Advisory>>();

            validations.Append(new List<Func<IStore, Advisory>>
            {
                CheckSAMFWVersionForBitPackedRegisters
            });

            return validations;
        }

        /// <summary>
        /// The store argument is not read; module data comes from the in-memory store. An advisory
        /// is returned in every case, and its message is the string-table text only when a matching
        /// module fails the firmware check; otherwise the message stays empty.
        /// </summary>
        private Advisory CheckSAMFWVersionForBitPackedRegisters(IStore store)
        {
            var advisory_message = string.Empty;
            
            if (ModbusBlock == 3 || ModbusBlock == 4)
            {
                if (RegisterType == 7)
                {
                    // Only SAM modules whose NumberUI is 2 or 3 are checked; if there are none,
                    // the loop does nothing and the message stays empty.
                    var modules_info = All.AllStores[Stores.InMemory].All(new ModuleInformation()).Where(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && (mi.NumberUI == 2 || mi.NumberUI == 3));

                    foreach (var module_info in modules_info)
                    {
                        var fw_is_valid = CheckFirmwareRevision(module_info);

                        if (!fw_is_valid)
                        {
                            advisory_message = StringTable.Get(SAMFWNotSupportBitPackedModbus);
                            // One module below the minimum is enough, so the scan stops at the
                            // first failure.
                            break;
                        }
                    }
                }
            }

            return new Advisory(Id, "Name", advisory_message, SAMFWVersionCheck, typeof(ModbusRegister));
        }

        /// <summary>
        /// Compares the major revision first and checks the minor only when the major equals 3. For
        /// example, 2.99 and 3.79 fail, while 3.80 and 4.0 pass because a higher major ignores the
        /// minor.
        /// </summary>
        private bool CheckFirmwareRevision(ModuleInformation module_info)
        {
            var isValid = true;

            if (module_info.FirmwareMajorRevision < BitPackedModbusMinimumMajorFirmwareRevision ||
                (module_info.FirmwareMajorRevision == BitPackedModbusMinimumMajorFirmwareRevision && module_info.FirmwareMinorRevision < BitPackedModbusMinimumMinorFirmwareRevision))
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Works entirely on the Edit store and reads no instance fields, so the instance it is
        /// called on does not affect the result.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void AddAssetRegisterReferenceToTagGroup()
        {
            var store = All.AllStores[Stores.Edit];
            var registers = store.All(new ModbusRegister()).Where(mr => mr.GroupLevel == 3);
            var relationships = store.All(new Relationship()).Where(r => r.TypeId == RelationshipType.ModbusRegisterToTagOrder).ToList();
            var tagOrders = store.All(new TagOrder());
            // New links are built only for group-level-3 registers that are not yet the parent of
            // any such relationship, using an inner join of AssetName to TagName. A register with
            // no tag order of that name gets no link, and one whose name matches several tag
            // orders gets a link to each.
            var relationships_to_add = new List<Record> (
                                             registers.Where(reg => !relationships.Any(r => r.ParentId == reg.Id)).Join(tagOrders,
                                             reg => reg.AssetName,
                                             tag => tag.TagName,
                                             (reg, tag) => new Relationship
                                             {
                                                 Id = Guid.NewGuid(),
                                                 ParentId = reg.Id,
                                                 ChildId = tag.Id,
                                                 RelationshipType = RelationshipTypes.Association,
                                                 TypeId = RelationshipType.ModbusRegisterToTagOrder
                                             })
                                        );

            // A link is removed when its parent is no longer a group-level-3 register or its child
            // tag order no longer exists. The add step above was filtered against the full
            // existing list, so a register that loses its link here gets a new one only on a later
            // run.
            var relationships_to_remove = new List<Record>(
                                                relationships.Where(r => !registers.Any(reg => r.ParentId == reg.Id) || !tagOrders.Any(tag => r.ChildId == tag.Id))
                                          );

            // Commits the additions and removals in one call, passing an empty list in the second
            // position.
            store.Transaction(relationships_to_add, new List<Record>(), relationships_to_remove, false);
        }
        #endregion
    }
}
