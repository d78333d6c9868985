using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client {
    /// <summary>
    /// Translates between stored Modbus registers and the rows of a Modbus map file.
    /// </summary>
    public static class ModbusMapImporter {
        /// <summary>
        /// Modbus numbering puts each block at a multiple of 100000 (0xxxxx coils, 1xxxxx discrete
        /// inputs, 3xxxxx input registers, 4xxxxx holding registers).
        /// </summary>
        private const int BlockSize = 100000;

        /// <summary>
        /// A relay register is a channel-level status register whose mask is the relay-active
        /// bit (1).
        /// </summary>
        public static bool IsRelayRegister(ModbusRegister register) {
            return register.GroupLevel == (int)ModbusGroupLevel.Channel &&
                   register.RegisterType == (int)ModbusRegisterType.ModbusRegisterTypeStatus &&
                   register.StatusMask == 1;
        }

        /// <summary>
        /// The register's address in Modbus numbering, with the slave id above it, so registers of
        /// different slaves never share a key. Example: slave 2, holding block, offset 14 gives
        /// 2400014.
        /// </summary>
        public static int GetModbusSlaveAndAddress(ModbusRegister register) {
            return register.SlaveId * 10 * BlockSize + Address(register);
        }

        /// <summary>
        /// The row of a relay register; a null view (no active relay there) leaves the slot,
        /// relay and name blank.
        /// </summary>
        public static ModbusCsvRegister ConvertModbusRegisterToCsv(ModbusRegister register, RelayRecordView relayView) {
            var row = NewRow(register, RegisterDataFormat.Modbus_RelayActive);
            if (relayView.IsNotNull()) {
                row.SlotUI = relayView.Module.SlotNumberUI.ToString();
                row.ChannelUI = relayView.Relay.NumberUI.ToString();
                row.MeasurementName = relayView.Relay.Name;
            }
            return row;
        }

        /// <summary>
        /// The row of a measurement register; value registers carry the unit and limits of the
        /// measurement. A null view (no active measurement there) leaves those blank.
        /// </summary>
        public static ModbusCsvRegister ConvertModbusRegisterToCsv(ModbusRegister register, MeasurementRecordView measurementView) {
            var isStatus = register.RegisterType == (int)ModbusRegisterType.ModbusRegisterTypeStatus;
            var row = NewRow(register, isStatus ? RegisterDataFormat.Modbus_DataValid : RegisterDataFormat.Modbus_Float32);
            if (measurementView.IsNotNull()) {
                row.SlotUI = measurementView.Module.SlotNumberUI.ToString();
                row.ChannelUI = measurementView.Channel.ChannelNumberUI.ToString();
                row.MeasurementName = measurementView.Measurement.Name;
                row.ChannelName = measurementView.Channel.Name;
                row.Asset1 = measurementView.Train.IsNotNull() ? measurementView.Train.TagName : string.Empty;
                row.Asset2 = measurementView.Case.IsNotNull() ? measurementView.Case.TagName : string.Empty;
                if (!isStatus) {
                    row.Unit = measurementView.Measurement.Unit.DisplayName;
                    row.SubUnits = StringTable.Get(measurementView.Measurement.SubUnit.ToString());
                    row.Minimum = measurementView.Measurement.Minimum.ToString();
                    row.Maximum = measurementView.Measurement.Maximum.ToString();
                }
            }
            return row;
        }

        private static int Address(ModbusRegister register) {
            return register.ModbusBlock * BlockSize + register.AddressOffset;
        }

        private static ModbusCsvRegister NewRow(ModbusRegister register, RegisterDataFormat format) {
            var level = (ModbusGroupLevel)register.GroupLevel;
            var value = ModbusMapExporter.GetModbusValueFromRegisterType(level, (ModbusRegisterType)register.RegisterType, (RegisterSeverity)register.RegisterSeverity, register.StatusMask, register.Slot);
            return new ModbusCsvRegister {
                SlaveId = register.SlaveId.ToString(),
                AddressUI = Address(register).ToString(),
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
    }
}
