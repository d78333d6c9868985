/*
 * Describes one timestamped sample row of a data CSV file, its CsvHelper read and write column
 * maps, and the exceptions raised for faulty rows. Header names come from translated keys, so
 * reading and writing use the same text for a given language. The read map also records each row's
 * number so that errors can point to it.
 */
namespace Normevex.Core.Domain.DataRecords
{
    using System;

    using CsvHelper;
    using CsvHelper.Configuration;

    using Normevex.Core.Extensions;

    public class DataCsv
    {
        public int RowNumber { get; set; }

        public DateTime Timestamp { get; set; }

        public float Value { get; set; }

        public int SampleType { get; set; }

        public override string ToString()
        {
            // Example: row 5, value 1.5 and sample type 0 give "Data: 5 - <timestamp>: 1.5 (0)".
            return string.Format("Data: {0} - {1}: {2} ({3})", this.RowNumber, this.Timestamp, this.Value, this.SampleType);
        }
    }

    public class DataCsvReadMap : ClassMap<DataCsv>
    {
        public DataCsvReadMap()
        {
            this.Map(m => m.Timestamp).Name("DataHeader_Timestamp".TranslateGeneratedString());
            this.Map(m => m.Value).Name("DataHeader_Value".TranslateGeneratedString());
            // An empty sample type field reads as 0.
            this.Map(m => m.SampleType).Name("DataHeader_SampleType".TranslateGeneratedString()).Default(0);
            // RowNumber isn't a column; it is taken from the reader's current row.
            this.Map(m => m.RowNumber).ConvertUsing(row => row.Context.Row);
        }
    }

    /// <summary>
    /// The write map has no RowNumber entry, so only the three data columns are written.
    /// </summary>
    public class DataCsvWriteMap : ClassMap<DataCsv>
    {
        public DataCsvWriteMap()
        {
            this.Map(m => m.Timestamp).Name("DataHeader_Timestamp".TranslateGeneratedString());
            this.Map(m => m.Value).Name("DataHeader_Value".TranslateGeneratedString());
            this.Map(m => m.SampleType).Name("DataHeader_SampleType".TranslateGeneratedString());
        }
    }

    public class DataCsvException : Exception
    {
        protected const string DataError_InvalidRecord = "DataError_InvalidRecord";
        protected const string DataError_ParsingFailure = "DataError_ParsingFailure";
        /// <summary>
        /// Fills a translated format with the row and the other strings through string.Format.
        /// </summary>
        public static string FormatExceptionMessage(string format, params string[] args)
        {
            return string.Format(format, args);
        }

        public DataCsvException(string message) : base(message)
        {
        }
    }

    public class DataCsvException_ParsingFailure : DataCsvException
    {
        /// <summary>
        /// Only the inner exception's message goes into the text; a null ex leaves that place
        /// empty.
        /// </summary>
        public DataCsvException_ParsingFailure(int row, string filename, Exception ex) : base(FormatExceptionMessage("DataError_ParsingFailure".TranslateGeneratedString(), row.ToString(), filename, ex.IsNotNull() ? ex.Message : string.Empty))
        {
        }
    }

    public class DataCsvException_InvalidRecord : DataCsvException
    {
        public DataCsvException_InvalidRecord(int row, string rowInformation) : base(FormatExceptionMessage("DataError_InvalidRecord".TranslateGeneratedString(), row.ToString(), rowInformation))
        {
        }
    }
}
