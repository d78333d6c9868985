/*
 * Builds a tab-separated Modbus register map from the stored configuration and writes it to a
 * file. In custom mode each configured register is paired with its active relay or measurement and
 * converted to a row; in standard mode addresses are computed from the template groups, and each
 * item gets one row in the input block and one in the holding block. Both modes collect rows in a
 * list sorted by (address, bit) and then call WriteModbusMap, so the file is ordered by address
 * whatever order the records were read in. Each mode then posts a success or failure notice to the
 * UI and returns whether the export succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using CsvHelper;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client {
    /// <summary>
    /// Stateless exporter: every call builds a new register list, so one instance can be reused for
    /// several exports.
    /// </summary>
    public class ModbusMapExporter {
        public ModbusMapExporter() { }

        /// <summary>
        /// Chooses the custom path for a map made of explicit register records and the standard
        /// path for a map derived from template groups. With append set, rows go to the end of an
        /// existing file instead of replacing it.
        /// </summary>
        public bool Export(string fileName, bool isCustomMap, bool append = false) {
            bool result;
            if (isCustomMap) {
                result = ExportToCsvCustom(fileName, append);
            } else {
                result = ExportToCsvStandard(fileName, append);
            }
            return result;
        }

        /// <summary>
        /// Writes all sixteen display fields of one row as a single debug line. Callers log each
        /// row before adding it to the map, so a row that is later rejected as a duplicate key
        /// still appears in the log.
        /// </summary>
        private void DebugModbusRegister(ModbusCsvRegister modbusRegister) {
            Log.AtDebug(string.Format(
                "Slave Id: {0}, Address: {1}, Bit: {2}, Group: {3}, Value: {4}, Slot: {5}, Channel: {6}, Measurement Name: {7}, Channel Name: {8}, Asset 1: {9}, Asset 2: {10}, Data Format: {11}, Unit: {12}, Sub Unit: {13}, Minimum: {14}, Maximum: {15}",
                modbusRegister.SlaveId, modbusRegister.AddressUI, modbusRegister.BitUI, modbusRegister.Group,
                modbusRegister.Value, modbusRegister.SlotUI, modbusRegister.ChannelUI, modbusRegister.MeasurementName,
                modbusRegister.ChannelName, modbusRegister.Asset1, modbusRegister.Asset2, modbusRegister.DataFormat,
                modbusRegister.Unit, modbusRegister.SubUnits, modbusRegister.Minimum, modbusRegister.Maximum));
        }

        /// <summary>
        /// Exports the registers stored in the edit store, one row per register record. The rows
        /// are keyed by the slave-and-address value from ModbusMapHelper plus the register's bit.
        /// </summary>
        private bool ExportToCsvCustom(string fileName, bool append) {
            // Set inside the busy lambda and read when Log.It returns.
            bool success = true;
            // Keys compare by address first and then by bit, so two bits of one register stay
            // adjacent and in bit order.
            var RegisterMap = new SortedList<Tuple<int, int>, ModbusCsvRegister>();
            Log.It(LogAt.Debug, "Custom ModbusMap Export", () => {
                UI.Busy(() => {
                    try {
                        // The edit store is used for all three queries, so the export reflects the
                        // configuration being edited.
                        var editStore = (IStoreQuery)Helpers.All.AllStores[Stores.Edit];
                        List<ModbusRegister> modbusRegisters = editStore.All(new ModbusRegister()).ToList();
                        IEnumerable<MeasurementRecordView> allMeasurements = editStore.All(new MeasurementRecordView { AddTags = true });
                        // Only active measurements on physical channels can be matched. A register
                        // whose measurement is inactive or virtual is still exported, with no
                        // matching view.
                        List<MeasurementRecordView> measurements = allMeasurements
                            .Where(m => m.Measurement.IsActive && !m.Channel.IsVirtual)
                            .ToList();
                        // Inactive relays are left out here, so a relay register pointing at one
                        // gets no matching view.
                        List<RelayRecordView> relays = editStore.All(new RelayRecordView())
                            .Where(r => r.Relay.IsActive)
                            .ToList();

                        foreach (ModbusRegister modbusRegisterRaw in modbusRegisters) {
                            ModbusCsvRegister csvRegister;
                            // Each register is classified first, because relay and measurement
                            // registers are matched to their views on different keys.
                            if (ModbusMapHelper.IsRelayRegister(modbusRegisterRaw)) {
                                // A relay is identified by slot and relay number alone. The first
                                // match wins, and the result is null when none matches.
                                RelayRecordView relayView = relays.FirstOrDefault(rv =>
                                    rv.Module.SlotNumber == modbusRegisterRaw.Slot &&
                                    rv.Relay.Number == modbusRegisterRaw.Channel);
                                csvRegister = ModbusMapHelper.ConvertModbusRegisterToCsv(modbusRegisterRaw, relayView);
                            } else {
                                // A measurement needs four keys to match: slot, channel,
                                // measurement index and measurement type, since one channel
                                // carries several measurements. The result is null when none
                                // matches.
                                MeasurementRecordView measurementView = measurements.FirstOrDefault(mv =>
                                    mv.Module.SlotNumber == modbusRegisterRaw.Slot &&
                                    mv.Channel.Number == modbusRegisterRaw.Channel &&
                                    mv.Measurement.Index == modbusRegisterRaw.MeasurementIndex &&
                                    mv.Measurement.TypeId == modbusRegisterRaw.MeasurementTypeId);
                                csvRegister = ModbusMapHelper.ConvertModbusRegisterToCsv(modbusRegisterRaw, measurementView);
                            }
                            DebugModbusRegister(csvRegister);
                            // SortedList.Add throws on a key that is already present. There is no
                            // per-register try here, so one duplicate slave/address/bit ends the
                            // loop, the outer catch clears success, and nothing is written.
                            RegisterMap.Add(new Tuple<int, int>(ModbusMapHelper.GetModbusSlaveAndAddress(modbusRegisterRaw), modbusRegisterRaw.Bit), csvRegister);
                        }
                    } catch (Exception ex) {
                        // A failure during collection marks the whole export as failed, which also
                        // stops the write below.
                        success = false;
                        ex.Log("Exception exporting Custom ModbusMap");
                    }

                    // The file is written only when the loop finished without an exception, so a
                    // partial map is never exported.
                    success = success && WriteModbusMap(fileName, append, RegisterMap, true);
                    if (success) {
                        // The notice goes through UI.Update at normal dispatcher priority rather
                        // than being set directly from inside the busy operation.
                        UI.Update(() => {
                            UI.Notifier.Notify = StringTable.Get("ModbusExportSuccess");
                        }, "", DispatcherPriority.Normal);
                        return;
                    }
                    // Only reached when the loop or the write failed. The successful path returns
                    // above after posting its own notice.
                    UI.Update(() => {
                        UI.Notifier.Notify = StringTable.Get("ModbusExportFailed");
                    }, "", DispatcherPriority.Normal);
                }, true);
            });
            return success;
        }

        /// <summary>
        /// Writes the rows in key order with the ModbusCsvRegisterWriteMap column layout. Any
        /// failure is caught and logged, and the method then returns false instead of throwing.
        /// </summary>
        private static bool WriteModbusMap(string fileName, bool append, SortedList<Tuple<int, int>, ModbusCsvRegister> RegisterMap, bool isCustom) {
            bool result = true;
            try {
                // Encoding.Unicode writes UTF-16 little-endian text. With append false an existing
                // file is replaced; with append true the rows are added after its current content.
                using (var streamWriter = new StreamWriter(fileName, append, Encoding.Unicode)) {
                    var csvWriter = new CsvWriter(streamWriter);
                    csvWriter.Configuration.RegisterClassMap<ModbusCsvRegisterWriteMap>();
                    // The header row is written on every call, appends included, so each appended
                    // export begins with its own header line.
                    csvWriter.Configuration.HasHeaderRecord = true;
                    csvWriter.Configuration.Delimiter = "\t";
                    // Quoting is turned off, so every field is written verbatim between tab
                    // delimiters.
                    csvWriter.Configuration.ShouldQuote = (field, context) => false;
                    // Enumerating Values of the SortedList yields the rows in ascending (address,
                    // bit) order.
                    csvWriter.WriteRecords<ModbusCsvRegister>(RegisterMap.Values);
                }
            } catch (Exception ex) {
                result = false;
                ex.Log(string.Format("Exception exporting Custom ModbusMap to file: {0}", fileName));
            }
            return result;
        }

        /// <summary>
        /// Derives the map from the Modbus groups in the template store, applied to the active,
        /// physical measurements and active relays in the edit store. Each generated item is added
        /// twice: once at inputBase + address and once at holdingBase + address.
        /// </summary>
        private bool ExportToCsvStandard(string fileName, bool append) {
            bool success = true;
            var RegisterMap = new SortedList<Tuple<int, int>, ModbusCsvRegister>();
            Log.It(LogAt.Debug, "Standard ModbusMap Export", () => {
                UI.Busy(() => {
                    try {
                        var templateStore = (IStoreQuery)Helpers.All.AllStores[Stores.Templates];
                        var editStore = (IStoreQuery)Helpers.All.AllStores[Stores.Edit];
                        // Null group records are dropped, so every group below can be read without
                        // null checks.
                        List<ModbusGroup> modbusGroups = templateStore.All(new ModbusGroup())
                            .Where(r => r != null)
                            .ToList();
                        // Slave id, bit text and bit key are fixed at "1" and 1 for every standard
                        // row, so two standard rows can only differ in key by their address.
                        int address = 0;
                        int inputBase = 0;
                        int holdingBase = 0;
                        string slaveId = "1";
                        string bitNumber = "1";
                        int bitKey = 1;
                        IEnumerable<MeasurementRecordView> allMeasurements = editStore.All(new MeasurementRecordView { AddTags = true });
                        List<MeasurementRecordView> measurements = allMeasurements
                            .Where(m => m.Measurement.IsActive && !m.Channel.IsVirtual)
                            .ToList();
                        List<RelayRecordView> relays = editStore.All(new RelayRecordView())
                            .Where(r => r.Relay.IsActive)
                            .ToList();

                        foreach (ModbusGroup modbusGroup in modbusGroups) {
                            // Bit-wide groups map to 0 (input) and 100000 (holding); all other
                            // groups map to 300000 and 400000. For example, offset 5 in a
                            // non-bit-wide group gives rows at 300005 and 400005.
                            if (modbusGroup.IsBitWide) {
                                inputBase = 0;
                                holdingBase = 100000;
                            } else {
                                inputBase = 300000;
                                holdingBase = 400000;
                            }

                            // Measurement and Channel groups share one branch. A group whose level
                            // matches none of these cases adds no rows.
                            switch (modbusGroup.ModbusGroupLevel) {
                                case ModbusGroupLevel.Measurement:
                                case ModbusGroupLevel.Channel:
                                    // Relay rows come only from groups whose data format is
                                    // RelayActive. Execution then continues into the measurement
                                    // filter below, so such a group can also add measurement rows.
                                    if (modbusGroup.RegisterDataFormat == RegisterDataFormat.Modbus_RelayActive) {
                                        foreach (RelayRecordView relayView in relays) {
                                            // Slot numbers count from 3, with 6 addresses per
                                            // slot, and the relay number is scaled by the register
                                            // width. Example: offset 10, slot 4, relay number 2
                                            // and width 1 give 10 + 6 + 2 = 18.
                                            address = modbusGroup.Offset + (relayView.Module.SlotNumberUI - 3) * 6 + relayView.Relay.Number * (int)modbusGroup.RegisterWidth;
                                            try {
                                                // The value label depends only on the group's
                                                // settings, not on the relay.
                                                ModbusImportValue relayValue = GetModbusValueFromRegisterType(modbusGroup.ModbusGroupLevel, modbusGroup.RegisterType, modbusGroup.RegisterSeverity, modbusGroup.Mask, relayView.Module.SlotNumberUI);
                                                var relayRegister = new ModbusCsvRegister {
                                                    SlaveId = slaveId,
                                                    AddressUI = (inputBase + address).ToString(),
                                                    BitUI = bitNumber,
                                                    Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                                    Value = StringTable.Get(relayValue.Name()),
                                                    SlotUI = relayView.Module.SlotNumberUI.ToString(),
                                                    ChannelUI = relayView.Relay.NumberUI.ToString(),
                                                    MeasurementName = relayView.Relay.Name,
                                                    ChannelName = string.Empty,
                                                    Asset1 = string.Empty,
                                                    Asset2 = string.Empty,
                                                    DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                                    Unit = string.Empty,
                                                    SubUnits = string.Empty,
                                                    Minimum = string.Empty,
                                                    Maximum = string.Empty
                                                };
                                                DebugModbusRegister(relayRegister);
                                                // The input and holding rows are added one after the
                                                // other. If the holding Add throws on a duplicate,
                                                // the catch below logs the error and the input row
                                                // already added stays in the map without its pair.
                                                RegisterMap.Add(new Tuple<int, int>(inputBase + address, bitKey), relayRegister);
                                                relayRegister = new ModbusCsvRegister {
                                                    SlaveId = slaveId,
                                                    AddressUI = (holdingBase + address).ToString(),
                                                    BitUI = bitNumber,
                                                    Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                                    Value = StringTable.Get(relayValue.Name()),
                                                    SlotUI = relayView.Module.SlotNumberUI.ToString(),
                                                    ChannelUI = relayView.Relay.NumberUI.ToString(),
                                                    MeasurementName = relayView.Relay.Name,
                                                    ChannelName = string.Empty,
                                                    Asset1 = string.Empty,
                                                    Asset2 = string.Empty,
                                                    DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                                    Unit = string.Empty,
                                                    SubUnits = string.Empty,
                                                    Minimum = string.Empty,
                                                    Maximum = string.Empty
                                                };
                                                DebugModbusRegister(relayRegister);
                                                RegisterMap.Add(new Tuple<int, int>(holdingBase + address, bitKey), relayRegister);
                                            } catch (Exception ex) {
                                                // A failure for one relay is logged and that relay
                                                // is skipped; the remaining relays and groups are
                                                // still exported.
                                                ex.Log(string.Format("Exception exporting ModbusMap\n\tModbusGroup: {0}\n\tMeasurement:{1}\n", modbusGroup.DisplayName, relayView.Relay.Name));
                                            }
                                        }
                                    }

                                    // A measurement belongs to the group when its type is listed
                                    // in the group and its index equals the group's index.
                                    List<MeasurementRecordView> groupMeasurements = measurements
                                        .Where(r => modbusGroup.MeasurementTypes.Contains(r.Measurement.TypeId) && modbusGroup.MeasurementIndex == r.Measurement.Index)
                                        .ToList();
                                    foreach (MeasurementRecordView measurementView in groupMeasurements) {
                                        // Unlike the relay formula, the whole slot-and-channel
                                        // position is scaled by the width, and channels count from
                                        // 1. Example: offset 0, slot 4, channel 2, width 2 give (6
                                        // + 1) * 2 = 14.
                                        address = modbusGroup.Offset + ((measurementView.Module.SlotNumberUI - 3) * 6 + (measurementView.Channel.ChannelNumberUI - 1)) * (int)modbusGroup.RegisterWidth;
                                        try {
                                            ModbusImportValue measurementValue = GetModbusValueFromRegisterType(modbusGroup.ModbusGroupLevel, modbusGroup.RegisterType, modbusGroup.RegisterSeverity, modbusGroup.Mask, measurementView.Module.SlotNumberUI);
                                            bool isActive = true;
                                            // Setpoint groups export only the measurements whose
                                            // matching setpoint is enabled. Every other register
                                            // type is exported unconditionally.
                                            if (modbusGroup.RegisterType == ModbusRegisterType.ModbusRegisterTypeSetpointOver || modbusGroup.RegisterType == ModbusRegisterType.ModbusRegisterTypeSetpointUnder) {
                                                isActive = IsSetpointActive(modbusGroup.RegisterType, measurementValue, measurementView);
                                            }
                                            if (isActive) {
                                                // Status rows show the bit number and leave unit,
                                                // sub-unit and range blank. Value rows carry the
                                                // measurement's unit and range instead.
                                                bool isStatus = modbusGroup.RegisterType == ModbusRegisterType.ModbusRegisterTypeStatus;
                                                var measurementRegister = new ModbusCsvRegister {
                                                    SlaveId = slaveId,
                                                    AddressUI = (inputBase + address).ToString(),
                                                    BitUI = isStatus ? bitNumber : "",
                                                    Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                                    Value = StringTable.Get(measurementValue.Name()),
                                                    SlotUI = measurementView.Module.SlotNumberUI.ToString(),
                                                    ChannelUI = measurementView.Channel.ChannelNumberUI.ToString(),
                                                    MeasurementName = measurementView.Measurement.Name,
                                                    ChannelName = measurementView.Channel.Name,
                                                    Asset1 = measurementView.Train.IsNotNull() ? measurementView.Train.TagName : string.Empty,
                                                    Asset2 = measurementView.Case.IsNotNull() ? measurementView.Case.TagName : string.Empty,
                                                    DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                                    Unit = isStatus ? "" : measurementView.Measurement.Unit.DisplayName,
                                                    SubUnits = isStatus ? "" : StringTable.Get(measurementView.Measurement.SubUnit.ToString()),
                                                    Minimum = isStatus ? "" : measurementView.Measurement.Minimum.ToString(),
                                                    Maximum = isStatus ? "" : measurementView.Measurement.Maximum.ToString()
                                                };
                                                DebugModbusRegister(measurementRegister);
                                                // Rows that land on the same address, for example
                                                // from two groups whose ranges overlap, throw here.
                                                // The first group to claim an address keeps it.
                                                RegisterMap.Add(new Tuple<int, int>(inputBase + address, bitKey), measurementRegister);
                                                measurementRegister = new ModbusCsvRegister {
                                                    SlaveId = slaveId,
                                                    AddressUI = (holdingBase + address).ToString(),
                                                    BitUI = isStatus ? bitNumber : "",
                                                    Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                                    Value = StringTable.Get(measurementValue.Name()),
                                                    SlotUI = measurementView.Module.SlotNumberUI.ToString(),
                                                    ChannelUI = measurementView.Channel.ChannelNumberUI.ToString(),
                                                    MeasurementName = measurementView.Measurement.Name,
                                                    ChannelName = measurementView.Channel.Name,
                                                    Asset1 = measurementView.Train.IsNotNull() ? measurementView.Train.TagName : string.Empty,
                                                    Asset2 = measurementView.Case.IsNotNull() ? measurementView.Case.TagName : string.Empty,
                                                    DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                                    Unit = isStatus ? "" : measurementView.Measurement.Unit.DisplayName,
                                                    SubUnits = isStatus ? "" : StringTable.Get(measurementView.Measurement.SubUnit.ToString()),
                                                    Minimum = isStatus ? "" : measurementView.Measurement.Minimum.ToString(),
                                                    Maximum = isStatus ? "" : measurementView.Measurement.Maximum.ToString()
                                                };
                                                DebugModbusRegister(measurementRegister);
                                                RegisterMap.Add(new Tuple<int, int>(holdingBase + address, bitKey), measurementRegister);
                                            }
                                        } catch (Exception ex) {
                                            // A failure for one measurement is logged and that
                                            // measurement is skipped, so the export continues.
                                            ex.Log(string.Format("Exception exporting ModbusMap\n\tModbusGroup: {0}\n\tMeasurement:{1}\n", modbusGroup.DisplayName, measurementView.Measurement.Name));
                                        }
                                    }
                                    break;

                                case ModbusGroupLevel.Rack:
                                    // A rack group produces one input/holding pair at its offset,
                                    // with no slot, channel or measurement columns.
                                    try {
                                        address = modbusGroup.Offset;
                                        // The value is chosen from the group's register type and
                                        // status mask alone.
                                        ModbusImportValue rackValue = GetModbusValueFromRegisterType(modbusGroup.ModbusGroupLevel, modbusGroup.RegisterType, modbusGroup.RegisterSeverity, modbusGroup.Mask, modbusGroup.MeasurementIndex + 1);
                                        bool isStatus = modbusGroup.RegisterType == ModbusRegisterType.ModbusRegisterTypeStatus;
                                        var rackRegister = new ModbusCsvRegister {
                                            SlaveId = slaveId,
                                            AddressUI = (inputBase + address).ToString(),
                                            BitUI = isStatus ? bitNumber : "",
                                            Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                            Value = StringTable.Get(rackValue.Name()),
                                            SlotUI = string.Empty,
                                            ChannelUI = string.Empty,
                                            MeasurementName = string.Empty,
                                            ChannelName = string.Empty,
                                            Asset1 = string.Empty,
                                            Asset2 = string.Empty,
                                            DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                            Unit = string.Empty,
                                            SubUnits = string.Empty,
                                            Minimum = string.Empty,
                                            Maximum = string.Empty
                                        };
                                        DebugModbusRegister(rackRegister);
                                        RegisterMap.Add(new Tuple<int, int>(inputBase + address, bitKey), rackRegister);
                                        rackRegister = new ModbusCsvRegister {
                                            SlaveId = slaveId,
                                            AddressUI = (holdingBase + address).ToString(),
                                            BitUI = isStatus ? bitNumber : "",
                                            Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                            Value = StringTable.Get(rackValue.Name()),
                                            SlotUI = string.Empty,
                                            ChannelUI = string.Empty,
                                            MeasurementName = string.Empty,
                                            ChannelName = string.Empty,
                                            Asset1 = string.Empty,
                                            Asset2 = string.Empty,
                                            DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                            Unit = string.Empty,
                                            SubUnits = string.Empty,
                                            Minimum = string.Empty,
                                            Maximum = string.Empty
                                        };
                                        DebugModbusRegister(rackRegister);
                                        RegisterMap.Add(new Tuple<int, int>(holdingBase + address, bitKey), rackRegister);
                                    } catch (Exception ex) {
                                        ex.Log(string.Format("Exception exporting ModbusMap\n\tModbusGroup: {0}\n", modbusGroup.Name));
                                    }
                                    break;

                                case ModbusGroupLevel.SystemStatus:
                                    List<MeasurementRecordView> statusMeasurements = measurements
                                        .Where(r => modbusGroup.MeasurementTypes.Contains(r.Measurement.TypeId) && modbusGroup.MeasurementIndex == r.Measurement.Index)
                                        .ToList();
                                    foreach (MeasurementRecordView statusView in statusMeasurements) {
                                        try {
                                            // One address per slot, counting from slot 2. Example:
                                            // offset 20 and slot 3 give 21. Two matching
                                            // measurements in the same slot share that address, so
                                            // the second one is rejected by Add and logged.
                                            address = modbusGroup.Offset + (statusView.Module.SlotNumberUI - 2);
                                            ModbusImportValue statusValue = GetModbusValueFromRegisterType(modbusGroup.ModbusGroupLevel, modbusGroup.RegisterType, modbusGroup.RegisterSeverity, modbusGroup.Mask, modbusGroup.MeasurementIndex + 1);
                                            bool isStatus = modbusGroup.RegisterType == ModbusRegisterType.ModbusRegisterTypeStatus;
                                            var statusRegister = new ModbusCsvRegister {
                                                SlaveId = slaveId,
                                                AddressUI = (inputBase + address).ToString(),
                                                BitUI = isStatus ? bitNumber : "",
                                                Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                                Value = StringTable.Get(statusValue.Name()),
                                                SlotUI = statusView.Module.SlotNumberUI.ToString(),
                                                ChannelUI = statusView.Channel.ChannelNumberUI.ToString(),
                                                MeasurementName = statusView.Measurement.Name,
                                                ChannelName = statusView.Channel.Name,
                                                Asset1 = string.Empty,
                                                Asset2 = string.Empty,
                                                DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                                Unit = string.Empty,
                                                SubUnits = string.Empty,
                                                Minimum = string.Empty,
                                                Maximum = string.Empty
                                            };
                                            DebugModbusRegister(statusRegister);
                                            RegisterMap.Add(new Tuple<int, int>(inputBase + address, bitKey), statusRegister);
                                            statusRegister = new ModbusCsvRegister {
                                                SlaveId = slaveId,
                                                AddressUI = (holdingBase + address).ToString(),
                                                BitUI = isStatus ? bitNumber : "",
                                                Group = StringTable.Get(modbusGroup.ModbusGroupLevel.Name()),
                                                Value = StringTable.Get(statusValue.Name()),
                                                SlotUI = statusView.Module.SlotNumberUI.ToString(),
                                                ChannelUI = statusView.Channel.ChannelNumberUI.ToString(),
                                                MeasurementName = statusView.Measurement.Name,
                                                ChannelName = statusView.Channel.Name,
                                                Asset1 = string.Empty,
                                                Asset2 = string.Empty,
                                                DataFormat = StringTable.Get(modbusGroup.RegisterDataFormat.Name()),
                                                Unit = string.Empty,
                                                SubUnits = string.Empty,
                                                Minimum = string.Empty,
                                                Maximum = string.Empty
                                            };
                                            DebugModbusRegister(statusRegister);
                                            RegisterMap.Add(new Tuple<int, int>(holdingBase + address, bitKey), statusRegister);
                                        } catch (Exception ex) {
                                            ex.Log(string.Format("Exception exporting ModbusMap\n\tModbusGroup: {0}\n", modbusGroup.Name));
                                        }
                                    }
                                    break;
                            }
                        }
                    } catch (Exception ex) {
                        success = false;
                        ex.Log("Exception exporting ModbusMap");
                    }

                    // The write's result replaces success, so the file is written with whatever
                    // rows were collected even when the loop above threw.
                    success = WriteModbusMap(fileName, append, RegisterMap, false);
                    if (success) {
                        UI.Update(() => {
                            UI.Notifier.Notify = StringTable.Get("ModbusExportSuccess");
                        }, "", DispatcherPriority.Normal);
                        return;
                    }
                    UI.Update(() => {
                        UI.Notifier.Notify = StringTable.Get("ModbusExportFailed");
                    }, "", DispatcherPriority.Normal);
                }, true);
            });
            return success;
        }

        /// <summary>
        /// Maps a group's level, register type, severity and status mask to the ModbusImportValue
        /// shown in the Value column. Flags are tested in a fixed order and the first match wins,
        /// so a mask with several bits set is labelled by its highest-priority flag. Any
        /// combination that is not handled returns Modbus_Undefined.
        /// </summary>
        internal static ModbusImportValue GetModbusValueFromRegisterType(ModbusGroupLevel modbusGroupLevel, ModbusRegisterType modbusRegisterType, RegisterSeverity severity, int statusMask, int slotNumberUI) {
            ModbusImportValue value = ModbusImportValue.Modbus_Undefined;
            uint mask = (uint)statusMask;
            switch (modbusGroupLevel) {
                case ModbusGroupLevel.Rack:
                    switch (modbusRegisterType) {
                        // The system-time register is labelled regardless of the mask.
                        case ModbusRegisterType.ModbusRegisterTypeSystemTime:
                            value = ModbusImportValue.Rack_SystemTime;
                            break;
                        case ModbusRegisterType.ModbusRegisterTypeStatus:
                            // Rack status priority runs trip multiply, inhibited, fault, power 1,
                            // power 2, special alarm inhibit, then the SD card states, then the
                            // ComExpress failure.
                            if (mask.HasFlag(DataStatusTwo.IsTripMultiplied)) {
                                value = ModbusImportValue.Rack_TripMultiply;
                            } else if (mask.HasFlag(DataStatusTwo.IsRackInhibited)) {
                                value = ModbusImportValue.Rack_Inhibited;
                            } else if (mask.HasFlag(DataStatusTwo.IsGeneralFault)) {
                                value = ModbusImportValue.Rack_Fault;
                            } else if (mask.HasFlag(DataStatusTwo.IsPowerOne)) {
                                value = ModbusImportValue.Rack_Power1;
                            } else if (mask.HasFlag(DataStatusTwo.IsPowerTwo)) {
                                value = ModbusImportValue.Rack_Power2;
                            } else if (mask.HasFlag(DataStatusTwo.SpecialAlarmInhibitContact)) {
                                value = ModbusImportValue.Rack_SpecialAlarmInhibit;
                            } else if (mask.HasFlag(DataStatusTwo.SDCardPresent)) {
                                value = ModbusImportValue.Rack_SDCardPresent;
                            } else if (mask.HasFlag(DataStatusTwo.SDCardLocked)) {
                                value = ModbusImportValue.Rack_SDCardLocked;
                            } else if (mask.HasFlag(DataStatusTwo.SDCardFailed)) {
                                value = ModbusImportValue.Rack_SDCardFailed;
                            } else if (mask.HasFlag(DataStatusTwo.SDCardBusy)) {
                                value = ModbusImportValue.Rack_SDCardBusy;
                            } else if (mask.HasFlag(DataStatusTwo.SDCardOverwriting)) {
                                value = ModbusImportValue.Rack_SDCardFull;
                            } else if (mask.HasFlag(DataStatusTwo.ComExpressFailure)) {
                                value = ModbusImportValue.Rack_ComExpressFailure;
                            } else if (statusMask == 0) {
                                value = ModbusImportValue.Rack_Reset;
                            }
                            break;
                    }
                    break;

                case ModbusGroupLevel.SystemStatus:
                    // For system status groups, only status registers get a label. A data link
                    // fault takes precedence over overrange.
                    if (modbusRegisterType == ModbusRegisterType.ModbusRegisterTypeStatus) {
                        if (mask.HasFlag(DataStatus.DataLinkFault)) {
                            value = ModbusImportValue.SystemStatus_DataLinkFault;
                        } else if (mask.HasFlag(DataStatus.Overrange)) {
                            value = ModbusImportValue.SystemStatus_Full;
                        }
                    }
                    break;

                case ModbusGroupLevel.Channel:
                    if (modbusRegisterType == ModbusRegisterType.ModbusRegisterTypeStatus) {
                        // Channel status runs from NotOK, through alert, danger, bypass and trip
                        // multiply, to valid.
                        if (mask.HasFlag(DataStatus.NotOK)) {
                            value = ModbusImportValue.Channel_NotOK;
                        } else if (mask.HasFlag(DataStatus.DataStatusChannelAlert)) {
                            value = ModbusImportValue.Channel_Alert;
                        } else if (mask.HasFlag(DataStatus.DataStatusChannelDanger)) {
                            value = ModbusImportValue.Channel_Danger;
                        } else if (mask.HasFlag(DataStatus.Bypass)) {
                            value = ModbusImportValue.Channel_Bypass;
                        } else if (mask.HasFlag(DataStatus.DataStatusTripMultiply)) {
                            value = ModbusImportValue.Channel_TripMultiply;
                        } else if (mask.HasFlag(DataStatus.Valid)) {
                            value = ModbusImportValue.Channel_Valid;
                        } else if (statusMask == 1) {
                            value = ModbusImportValue.Channel_RelayActive;
                        }
                    }
                    break;

                case ModbusGroupLevel.Measurement:
                    switch (modbusRegisterType) {
                        case ModbusRegisterType.ModbusRegisterTypeStatus:
                            // For measurement status, Valid is checked before alert and danger, so
                            // a mask carrying both Valid and an alarm flag is labelled Valid.
                            if (mask.HasFlag(DataStatus.Valid)) {
                                value = ModbusImportValue.Measurement_Valid;
                            } else if (mask.HasFlag(DataStatus.MeasurementStatusAlert)) {
                                value = ModbusImportValue.Measurement_Alert;
                            } else if (mask.HasFlag(DataStatus.MeasurementStatusDanger)) {
                                value = ModbusImportValue.Measurement_Danger;
                            }
                            break;
                        case ModbusRegisterType.ModbusRegisterTypeValue:
                            value = ModbusImportValue.Measurement_CurrentValue;
                            break;
                        case ModbusRegisterType.ModbusRegisterTypeScaledValue:
                        // Scaled and custom-scaled registers both carry the same UInt16 scaled
                        // value label.
                        case ModbusRegisterType.ModbusRegisterTypeCustomScaleValue:
                            value = ModbusImportValue.Measurement_ScaledValueUInt16;
                            break;
                        case ModbusRegisterType.ModbusRegisterTypeSetpointOver:
                            // Only alert and danger severities get a setpoint label. Any other
                            // severity leaves Modbus_Undefined.
                            switch (severity) {
                                case RegisterSeverity.AlertSeverity:
                                    value = ModbusImportValue.Measurement_AlertOverSetpoint;
                                    break;
                                case RegisterSeverity.DangerSeverity:
                                    value = ModbusImportValue.Measurement_DangerOverSetpoint;
                                    break;
                            }
                            break;
                        case ModbusRegisterType.ModbusRegisterTypeSetpointUnder:
                            switch (severity) {
                                case RegisterSeverity.AlertSeverity:
                                    value = ModbusImportValue.Measurement_AlertUnderSetpoint;
                                    break;
                                case RegisterSeverity.DangerSeverity:
                                    value = ModbusImportValue.Measurement_DangerUnderSetpoint;
                                    break;
                            }
                            break;
                    }
                    break;
            }
            return value;
        }

        /// <summary>
        /// Returns true only when the label matches the register's direction and the corresponding
        /// alert or danger setpoint is enabled on the measurement. An Undefined label, or a label
        /// for the opposite direction, gives false, so no row is exported.
        /// </summary>
        private bool IsSetpointActive(ModbusRegisterType registerType, ModbusImportValue importValue, MeasurementRecordView recordView) {
            bool isActive = false;
            if (registerType == ModbusRegisterType.ModbusRegisterTypeSetpointOver) {
                switch (importValue) {
                    case ModbusImportValue.Measurement_AlertOverSetpoint:
                        isActive = recordView.Alert.OverValueEnabled;
                        break;
                    case ModbusImportValue.Measurement_DangerOverSetpoint:
                        isActive = recordView.Danger.OverValueEnabled;
                        break;
                }
            } else if (registerType == ModbusRegisterType.ModbusRegisterTypeSetpointUnder) {
                switch (importValue) {
                    case ModbusImportValue.Measurement_AlertUnderSetpoint:
                        isActive = recordView.Alert.UnderValueEnabled;
                        break;
                    case ModbusImportValue.Measurement_DangerUnderSetpoint:
                        isActive = recordView.Danger.UnderValueEnabled;
                        break;
                }
            }
            return isActive;
        }
    }
}
