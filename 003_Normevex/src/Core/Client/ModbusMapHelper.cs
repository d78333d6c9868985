/*
 * Validates rows of a Modbus register map against the modules, channels, relays and measurements
 * held in an IStore, and turns registers into localized CSV rows for export. ValidateModbusRecord
 * runs range and enum checks, then a validator for the record's group level, then an overlap check
 * and a block check. The group validators and the two address checks report failures by throwing
 * row-numbered exceptions, while plain range or enum failures only return false. The caller owns a
 * SortedDictionary keyed by (combined slave-and-address, bit) with register width as the value. It
 * has to be shared across all rows of one import, because each accepted row is added to it and
 * later rows are checked against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Module=Normevex.Core.Domain.Module;

namespace Normevex.Core.Client
{
    public static class ModbusMapHelper
    {
        /// <summary>
        /// Returns true when the record has been validated, false when the record is invalid.
        /// </summary>
        /// <exception cref="ModbusCsvException_OverlappingAddress">
        /// Thrown when the record contains a modbus address which is already in use.
        /// </exception>
        /// <exception cref="ModbusCsvException_IncorrectModbusBlockAssignment">
        /// Thrown when the record contains a modbus address which is invalid as per the letter used in the address.
        /// </exception>
        public static bool ValidateModbusRecord(ModbusRegister modbusRegisterRecord,
            SortedDictionary<Tuple<int, int>, int> modbusAddresses, int row, IStore store)
        {
            var isValid = true;
            // Receives the measurement found by the channel, measurement or system-status lookups;
            // it is not passed back to the caller.
            Measurement measurement = null;
            // The conditions short-circuit left to right, so the overlap check, which records the
            // address, is reached only when every earlier check passed. A GroupLevel of -1 is
            // accepted and matches none of the group validators, so such a record goes straight to
            // the address checks. SlaveId must lie in 0 to 255.
            if (modbusRegisterRecord.SlaveId < 0 || modbusRegisterRecord.SlaveId > 255
                || !AddressOffSetIsInValidRange(modbusRegisterRecord.AddressOffset)
                || (!Enum.IsDefined(typeof(ModbusGroupLevel), modbusRegisterRecord.GroupLevel) &&
                    modbusRegisterRecord.GroupLevel != -1)
                || !Enum.IsDefined(typeof(ModbusRegisterType), modbusRegisterRecord.RegisterType)
                || !Enum.IsDefined(typeof(ModbusBlock), modbusRegisterRecord.ModbusBlock)
                || !Enum.IsDefined(typeof(DataStatus), modbusRegisterRecord.StatusMask)
                || !Enum.IsDefined(typeof(RegisterSeverity), modbusRegisterRecord.RegisterSeverity)
                || !Enum.IsDefined(typeof(RegisterWidth), modbusRegisterRecord.RegisterWidth)
                || (modbusRegisterRecord.GroupLevel == (int) ModbusGroupLevel.Rack
                    && !ValidateRackRecord(modbusRegisterRecord, row))
                || (modbusRegisterRecord.GroupLevel == (int) ModbusGroupLevel.Channel
                    && !ValidateChannelRecord(modbusRegisterRecord, row, ref measurement, store))
                || (modbusRegisterRecord.GroupLevel == (int) ModbusGroupLevel.Measurement
                    && !ValidateMeasurementRecord(modbusRegisterRecord, row, ref measurement, store))
                || (modbusRegisterRecord.GroupLevel == (int) ModbusGroupLevel.Asset
                    && !ValidateAssetRecord(modbusRegisterRecord, row))
                || (modbusRegisterRecord.GroupLevel == (int) ModbusGroupLevel.SystemStatus
                    && !ValidateSystemStatusRecord(modbusRegisterRecord, row, ref measurement, store))
                || IsOverlappingAddress(modbusRegisterRecord, row, modbusAddresses)
                || IsAssignedIncorrectModbusBlock(modbusRegisterRecord, row))
            {
                isValid = false;
            }
            // False here means a range or enum check failed; any other rejection surfaces as an
            // exception instead.
            return isValid;
        }

        /// <summary>
        /// Coils and discrete inputs are single-bit blocks: a register there must have width 1 and
        /// must not have the Read register type. A violating record throws; otherwise false is
        /// returned, so this never yields true.
        /// </summary>
        private static bool IsAssignedIncorrectModbusBlock(ModbusRegister modbusRegister, int row)
        {
            var isAssignedIncorrectModbusBlock = false;
            var modbusAddress = GetModbusAddress(modbusRegister);
            if (modbusRegister.ModbusBlock == (int) ModbusBlock.DiscreteInput
                || modbusRegister.ModbusBlock == (int) ModbusBlock.Coils)
            {
                if (modbusRegister.RegisterWidth != 1 || modbusRegister.RegisterType == (int) ModbusRegisterType.Read)
                {
                    // Labels the block in the message with its conventional Modbus prefix, 1x for
                    // discrete inputs and 0x for coils.
                    var dataTypeAssignment = modbusRegister.ModbusBlock == (int) ModbusBlock.DiscreteInput
                        ? "1x"
                        : modbusRegister.ModbusBlock == (int) ModbusBlock.Coils
                            ? "0x"
                            : "";

                    var incorrectModbusBlock = Enum.GetName(typeof(ModbusBlock), modbusRegister.ModbusBlock);
                    throw new ModbusCsvException_IncorrectModbusBlockAssignment(row, modbusAddress,
                        dataTypeAssignment, incorrectModbusBlock, modbusRegister.RegisterWidth);
                }
            }
            return isAssignedIncorrectModbusBlock;
        }

        /// <summary>
        /// Compares the record with its nearest neighbours in the sorted map and throws on a clash.
        /// When there is no clash the record is added, so this method also reserves its address and
        /// bits for later rows. It never returns true.
        /// </summary>
        private static bool IsOverlappingAddress(ModbusRegister modbusRegister, int row,
            SortedDictionary<Tuple<int, int>, int> modbusAddresses)
        {
            var isOverlappingAddress = false;
            var modbusAddress = GetModbusAddress(modbusRegister);
            var currentBit = modbusRegister.Bit;
            var currentSlaveAndAddress = GetModbusSlaveAndAddress(modbusRegister);

            // The SortedDictionary orders tuples by Item1 then Item2, so this is the highest entry
            // at or before the current address whose bit does not exceed the current bit.
            var preceedingModbusAddress =
                modbusAddresses.LastOrDefault(
                    ma => ma.Key.Item1 <= currentSlaveAndAddress && !(ma.Key.Item2 > currentBit));

            // Lowest entry at or after the current address whose bit is not below the current bit.
            var succeedingModbusAddress =
                modbusAddresses.FirstOrDefault(ma => ma.Key.Item1 >= currentSlaveAndAddress && !(ma.Key.Item2 < currentBit));

            // When the search finds nothing, the default pair has a null key, which the null
            // checks filter out; an Item1 of 0 is also treated as no neighbour. Example: an entry
            // (1400010, 0) of width 2 reaches 1400011 and bit 1, so a new register at (1400011, 0)
            // throws.
            if (preceedingModbusAddress.IsNotNull() && preceedingModbusAddress.Key.IsNotNull() &&
                preceedingModbusAddress.Key.Item1 != 0
                && preceedingModbusAddress.Key.Item1 + preceedingModbusAddress.Value - 1 >= currentSlaveAndAddress
                && preceedingModbusAddress.Key.Item2 + preceedingModbusAddress.Value - 1 >= currentBit)
            {
                throw new ModbusCsvException_OverlappingAddress(row, modbusAddress, currentBit,
                    modbusRegister.RegisterWidth, GetModbusAddressFromSlaveAndAddress(preceedingModbusAddress.Key.Item1),
                    preceedingModbusAddress.Key.Item2, preceedingModbusAddress.Value);
            }

            // Mirror test: the new register's span, start plus width minus 1, must not reach the
            // next entry's address while its bit span also reaches that entry's bit. Example: a
            // new (1400010, 0) of width 2 ends at 1400011 and collides with an entry at (1400011,
            // 0).
            if (succeedingModbusAddress.IsNotNull() && succeedingModbusAddress.Key.IsNotNull() &&
                succeedingModbusAddress.Key.Item1 != 0
                && (currentSlaveAndAddress + modbusRegister.RegisterWidth - 1>= succeedingModbusAddress.Key.Item1
                && currentBit + modbusRegister.RegisterWidth - 1 >= succeedingModbusAddress.Key.Item2))
            {
                throw new ModbusCsvException_OverlappingAddress(row, modbusAddress, currentBit,
                    modbusRegister.RegisterWidth, GetModbusAddressFromSlaveAndAddress(succeedingModbusAddress.Key.Item1),
                    succeedingModbusAddress.Key.Item2, succeedingModbusAddress.Value);
            }
            // Only reached when neither neighbour clashes; the width is stored so later rows can
            // compute this register's span.
            modbusAddresses.Add(new Tuple<int, int>(currentSlaveAndAddress, currentBit), modbusRegister.RegisterWidth);
            return isOverlappingAddress;
        }

        #region Hidden Helper methods

        public static bool AddressOffSetIsInValidRange(int addressOffset)
        {
            // Offsets from 1 to 65536 inclusive are accepted; 0 and negatives are rejected. The
            // upper bound stays below MODBUS_BLOCK_MULTIPLIER, so an offset never spills into the
            // block digit of the combined address.
            return addressOffset > 0 && addressOffset <= 65536;
        }

        /// <summary>
        /// The combined address packs slave and block into decimal digits: slave in the millions,
        /// block in the hundred-thousands, offset below that.
        /// </summary>
        public const int MODBUS_BLOCK_MULTIPLIER = 100000;
        public const int MODBUS_SLAVEID_MULTIPLIER = 1000000;
        public const int INPUT_REGISTERS_BLOCK_START = 300000;
        public const int HOLDING_REGISTER_BLOCK_START = 400000;

        public static int GetModbusAddress(ModbusRegister modbusRegister)
        {
            // Example: block 4 with offset 10 gives 400010; the slave is not part of this number.
            return modbusRegister.ModbusBlock*MODBUS_BLOCK_MULTIPLIER + modbusRegister.AddressOffset;
        }

        public static int GetModbusSlaveAndAddress(ModbusRegister modbusRegister)
        {
            // Puts the slave in front of the GetModbusAddress value, e.g. slave 2, block 4, offset
            // 10 gives 2400010. With SlaveId limited to 255 by ValidateModbusRecord, the result
            // stays well inside int range.
            return modbusRegister.SlaveId*MODBUS_SLAVEID_MULTIPLIER + modbusRegister.ModbusBlock*MODBUS_BLOCK_MULTIPLIER +
                   modbusRegister.AddressOffset;
        }

        private static int GetModbusAddressFromSlaveAndAddress(int slaveAndAddress)
        {
            // Drops the slave part again: 2400010 % 1000000 gives 400010, the form shown in error
            // messages.
            return slaveAndAddress%MODBUS_SLAVEID_MULTIPLIER;
        }

        /// <summary>
        /// A register whose width is Reserved is rejected by every group validator.
        /// </summary>
        private static bool IsValidRegister(ModbusRegister modbusRegister)
        {
            if (modbusRegister.RegisterWidth == (int) RegisterWidth.Reserved)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each group validator re-checks the group level and the width and throws a row-specific
        /// exception on failure, so whenever it returns, it returns true.
        /// </summary>
        private static bool ValidateRackRecord(ModbusRegister modbusCsvRecord, int row)
        {
            if (modbusCsvRecord.GroupLevel != (int) ModbusGroupLevel.Rack || !IsValidRegister(modbusCsvRecord))
            {
                throw new ModbusCsvException_InvalidRackRecord(row, modbusCsvRecord.ToString());
            }
            return true;
        }

        /// <summary>
        /// Also requires IsValidChannel to find exactly one relay or measurement; it may set
        /// measurement along the way.
        /// </summary>
        private static bool ValidateChannelRecord(ModbusRegister modbusCsvRecord, int row, ref Measurement measurement,
            IStore store)
        {
            if (modbusCsvRecord.GroupLevel != (int) ModbusGroupLevel.Channel || !IsValidRegister(modbusCsvRecord) ||
                !IsValidChannel(modbusCsvRecord, row, ref measurement, store))
            {
                throw new ModbusCsvException_InvalidChannelRecord(row, modbusCsvRecord.ToString());
            }
            return true;
        }

        private static bool ValidateMeasurementRecord(ModbusRegister modbusCsvRecord, int row, ref Measurement measurement,
            IStore store)
        {
            if (modbusCsvRecord.GroupLevel != (int) ModbusGroupLevel.Measurement || !IsValidRegister(modbusCsvRecord) ||
                !IsValidMeasurement(modbusCsvRecord, row, ref measurement, store))
            {
                throw new ModbusCsvException_InvalidMeasurementRecord(row, modbusCsvRecord.ToString());
            }
            return true;
        }

        private static bool ValidateAssetRecord(ModbusRegister modbusCsvRecord, int row)
        {
            // Asset rows need no store lookup; only a non-empty asset name is required.
            if (modbusCsvRecord.GroupLevel != (int) ModbusGroupLevel.Asset || !IsValidRegister(modbusCsvRecord) ||
                modbusCsvRecord.AssetName == string.Empty)
            {
                throw new ModbusCsvException_InvalidAssetRecord(row, modbusCsvRecord.ToString());
            }
            return true;
        }

        /// <summary>
        /// Uses the same lookup as measurement rows and throws the same measurement exception type
        /// on failure.
        /// </summary>
        private static bool ValidateSystemStatusRecord(ModbusRegister modbusCsvRecord, int row,
            ref Measurement measurement,
            IStore store)
        {
            if (modbusCsvRecord.GroupLevel != (int) ModbusGroupLevel.SystemStatus || !IsValidRegister(modbusCsvRecord) ||
                !IsValidMeasurement(modbusCsvRecord, row, ref measurement, store))
            {
                throw new ModbusCsvException_InvalidMeasurementRecord(row, modbusCsvRecord.ToString());
            }
            return true;
        }

        /// <summary>
        /// A relay register is a single-bit, channel-level coil register (read or read-write) with
        /// the Normal status mask; such rows refer to a relay number instead of a measurement.
        /// </summary>
        public static bool IsRelayRegister(ModbusRegister modbusCsvRecord)
        {
            if (modbusCsvRecord.GroupLevel == (int) ModbusGroupLevel.Channel
                && modbusCsvRecord.RegisterWidth == (int) RegisterWidth.One
                && (modbusCsvRecord.RegisterType == (int) ModbusRegisterType.CoilRead
                    || modbusCsvRecord.RegisterType == (int) ModbusRegisterType.CoilReadWrite)
                && modbusCsvRecord.StatusMask == (int) DataStatus.Normal)
            {
                return true;
            }
            return false;
        }

        private static bool IsValidChannel(ModbusRegister modbusCsvRecord, int row, ref Measurement measurement,
            IStore store)
        {
            var isValidChannel = false;

            // The record's Slot is compared with the module's SlotNumber as is.
            var module = GetModule(modbusCsvRecord.Slot, store);
            if (module.IsNotNull())
            {
                if (IsRelayRegister(modbusCsvRecord))
                {
                    // For relays the record's Channel holds the relay number, which is matched
                    // against Relay.Number with no offset, unlike the channel lookup.
                    isValidChannel = GetRelay(module.Id, modbusCsvRecord.Channel, store).IsNotNull();
                }
                else
                {
                    var channel = GetChannel(module.Id, modbusCsvRecord.Channel, store);
                    if (channel.IsNotNull())
                    {
                        var measurements = GetMeasurements(channel.Id, modbusCsvRecord.MeasurementTypeId,
                            modbusCsvRecord.MeasurementIndex, store);
                        // More than one measurement with the same type and index on a channel
                        // makes the row ambiguous and throws. None leaves the result false, which
                        // the caller turns into an invalid-record exception.
                        if (measurements.Count > 1)
                        {
                            throw new ModbusCsvException_DuplicateMeasurementName(row, modbusCsvRecord.Slot,
                                modbusCsvRecord.Channel,
                                measurements[0].Name);
                        }
                        measurement = measurements.FirstOrDefault();
                        isValidChannel = measurements.Count == 1;
                    }
                }
            }

            return isValidChannel;
        }

        /// <summary>
        /// Same lookup as the non-relay channel path, without the relay case; used for measurement
        /// and system-status rows.
        /// </summary>
        private static bool IsValidMeasurement(ModbusRegister modbusCsvRecord, int row, ref Measurement measurement,
            IStore store)
        {
            var isValidMeasurement = false;

            var module = GetModule(modbusCsvRecord.Slot, store);
            if (module.IsNotNull())
            {
                var channel = GetChannel(module.Id, modbusCsvRecord.Channel, store);
                if (channel.IsNotNull())
                {
                    var measurements = GetMeasurements(channel.Id, modbusCsvRecord.MeasurementTypeId,
                        modbusCsvRecord.MeasurementIndex, store);
                    if (measurements.Count > 1)
                    {
                        throw new ModbusCsvException_DuplicateMeasurementName(row, modbusCsvRecord.Slot,
                            modbusCsvRecord.Channel,
                            measurements[0].Name);
                    }
                    measurement = measurements.FirstOrDefault();
                    isValidMeasurement = measurements.Count == 1;
                }
            }
            return isValidMeasurement;
        }

        private static Module GetModule(int slotNumber, IStore store)
        {
            // store.All is given a fresh instance to select the entity set; each call enumerates
            // it in full, and the first module in the slot wins.
            return store.All(new Module())
                .FirstOrDefault(m => m.SlotNumber == slotNumber);
        }

        private static Channel GetChannel(Guid moduleId, int channelNumber, IStore store)
        {
            return store.All(new Channel())
                .FirstOrDefault(c => c.ModuleId == moduleId && c.ChannelNumberUI == (channelNumber + 1));
        }

        private static Relay GetRelay(Guid moduleId, int relayNumber, IStore store)
        {
            return store.All(new Relay())
                .FirstOrDefault(r => r.ModuleId == moduleId && r.Number == relayNumber);
        }

        private static IList<Measurement> GetMeasurements(Guid channelId, Guid measurementTypeId, int measurementIndex,
            IStore store)
        {
            return store.All(new Measurement())
                .Where(m => m.ChannelId == channelId && m.TypeId == measurementTypeId && m.Index == measurementIndex)
                .ToList();
        }

        private static IList<Measurement> GetMeasurementByName(Guid channelId, string measurementName, IStore store)
        {
            // Matches DisplayName ignoring case and skips measurements whose Index is 99.
            return store.All(new Measurement())
                .Where(m => m.ChannelId == channelId && m.Index != 99 &&
                            String.Compare(m.DisplayName, measurementName, true) == 0)
                .ToList();
        }

        /// <summary>
        /// Looks up a measurement by display name on a slot and zero-based channel. Returns null
        /// when the module, channel or name is not found, and throws when the name matches more
        /// than one measurement.
        /// </summary>
        public static Measurement GetMeasurement(int slotId, int channelId, string measurementName, int row, IStore store)
        {
            Measurement measurement = null;
            var module = GetModule(slotId, store);
            if (module.IsNotNull())
            {
                var channel = GetChannel(module.Id, channelId, store);
                if (channel.IsNotNull())
                {
                    var measurements = GetMeasurementByName(channel.Id, measurementName, store);
                    if (measurements.Count > 1)
                    {
                        throw new ModbusCsvException_DuplicateMeasurementName(row, slotId, channelId, measurements[0].Name);
                    }
                    measurement = measurements.FirstOrDefault();
                }
            }
            return measurement;
        }

        #endregion

        #region Csv rows

        /// <summary>
        /// The row of a relay register; a null view (no active relay there) leaves the slot,
        /// relay and name blank.
        /// </summary>
        public static ModbusCsvRegister ConvertModbusRegisterToCsv(ModbusRegister register, RelayRecordView relayView)
        {
            // NewRow fills the value column from the register type; it is then overwritten here
            // with the relay-active label.
            var row = NewRow(register, RegisterDataFormat.Modbus_RelayActive);
            row.Value = StringTable.Get(ModbusImportValue.Channel_RelayActive.Name());
            if (relayView.IsNotNull())
            {
                row.SlotUI = relayView.Module.SlotNumberUI.ToString();
                row.ChannelUI = relayView.Relay.NumberUI.ToString();
                row.MeasurementName = relayView.Relay.Name;
            }
            return row;
        }

        /// <summary>
        /// The row of a measurement register; value registers carry the unit and limits of the
        /// measurement (scaled values as 16-bit integers). A null view (no active measurement
        /// there) leaves those blank.
        /// </summary>
        public static ModbusCsvRegister ConvertModbusRegisterToCsv(ModbusRegister register, MeasurementRecordView measurementView)
        {
            // Status registers are exported as data-valid flags, scaled and custom-scaled values
            // as UInt16, and every other type as Float32.
            var isStatus = register.RegisterType == (int)ModbusRegisterType.ModbusRegisterTypeStatus;
            var isScaled = register.RegisterType == (int)ModbusRegisterType.ModbusRegisterTypeScaledValue || register.RegisterType == (int)ModbusRegisterType.ModbusRegisterTypeCustomScaleValue;
            var row = NewRow(register, isStatus ? RegisterDataFormat.Modbus_DataValid : isScaled ? RegisterDataFormat.Modbus_UInt16 : RegisterDataFormat.Modbus_Float32);
            if (measurementView.IsNotNull())
            {
                row.SlotUI = measurementView.Module.SlotNumberUI.ToString();
                row.ChannelUI = measurementView.Channel.ChannelNumberUI.ToString();
                row.MeasurementName = measurementView.Measurement.Name;
                row.ChannelName = measurementView.Channel.Name;
                // Asset columns come from the train and case tag names and are blank when the
                // measurement has none.
                row.Asset1 = measurementView.Train.IsNotNull() ? measurementView.Train.TagName : string.Empty;
                row.Asset2 = measurementView.Case.IsNotNull() ? measurementView.Case.TagName : string.Empty;
                // Status registers carry no unit or limits, so those columns stay blank.
                if (!isStatus)
                {
                    row.Unit = measurementView.Measurement.Unit.DisplayName;
                    row.SubUnits = StringTable.Get(measurementView.Measurement.SubUnit.ToString());
                    row.Minimum = measurementView.Measurement.Minimum.ToString();
                    row.Maximum = measurementView.Measurement.Maximum.ToString();
                }
            }
            return row;
        }

        /// <summary>
        /// Builds the part of a CSV row shared by both overloads: slave, address without the slave,
        /// bit, and the localized group, value and data format. Every other column starts as an
        /// empty string, so unfilled columns are blank rather than null.
        /// </summary>
        private static ModbusCsvRegister NewRow(ModbusRegister register, RegisterDataFormat format)
        {
            var level = (ModbusGroupLevel)register.GroupLevel;
            // The value label comes from ModbusMapExporter, based on group level, register type,
            // severity, status mask and slot.
            var value = ModbusMapExporter.GetModbusValueFromRegisterType(level, (ModbusRegisterType)register.RegisterType, (RegisterSeverity)register.RegisterSeverity, register.StatusMask, register.Slot);
            return new ModbusCsvRegister
            {
                SlaveId = register.SlaveId.ToString(),
                AddressUI = GetModbusAddress(register).ToString(),
                BitUI = register.Bit.ToString(),
                Group = StringTable.Get(level.Name()),
                Value = StringTable.Get(value.Name()),
                SlotUI = string.Empty,
                ChannelUI = string.Empty,
                MeasurementName = string.Empty,
                ChannelName = string.Empty,
                Asset1 = string.Empty,
                Asset2 = string.Empty,
                DataFormat = StringTable.Get(format.Name()),
                Unit = string.Empty,
                SubUnits = string.Empty,
                Minimum = string.Empty,
                Maximum = string.Empty
            };
        }

        #endregion
    }
}
