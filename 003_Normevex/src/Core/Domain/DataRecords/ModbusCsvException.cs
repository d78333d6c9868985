/*
 * Defines the exceptions raised for bad rows in a Modbus CSV import, each of which turns row
 * details into message text. Every subclass builds its message in its constructor through
 * FormatExceptionMessage. The format string is either a protected key passed through
 * TranslateGeneratedString or written inline in English. Arguments are converted to strings first,
 * and their order must match the placeholders of the format they fill.
 */
namespace Normevex.Core.Domain.DataRecords {
    using Normevex.Core.Client;
    using Normevex.Core.Extensions;
    using System;
    using static Normevex.Core.Extensions.CoreExtensions;

    public class ModbusCsvException : Exception {
        /// <summary>
        /// These constants are keys, not message text. Subclasses pass them through
        /// TranslateGeneratedString and use the result as the format string, so each key's format
        /// needs as many placeholders as its subclass supplies.
        /// </summary>
        protected const string ModbusError_InvalidRackRecord = "ModbusError_InvalidRackRecord";
        protected const string ModbusError_InvalidChannelRecord = "ModbusError_InvalidChannelRecord";
        protected const string ModbusError_InvalidMeasurementRecord = "ModbusError_InvalidMeasurementRecord";
        protected const string ModbusError_ParsingFailure = "ModbusError_ParsingFailure";
        protected const string ModbusError_InvalidAddress = "ModbusError_InvalidAddress";
        protected const string ModbusError_OverlappingAddress = "ModbusError_OverlappingAddress";
        protected const string ModbusError_IncorrectModbusBlockAssignment = "ModbusError_IncorrectModbusBlockAssignment";
        protected const string ModbusError_IncorrectBitAssignment = "ModbusError_IncorrectBitAssignment";


        public ModbusCsvException(string message) : base(message) {}
        /// <summary>
        /// The string array goes straight through as string.Format's argument array, so args[0]
        /// fills {0}, args[1] fills {1} and so on. A format that names a placeholder beyond the
        /// supplied arguments throws FormatException while the exception is still being built.
        /// </summary>
        public static string FormatExceptionMessage(string format, params string[] args)  { return string.Format(format, args); }
    }

    public class ModbusCsvException_ParsingFailure : ModbusCsvException {
        /// <summary>
        /// Only the inner exception's Message is kept, as the third argument, and a null ex yields
        /// an empty string there. The ex object itself is not set as InnerException.
        /// </summary>
        public ModbusCsvException_ParsingFailure(int row, string filename, Exception ex) : base(FormatExceptionMessage(ModbusError_ParsingFailure.TranslateGeneratedString(), row.ToString(), filename, ex.IsNotNull() ? ex.Message : string.Empty)) { }
    }

    public class ModbusCsvException_InvalidRecord : ModbusCsvException {
        /// <summary>
        /// Uses an inline English format instead of a key, as the asset record and duplicate-name
        /// exceptions below also do.
        /// </summary>
        public ModbusCsvException_InvalidRecord(int row, string rowInformation) : base(FormatExceptionMessage("Invalid Record. Row: {0}, Info: {1}", row.ToString(), rowInformation)) { }
    }

    public class ModbusCsvException_InvalidRackRecord : ModbusCsvException {
        public ModbusCsvException_InvalidRackRecord(int row, string rowInformation) : base(FormatExceptionMessage(ModbusError_InvalidRackRecord.TranslateGeneratedString(), row.ToString(), rowInformation)) { }
    }

    public class ModbusCsvException_InvalidChannelRecord : ModbusCsvException {
        public ModbusCsvException_InvalidChannelRecord(int row, string rowInformation) : base(FormatExceptionMessage(ModbusError_InvalidChannelRecord.TranslateGeneratedString(), row.ToString(), rowInformation)) { }
    }

    public class ModbusCsvException_InvalidMeasurementRecord : ModbusCsvException {
        public ModbusCsvException_InvalidMeasurementRecord(int row, string rowInformation) : base(FormatExceptionMessage(ModbusError_InvalidMeasurementRecord.TranslateGeneratedString(), row.ToString(), rowInformation)) { }
    }

    public class ModbusCsvException_InvalidAssetRecord : ModbusCsvException {
        public ModbusCsvException_InvalidAssetRecord(int row, string rowInformation) : base(FormatExceptionMessage("Invalid Asset Record. Row: {0}, Info: {1}", row.ToString(), rowInformation)) { }
    }

    public class ModbusCsvException_DuplicateMeasurementName : ModbusCsvException {
        public ModbusCsvException_DuplicateMeasurementName(int row, int slotNumber, int channelNumber, string measurementName) : base(FormatExceptionMessage("Duplicate Measurement Name.  Row: {0}, Slot Number: {1}, Channel Number: {2}, Measurement Name: {3}", row.ToString(), slotNumber.ToString(), channelNumber.ToString(), measurementName)) { }
    }

    public class ModbusCsvException_InvalidAddress : ModbusCsvException {
        public ModbusCsvException_InvalidAddress(int row, string address, string bit) : base(FormatExceptionMessage(ModbusError_InvalidAddress.TranslateGeneratedString(), row.ToString(), address, bit)) { }
    }

    public class ModbusCsvException_OverlappingAddress : ModbusCsvException {
        /// <summary>
        /// Seven values fill the format in this order: row, then the new address, bit and width,
        /// then the conflicting address, bit and width.
        /// </summary>
        public ModbusCsvException_OverlappingAddress(int row, int address, int addressBit, int addressWidth, int conflictAddress, int conflictingAddressBit, int conflictAddressWidth) :
            base(FormatExceptionMessage(ModbusError_OverlappingAddress.TranslateGeneratedString(),
                row.ToString(), address.ToString(), addressBit.ToString(), 
                addressWidth.ToString(), conflictAddress.ToString(), 
                conflictingAddressBit.ToString(), conflictAddressWidth.ToString())) {
        }
    }

    public class ModbusCsvException_IncorrectModbusBlockAssignment : ModbusCsvException {
        /// <summary>
        /// The format receives row, address, addressWidth, addressPrefix and registerTypeName in
        /// that order. This differs from the parameter order, so the width lands in {2} and the
        /// prefix in {3}.
        /// </summary>
        public ModbusCsvException_IncorrectModbusBlockAssignment(int row, int address, string addressPrefix, string registerTypeName, int addressWidth) :
            base(FormatExceptionMessage(ModbusError_IncorrectModbusBlockAssignment.TranslateGeneratedString(), 
                row.ToString(), address.ToString(), addressWidth.ToString(), addressPrefix, 
                registerTypeName)) { }
    }

    public class ModbusCsvException_IncorrectBitAssignment : ModbusCsvException {
        /// <summary>
        /// A null or empty bit is shown as the StringTable entry for "Empty", so that slot in the
        /// message is never blank.
        /// </summary>
        public ModbusCsvException_IncorrectBitAssignment(int row, string bit, string modbusValue) : base(FormatExceptionMessage(ModbusError_IncorrectBitAssignment.TranslateGeneratedString(), row.ToString(), bit.IsNullOrEmpty() ? StringTable.Get("Empty") : bit, modbusValue)) { }
    }
}
