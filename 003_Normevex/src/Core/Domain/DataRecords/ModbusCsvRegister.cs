/*
 * Defines the CSV layout of Modbus register rows and the record they fill. There are two read
 * maps: the current one reads a bit column, and the older one has none, which leaves BitUI null.
 * The write map adds channel name, second asset level, data format, unit, sub-units, minimum and
 * maximum. Neither read map picks these up, so they stay null after reading. Every header comes
 * from a translated key, and each read map stores the parser's row number for error messages.
 */
namespace Normevex.Core.Domain.DataRecords
{
    using CsvHelper;
    using CsvHelper.Configuration;

    using Normevex.Core.Extensions;

    public class ModbusCsvRegisterReadMap : ClassMap<ModbusCsvRegister>
    {
        public ModbusCsvRegisterReadMap()
        {
            this.Map(m => m.SlaveId).Name("ModbusHeader_SlaveId".TranslateGeneratedString());
            this.Map(m => m.AddressUI).Name("ModbusHeader_Address".TranslateGeneratedString());
            this.Map(m => m.BitUI).Name("ModbusHeader_Bit".TranslateGeneratedString());
            this.Map(m => m.Group).Name("ModbusHeader_Group".TranslateGeneratedString());
            this.Map(m => m.Value).Name("ModbusHeader_Value".TranslateGeneratedString());
            this.Map(m => m.SlotUI).Name("ModbusHeader_Slot".TranslateGeneratedString());
            this.Map(m => m.ChannelUI).Name("ModbusHeader_Channel".TranslateGeneratedString());
            this.Map(m => m.MeasurementName).Name("ModbusHeader_MeasurementName".TranslateGeneratedString());
            this.Map(m => m.Asset1).Name("ModbusHeader_Asset1".TranslateGeneratedString());
            this.Map(m => m.RowNumber).ConvertUsing(row => row.Context.Row);
        }
    }

    /// <summary>
    /// Reading a current file with this map ignores its bit column.
    /// </summary>
    public class ModbusOldCsvRegisterReadMap : ClassMap<ModbusCsvRegister>
    {
        public ModbusOldCsvRegisterReadMap()
        {
            this.Map(m => m.SlaveId).Name("ModbusHeader_SlaveId".TranslateGeneratedString());
            this.Map(m => m.AddressUI).Name("ModbusHeader_Address".TranslateGeneratedString());
            this.Map(m => m.Group).Name("ModbusHeader_Group".TranslateGeneratedString());
            this.Map(m => m.Value).Name("ModbusHeader_Value".TranslateGeneratedString());
            this.Map(m => m.SlotUI).Name("ModbusHeader_Slot".TranslateGeneratedString());
            this.Map(m => m.ChannelUI).Name("ModbusHeader_Channel".TranslateGeneratedString());
            this.Map(m => m.MeasurementName).Name("ModbusHeader_MeasurementName".TranslateGeneratedString());
            this.Map(m => m.Asset1).Name("ModbusHeader_Asset1".TranslateGeneratedString());
            this.Map(m => m.RowNumber).ConvertUsing(row => row.Context.Row);
        }
    }

    /// <summary>
    /// Column order follows the Map calls, starting with slave id and address and ending with
    /// minimum and maximum.
    /// </summary>
    public class ModbusCsvRegisterWriteMap : ClassMap<ModbusCsvRegister>
    {
        public ModbusCsvRegisterWriteMap()
        {
            this.Map(m => m.SlaveId).Name("ModbusHeader_SlaveId".TranslateGeneratedString());
            this.Map(m => m.AddressUI).Name("ModbusHeader_Address".TranslateGeneratedString());
            this.Map(m => m.BitUI).Name("ModbusHeader_Bit".TranslateGeneratedString());
            this.Map(m => m.Group).Name("ModbusHeader_Group".TranslateGeneratedString());
            this.Map(m => m.Value).Name("ModbusHeader_Value".TranslateGeneratedString());
            this.Map(m => m.SlotUI).Name("ModbusHeader_Slot".TranslateGeneratedString());
            this.Map(m => m.ChannelUI).Name("ModbusHeader_Channel".TranslateGeneratedString());
            this.Map(m => m.MeasurementName).Name("ModbusHeader_MeasurementName".TranslateGeneratedString());
            this.Map(m => m.ChannelName).Name("ModbusHeader_ChannelName".TranslateGeneratedString());
            this.Map(m => m.Asset1).Name("ModbusHeader_Asset1".TranslateGeneratedString());
            this.Map(m => m.Asset2).Name("ModbusHeader_Asset2".TranslateGeneratedString());
            this.Map(m => m.DataFormat).Name("ModbusHeader_DataFormat".TranslateGeneratedString());
            this.Map(m => m.Unit).Name("ModbusHeader_Unit".TranslateGeneratedString());
            this.Map(m => m.SubUnits).Name("ModbusHeader_SubUnits".TranslateGeneratedString());
            this.Map(m => m.Minimum).Name("ModbusHeader_Minimum".TranslateGeneratedString());
            this.Map(m => m.Maximum).Name("ModbusHeader_Maximum".TranslateGeneratedString());
        }
    }

    /// <summary>
    /// Unlike the translated data messages, this text is a fixed English format; row 12 and group
    /// "X" give "Invalid group level.  Row: 12, Group Level: X".
    /// </summary>
    public class ModbusCsvException_InvalidGroupLevel : ModbusCsvException
    {
        public ModbusCsvException_InvalidGroupLevel(int row, string modbusGroupLevel) : base(FormatExceptionMessage("Invalid group level.  Row: {0}, Group Level: {1}", row.ToString(), modbusGroupLevel))
        {
        }
    }

    /// <summary>
    /// Every field is a string, so no value is parsed or checked when a row is read; a non-numeric
    /// address is kept as it stands.
    /// </summary>
    public class ModbusCsvRegister
    {
        public int RowNumber { get; set; }

        public string SlaveId { get; set; }

        public string AddressUI { get; set; }

        public string BitUI { get; set; }
        
        public string Group { get; set; }
        public string Value { get; set; }
        public string SlotUI { get; set; }
        public string ChannelUI { get; set; }
        public string MeasurementName { get; set; }
        public string ChannelName { get; set; }
        public string Asset1 { get; set; }
        public string Asset2 { get; set; }
        public string DataFormat { get; set; }
        public string Unit { get; set; }
        public string SubUnits { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }

        public override string ToString()
        {
            // Example: slave "1", address "100", bit "3", group "G", value "V", slot "2", channel
            // "4", measurement "Acc" and assets "A" and "B" give "Register Address: 1:100 bit 3.
            // G: V. 2\4\Acc. Asset levels: A\B".
            return string.Format("Register Address: {0}:{1} bit {2}. {3}: {4}. {5}\\{6}\\{7}. Asset levels: {8}\\{9}", this.SlaveId, this.AddressUI, this.BitUI, this.Group, this.Value, this.SlotUI, this.ChannelUI, this.MeasurementName, this.Asset1, this.Asset2);
        }
    }

}
