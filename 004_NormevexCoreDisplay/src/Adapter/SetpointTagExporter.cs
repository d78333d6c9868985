using System.Linq;
using System.IO;
using CsvHelper.Configuration;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using CsvHelper;
using Setpoint.Core.Service.Adapter;
using System;
using Setpoint.Core.Extensions;

namespace Normevex.CoreDisplay.Adapter
{
    /// <summary>
    /// Turns configured measurements into historian point definitions and writes them as a
    /// tab-separated UTF-16 file. Each measurement yields a value point and a quality point, plus
    /// an interestingness point when it has a waveform. The rack status point and the service
    /// status point are added on top of these.
    /// </summary>
    public class SetpointTagExporter
    {
        /// <summary>
        ///     PI Tag Descriptor gets this prefix by default - so we prefer to sort uing this prefix to 
        ///     remove noise and bring tags involved in a search closer
        /// </summary>
        private const string ServiceTagPrefix = "SetpointConnector.MainService";

        /// <summary>
        ///     Class used to lookup PI Tag Descriptors
        /// </summary>
        private readonly ITagResolver resolver;

        /// <summary>
        ///     TagGenerator does not know to resolve the configured coding page for Setpoint so we do it for TagGenerator
        /// </summary>
        /// <remarks>
        ///     Code page used to read and process System.String, attached to Measurement and Module description
        /// </remarks>
        protected int FromCodePage { get; }

        /// <summary>
        /// Supplies the per-measurement exception deviation and the time limits shared by every
        /// exported point.
        /// </summary>
        private readonly IExceptionDeviationHelper excDevHelper = new ExceptionDeviationHelper();

        /// <summary>
        ///     Constructor for tag exporter.
        /// </summary>
        public SetpointTagExporter(ITagResolver tagResolver, int defaultCodePage)
        {
            this.resolver = tagResolver;
            this.FromCodePage = defaultCodePage;
        }

        /// <summary>
        /// Writes a header only: the record list is empty, but the service name is passed in, so
        /// the service status point is still the single row written.
        /// </summary>
        public void ExportHeader(string fileName) => ExportFromRecords(fileName, new List<Record>(), string.Empty, true, false, true);

        /// <summary>
        /// Appends rows without a header and without the service status point, so that several
        /// racks can be added to one file started by ExportHeader.
        /// </summary>
        public void ExportInformation(string fileName, IList<Record> configRecords, string rackAlias)
            => ExportFromRecords(fileName, configRecords, rackAlias, false, true, false);

        public void Export(IStore store, string fileName)
        {
            var records = store.Retrieve().ToObjects();
            // Writes a fresh file with a header and includes the service status point; the rack
            // name comes from configuration, since no alias is given.
            ExportFromRecords(fileName, records, string.Empty, true, false, true);
        }

        /// <summary>
        /// Extracts tags from memory store and exports CSV file
        /// </summary>
        /// <param name="fileName">Path to CSV file for exporting tags</param>
        /// <param name="configRecords">Memory store with configuration for Rack described by CSV file</param>
        /// <param name="rackAlias">The preferential Rack Alias or Rack Name.  This will be used over the naming defined in the coniguration of Configuration Records</param>
        /// <param name="hasHeader">a value indicating if a header is to be written in the CSV file</param>
        /// <param name="doAppend">a value indicating if records are to be appended without re-writting the header in the CSV file</param>
        /// <param name="includeService">a value indicating if all service information is include in tags</param>
        private void ExportFromRecords(string fileName, IList<Record> configRecords, string rackAlias, bool hasHeader, bool doAppend = false, bool includeService = false)
        {
            var measurements = configRecords.OfType<Measurement>().ToList();
            var waveforms = configRecords.OfType<Waveform>().ToList();

            var rackName = string.Empty;
            var rackId = Guid.Empty;
            // The rack is the first system record whose module has UI slot number 2; if none
            // matches, the rack name stays empty and the rack id stays Guid.Empty.
            var rack = configRecords.OfType<SystemRecord>().FirstOrDefault(sysRec =>
                {
                    var isRack = false;
                    var module = configRecords.OfType<Module>().FirstOrDefault(modRec => modRec.Id == sysRec.ModuleId && modRec.SlotNumberUI == 2);
                    if (module != null)
                        isRack = true;
                    return isRack;
                });
            if (rack != null)
            {
                rackName = rack.RackName;
                rackId = rack.Id;
            }
            // A non-empty alias always overrides the configured rack name, even when no rack
            // record was found.
            if (rackAlias.IsNotNullOrEmpty())
            {
                rackName = rackAlias;
            }

            #region Setup IDtoTag

            // Go through all the records and genrate the tags that we will need ...
            // Get all the tags in the system and store them in a key/value pair so we can easily reference tags
            // by GUID, instead of having to find the tag that is being used.  This is required so that all the
            // data will be known.  Also - we must handle status is a mutually exclusive way.

            IDictionary<Guid, IList<Tuple<SetpointTagType, string, string, string>>> idToTag = this.CreateIdToTagMap(configRecords, measurements, waveforms, rackId, rackName, includeService ? Environment.MachineName : String.Empty);

            #endregion

            #region Export Available Tags and Definitions for PI

            IList<SetpointTagInformation> piTagInfoList = new List<SetpointTagInformation>();
            foreach (var kvp in idToTag)
            {
                var recordId = kvp.Key;
                foreach (var tagDescription in kvp.Value)
                {
                    // Only the point name and the generated instrument tag are used here; the tag
                    // type and the fourth element are ignored.
                    var (tagType, pointName, generatedInstrumentTag, _) = tagDescription;

                    piTagInfoList.Add(this.GetDefaultAttributes(recordId, pointName, generatedInstrumentTag, configRecords));
                }
            }

            #endregion

            // An empty list writes nothing at all, so no file is created or truncated, and a
            // header-only file is produced only when the service point is present.
            if (piTagInfoList.Any())
                this.WriteSetpointTagInformation(fileName, piTagInfoList, hasHeader, doAppend);
        }

        /// <summary>
        ///     Generates the rule definition file for all of the tags exported.
        ///     Rule definition contains information on the engineering units, archive rules, span, etc.
        /// </summary>
        /// <param name="fileName">a system file location on a local or network drive to which the file will be written</param>
        /// <param name="piTagInfoList">
        ///     a previously instantiated list containing Setpoint specific tag information useful for
        ///     generating point configuration files and registering points to a PI host
        /// </param>
        /// <param name="hasHeader">a value indicating if a header is to be written in the CSV file</param>
        /// <param name="doAppend">a value indicating if records are to be appended without re-writting the header in the CSV file</param>
        /// <returns>
        ///     A MemoryStream containing all the Points and Rule Definitions
        /// </returns>
        public MemoryStream WriteSetpointTagInformation(string fileName, IList<SetpointTagInformation> piTagInfoList, bool hasHeader, bool doAppend)
        {
            // Retrieve the file path from the CSV file that was written for later use
            string filePath = WritePiTagCsvFile(fileName, piTagInfoList, hasHeader, doAppend);

            // The stream is filled after the writer has been disposed, so it holds exactly the
            // bytes on disk, including any earlier appended rows, rewound to the start.
            var stream = new MemoryStream();
            using (var file = File.OpenRead(filePath))
            {
                file.CopyTo(stream, 4096);
                stream.Position = 0;
                return stream;
            }
        }

        private static string WritePiTagCsvFile(string fileName, IList<SetpointTagInformation> exportInformation, bool hasHeader, bool doAppend)
        {
            string filePath = string.Empty;
            try
            {
                // If an exception occurs, the path is still returned, so the caller reopens
                // whatever exists there, and File.OpenRead throws if no file was created.
                filePath = fileName;

                // The directory is created first because StreamWriter does not create missing
                // folders.
                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Quoting is switched off, so a tab or newline inside a field would shift columns;
                // fields are separated only by tabs.
                var config =
                    new CsvHelper.Configuration.Configuration
                    {
                        CultureInfo = CultureInfo.CurrentCulture,
                        HasHeaderRecord = hasHeader,
                        Delimiter = "\t",
                        ShouldQuote = (field, context) => false
                    };

                // Encoding.Unicode writes a UTF-16 LE byte order mark when the file is created.
                Encoding encoding = Encoding.Unicode; // =UTF-16|UCS-2 Little-Endian, .NET default version

                // With doAppend set to false the file is overwritten, and with true new rows are
                // added after any existing ones.
                using (var tagWriter = new StreamWriter(filePath, doAppend, encoding))
                {
                    // Passing false for leaveOpen lets the CsvWriter close the StreamWriter, which
                    // the using block also disposes.
                    var csvWriter = new CsvWriter(tagWriter, config);

                    csvWriter.Configuration.RegisterClassMap<SetpointTagInformationWriteMap>();
                    csvWriter.WriteRecords(exportInformation);
                }
            }
            catch (Exception ex)
            {
                ex.Log($"Exception exporting Pi Tag Information to file: {filePath}");
            }

            return filePath;
        }

        /// <summary>
        ///     Generates an initial (non-internationalized) Point Definition from a given Setpoint Tag
        ///     using general rules.
        /// </summary>
        /// <param name="recordId">the memory domain record Id for the record represented by the tag/point</param>
        /// <param name="pointName">the name of the tag found in the memory domain</param>
        /// <param name="generatedInstrumentTag">the name of the instrument tag to be used in a PI Point Attribute</param>
        /// <returns>a SetpointTagInformation which contains all the information an adapter needs to build appropriate Rule Defnitions</returns>
        public SetpointTagInformation GetDefaultAttributes(Guid recordId, string pointName, string generatedInstrumentTag, IList<Record> configRecords)
        {
            var tagName = string.Empty;
            var span = 0f;
            var minimum = 0f;
            var compressionDeviation = 0f;
            var exceptionDeviation = 0f;
            // These defaults apply to points with no matching measurement, such as rack and
            // service status points: compress, archive, zero span before the default is applied.
            var isCompressing = 1; // Do Compression
            var isArchiving = 1; // Yes
            var shutdown = 0; // No Record after Service Restart
            var units = string.Empty;
            var description = string.Empty;
            var isStep = false;
            IExceptionDeviation excDevSetting = null;
            var channelType = string.Empty;

            // Get the measurement for this channel if it exists ...
            var meas = configRecords.OfType<Measurement>().FirstOrDefault(m => m.Id == recordId);
            var typeId = Guid.Empty;
            if (meas != null)
            {
                typeId = meas.TypeId;
                var channel = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);

                // The name becomes AssetPath\MeasName, for example "Pump1\Overall" when AssetPath
                // is "Pump1" and MeasName is "Overall".
                tagName = (channel == null) ? meas.Name : channel.AssetPath + "\\" + meas.Name;

                // Span is max minus min, so a range of -10 to 90 gives 100. A span of zero or less
                // is replaced later by SpanDefault.
                span = (meas.Maximum - meas.Minimum);
                minimum = meas.Minimum;

                if (channel != null)
                {
                    var channelDescription = channel.DisplayName + "." + meas.DisplayName;
                    var code = FromCodePage;
                    var bytes = new byte[0];

                    try
                    {
                        // The text is encoded with the configured code page and then decoded with
                        // Encoding.Default. If the configured code page is not supported, UTF-8
                        // bytes are used instead.
                        bytes = Encoding.GetEncoding(code).GetBytes(channelDescription);
                    }
                    catch (NotSupportedException ex)
                    {
                        ex.Log("CodePage:" + code.ToString() + " _ Descriptor: " + channelDescription);
                        bytes = Encoding.GetEncoding(Encoding.UTF8.CodePage).GetBytes(channelDescription);
                        Log.AtInfo("Use UTF8 for encoding descriptor" + bytes.Length.ToString());
                        // use UTF8 CodePage for encoding (may cause characters be displayed incorrectly, but only on this (to be rare) case
                    }

                    // On .NET Framework, Encoding.Default is the system ANSI code page, so the
                    // stored string is the configured bytes read under that page.
                    description = Encoding.Default.GetString(bytes);

                    var channelTypeRecord = CoreConfigurationHelper.GetChannelType(channel);

                    if (channelTypeRecord != null)
                        channelType = channelTypeRecord.DisplayName;
                }

                var unit = CoreConfigurationHelper.GetUnit(meas.UnitId);

                if (unit != null)
                {
                    byte[] bytes;
                    try
                    {
                        bytes = Encoding.GetEncoding(FromCodePage).GetBytes(unit.DisplayName);
                    }
                    catch (NotSupportedException ex)
                    {
                        ex.Log("CodePage:" + FromCodePage.ToString() + " _ Unit DisplayName: " + unit.DisplayName);
                        bytes = Encoding.GetEncoding(Encoding.UTF8.CodePage).GetBytes(unit.DisplayName);
                        Log.AtInfo("Use UTF8 for encoding unit " + bytes.Length.ToString());
                        // use UTF8 CodePage for encoding (may cause characters be displayed incorrectly, but only on this (to be rare) case
                    }

                    units = Encoding.Default.GetString(bytes);
                }

                var waveform = configRecords.FirstOrDefault(rec => rec is Waveform && ((Waveform)rec).MeasurementId == meas.Id);
                // Measurements that have waveforms are not compressed. The status branch below
                // overrides this to 1.
                isCompressing = (waveform == null) ? 1 : 0;

                // Status and quality points are stepped integers: a fixed large span, a zero base,
                // and no units.
                if (IsStatusTag(pointName))
                {
                    span = 2.6843546E+08F;
                    isCompressing = 1;
                    isStep = true;
                    units = string.Empty;
                    minimum = 0f;
                }
                else if (IsInterestingnessTag(pointName))
                {
                    span = 100.0f;
                    isCompressing = 0;
                    isStep = false;
                    units = "%";
                    minimum = 0;
                }
                else if (waveform == null)
                {
                    // Calculate the exceptionDeviation using the measurement

                    excDevSetting = this.excDevHelper.CreateExceptionDeviation(meas, configRecords);
                }

                // The compression deviation is twice the exception deviation, for example 0.5
                // gives 1.0; both are 0 when no setting was created.
                compressionDeviation = (excDevSetting != null) ? excDevSetting.ExceptionDeviation * 2 : 0; // excDev * 2

                exceptionDeviation = (excDevSetting != null) ? excDevSetting.ExceptionDeviation : 0; // excDev

                // The step flag from the deviation setting, when one exists, replaces the flag
                // chosen above.
                isStep = (excDevSetting != null) ? excDevSetting.IsStepValue : isStep; // IsStepValue

                // Both deviations are capped at the span, so a span of 100 with an exception
                // deviation of 120 gives 100 for both.
                compressionDeviation = compressionDeviation > span ? span : compressionDeviation;
                exceptionDeviation = exceptionDeviation > span ? span : exceptionDeviation;
            }
            else if (IsStatusTag(pointName))
            {
                isCompressing = 1;
                isStep = true;
            }

            return new SetpointTagInformation(tagName, recordId, typeId, pointName, new Dictionary<string, object>())
            {
                Source = "SETPOINT",
                IsCompressing = isCompressing,
                IsArchiving = isArchiving,
                CompressionMaximum = Convert.ToInt32(this.excDevHelper.CompDevMaxTimeInSeconds),
                ExceptionMaximum = this.excDevHelper.ExcDevMaxTimeInSeconds,
                ExceptionMinimum = this.excDevHelper.ExcDevMinTimeInSeconds,
                EngineeringUnits = units,
                Span = (span > 0) ? span : SetpointTagInformation.SpanDefault,
                CompressionDeviation = compressionDeviation,
                ExceptionDeviation = exceptionDeviation,
                PointType = isStep ? SetpointPointType.Int32 : SetpointPointType.Float32,
                ChannelType = channelType,
                Description = description,
                IsStep = isStep,
                Zero = minimum,
                InstrumentTag = generatedInstrumentTag,
                AdapterAverageInSeconds = 0,
                ExceptionDeviationSetting = excDevSetting,
                Shutdown = shutdown
            };
        }

        /// <summary>
        ///     Builds a lookup table of Setpoint Measurement, Module and Rule heirarchy to PiPoints
        /// </summary>
        /// <param name="configRecords">an collection containing the configuration records for removal</param>
        /// <param name="measurements">List of Measurements</param>
        /// <param name="rackId">The Rack identifier for this process</param>
        /// <param name="rackName">The name of the Rack associated with the collection</param>
        /// <param name="serviceName">The name of the Service that is generating this data</param>
        /// <returns>Dictionary of Measurement and Module Guids and lists of tag definitions to configure specific tags</returns>
        public IDictionary<Guid, IList<Tuple<SetpointTagType, string, string, string>>> CreateIdToTagMap(IList<Record> configRecords, IList<Measurement> measurements, IList<Waveform> waveforms, Guid rackId, string rackName, string serviceName)
        {
            IDictionary<Guid, IList<Tuple<SetpointTagType, string, string, string>>> idToTag =
                new Dictionary<Guid, IList<Tuple<SetpointTagType, string, string, string>>>();

            // Add Every Individual Tag to the Lookup Table

            foreach (var meas in measurements)
            {
                // Measurements without a channel are skipped, so GetTagName's exception is not
                // reached here for a missing channel.
                var channel = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);
                if (channel == null) continue;

                // An inactive channel, or one without an asset path, is kept only if it is a
                // supported virtual channel.
                if ((!channel.IsActive || !channel.AssetPath.IsNotNullOrEmpty())
                    && !CoreConfigurationHelper.IsSupportedVirtualChannel(channel))
                    continue;

                var hasWaveform = waveforms.FirstOrDefault(wf => wf.MeasurementId == meas.Id) != null;
                // Measurements with index 99 and no waveform are skipped; the inline note names
                // eventCounter, eventDuration, hz and hzAvg.
                var isAuxiliary = meas.Index == 99;
                if (!hasWaveform && isAuxiliary) continue; // eventCounter, eventDuration, hz, and hzAvg, ignored

                var (pointName, generatedInstrument) = GetPIPointName(this.resolver, rackName, meas, configRecords);
                // The fourth tuple element holds the name resolved as an UNKNOWN type, which is
                // used to reconcile the point once its type becomes known.
                var (_, statusGeneratedInstrument) = GetUnknownPIPointNameForFutureReconciliation(this.resolver, rackName, meas, configRecords);
                var statusName = GetPIStatusName(this.resolver, rackName, meas, configRecords);
                var statusInstrumentTagName = GetPIInstrumentTagStatusName(this.resolver, rackName, meas, configRecords);
                var unknownStatusGeneratedInstrument = GetUnknownPIPointStatusNameForFutureReconciliation(this.resolver, rackName, meas, configRecords);

                var tags = new List<Tuple<SetpointTagType, string, string, string>>
                {
                    Tuple.Create(SetpointTagType.Value, pointName, generatedInstrument, statusGeneratedInstrument),
                    Tuple.Create(SetpointTagType.Quality, statusName, statusInstrumentTagName, unknownStatusGeneratedInstrument),
                };
                
                if (configRecords.OfType<Waveform>().Any(wf => wf.MeasurementId == meas.Id))
                {
                    var (intPointName, intGeneratedInstrument) = GetPIInterestingnessPoints(rackName, meas, configRecords);
                    tags.Add(Tuple.Create(SetpointTagType.Interestingness, intPointName, intGeneratedInstrument, intGeneratedInstrument));
                }
                
                // Dictionary.Add throws if a measurement id occurs twice in the list.
                idToTag.Add(meas.Id, tags);
            }

            var rackStatusTagName = GetRackStatusTagName(rackName);
            var serviceStatusTagName = GetServiceTagName(serviceName);

            // The indexer overwrites silently, so the rack entry replaces any measurement whose id
            // equals rackId. When no rack was found, rackId is Guid.Empty.
            if (rackName.IsNotNullOrEmpty())
                idToTag[rackId] = new List<Tuple<SetpointTagType, string, string, string>>() {
                    Tuple.Create(SetpointTagType.Value, rackStatusTagName, rackStatusTagName, rackStatusTagName)
                };

            // The service point is keyed by Guid.Empty, which replaces the rack entry when no rack
            // record was found but a rack name is set.
            if (serviceName.IsNotNullOrEmpty())
                idToTag[Guid.Empty] = new List<Tuple<SetpointTagType, string, string, string>>() {
                    Tuple.Create(SetpointTagType.Value, serviceStatusTagName, serviceStatusTagName, serviceStatusTagName)
                };

            return idToTag;
        }

        /// <summary>
        ///     Returns true if the tag represents a Waveform PiTag
        /// </summary>
        /// <param name="tagName">The name of the PiTag</param>
        /// <returns>True if the PiTag represents a waveform</returns>
        public static bool IsWaveformTag(string tagName) => tagName.Contains("Waveform.99") && !IsStatusTag(tagName);

        /// <summary>
        ///     Returns true if the tag represents a measurement value
        /// </summary>
        /// <param name="tagName">The name of the PiTag</param>
        /// <returns>True if the PiTag represents a measurement</returns>
        /// <remarks>Measurements have been arbitrarily defined as tags that represent actual value AND not Interestingness</remarks>
        public static bool IsMeasurementTag(string tagName) => !IsInterestingnessTag(tagName) && !IsStatusTag(tagName);

        /// <summary>
        ///     Returns true if the tag represents an interestingness PiTag
        /// </summary>
        /// <param name="tagName">The name of the PiTag</param>
        /// <returns>True if the PiTag represents an interestingness measurement</returns>
        private static bool IsInterestingnessTag(string tagName) => tagName.EndsWith(".Interestingness") || tagName.Contains(".Interestingness.");

        /// <summary>
        ///     Returns true if the tag represents a Status PiTag
        /// </summary>
        /// <param name="tagName">The name of the PiTag</param>
        /// <returns>True if the PiTag represents a status</returns>
        protected static bool IsStatusTag(string tagName) => tagName.EndsWith(".Quality") || tagName.Contains(".Status.");

        /// <summary>
        ///     Returns true if the tag represents a Diagnostic PiTag
        /// </summary>
        /// <returns>True if the PiTag represents a diagnostic</returns>
        protected static bool IsDiagnosticTag(string tagName) => tagName.Contains(".2.1.Gap.");

        /// <summary>
        ///     Retrieves the Interestingness PiPoint names for a specified Measurement
        /// </summary>
        /// <param name="rackName">The rack name</param>
        /// <param name="meas">The measurement</param>
        /// <param name="configRecords">The configuration records</param>
        /// <returns>The Interestingness PiPoint name by slot and by measuring point</returns>
        public static Tuple<string, string> GetPIInterestingnessPoints(string rackName, Measurement meas, IList<Record> configRecords)
        {
            // The channel and module are not checked for null here, so a missing channel or module
            // throws NullReferenceException.
            var channel = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);
            var module = CoreConfigurationHelper.GetModule(channel, configRecords);
            var tag1 = $"{rackName}.{module.SlotNameOrSlotNumberUI()}.{channel.ChannelNumberUI}.Interestingness.{meas.Index}";
            // Uses the measuring point id unless it is the empty string; a null id is kept and
            // prints as empty.
            var measuringPointId = module.MeasuringPointId != string.Empty ? module.MeasuringPointId : module.SlotNameOrSlotNumberUI();
            var tag2 = $"{rackName}.{measuringPointId}.{channel.ChannelNumberUI}.Interestingness.{meas.Index}";
            return Tuple.Create(tag1, tag2);
        }

        /// <summary>
        ///     Retrieve the PiTag for the rack
        /// </summary>
        /// <param name="rackName">The name of the rack</param>
        /// <returns>The PiTag for the measurement status</returns>
        public static string GetRackStatusTagName(string rackName) => $"{rackName}.Instrument.Status.0";

        /// <summary>
        ///     Retrieve the PiTag for the service
        /// </summary>
        /// <param name="serviceName">The name of the service</param>
        /// <returns>The PiTag for the service</returns>
        public static string GetServiceTagName(string serviceName) => $"{ServiceTagPrefix}.{serviceName}.Status.0";

        /// <summary>
        ///     Retrieve the PiTag for the measurement status
        /// </summary>
        /// <param name="resolver">The ITagResolver instance</param>
        /// <param name="rackName">The name of the rack</param>
        /// <param name="meas">The Measurement for which we'd like the status PiTag</param>
        /// <returns>The PiTag for the measurement status</returns>
        public static string GetPIStatusName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords) => GetPIPointName(resolver, rackName, meas, configRecords).Item1 + ".Quality";

        /// <summary>
        ///     Retrieve the PiTag for the measurement's instrument status
        /// </summary>
        /// <param name="resolver">The ITagResolver instance</param>
        /// <param name="rackName">The name of the rack</param>
        /// <param name="meas">The Measurement for which we'd like the status PiTag</param>
        /// <returns>The PiTag for the measurement status</returns>
        public static string GetPIInstrumentTagStatusName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords) => GetPIPointName(resolver, rackName, meas, configRecords).Item2 + ".Quality";

        /// <summary>
        ///     Retrieve the PiTag for the diagnostic's module status
        /// </summary>
        /// <param name="resolver">The ITagResolver instance</param>
        /// <param name="rackName">The name of the rack</param>
        /// <param name="meas">The Measurement for which we'd like the status PiTag</param>
        /// <returns>The PiTag for the measurement status</returns>
        private static string GetUnknownPIPointStatusNameForFutureReconciliation(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
        {
            // see GetPIPointName for explanation on why we need to do this
            var unknownGeneratedInstrument = GetUnknownPIPointNameForFutureReconciliation(resolver, rackName, meas, configRecords).Item2;

            return $"{unknownGeneratedInstrument}.Quality";
        }

        /// <summary>
        /// Get the Uknown Pipoint Name but to get the GeneratedInstrument without rereading channel/module/
        /// </summary>
        private static Tuple<string, string> GetUnknownPIPointNameForFutureReconciliation(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
        {
            // Always resolves as UNKNOWN and passes the type id, so the name does not change when
            // the measurement type later becomes known.
            var instrumentTagIdentifier = meas.TypeId.ToString();
            var measurementType = "UNKNOWN";

            return GetTagName(resolver, rackName, meas, configRecords, measurementType, instrumentTagIdentifier);
        }

        #region Setpoint Tag Generation

        /// <summary>
        /// Gets a Point generated by software using module, channel and measurement
        /// </summary>
        /// <param name="resolver">The ITagResolver instance</param>
        /// <param name="rackName">The name of the rack this point will register to</param>
        /// <param name="meas">The measurement for which a PiPoint name should be returned</param>
        public static Tuple<string, string> GetPIPointName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
        {
            var measurementType = CoreConfigurationHelper.GetMeasurementType(meas) ?? CalculatedDescriptor.GetMeasurementType(meas.TypeId);

            // a state where instrument type is not resolved - this alone is not a problem, but because of a buggy procedure to get instrument tag which is
            // to split InstrumentTag into SlotName, SlotNumber, ChannelNumber and InstrumentTagIdentifier, then we need still to provide the InstrumentTagIdentifier
            // the OG way - by doing so as if we would be resolving known instrument tag, even if it would result in a bad InstrumentTag - because bad InstrumentTag
            // is a necessity that allows us to match a future value of the point (which we can haltingly reconcile)

            var instrumentTagIdentifier = measurementType == null ? meas.TypeId.ToString() : string.Empty;
            var measurementTypeString = measurementType == null ? "UNKNOWN" : measurementType.Name;

            return GetTagName(resolver, rackName, meas, configRecords, measurementTypeString, instrumentTagIdentifier);
        }

        private static Tuple<string, string> GetTagName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords, string measurementType, string instrumentTagIdentifier)
        {
            var channel = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);
            var module = CoreConfigurationHelper.GetModule(channel, configRecords);
            // Descriptor channels do not need a real module; one is made with the calculated slot
            // name and slot number -1.
            if (CalculatedDescriptor.IsDescriptorChannel(channel))
            {
                module = new Module { SlotName = CalculatedDescriptor.GetSlotName(channel.TypeId), SlotNumber = -1 };
            }
            else if (channel == null || module == null)
            {
                var message = $"One or more components could not be found to create the PI Point Name for measurement {meas.Id}.  Channel: {channel}, Module: {module}";
                Log.AtError(message);
                throw new InvalidRackConfigurationException(rackName, message);
            }

            return resolver.GetTag(rackName, meas, measurementType, channel, module, instrumentTagIdentifier);
        }

        #endregion
    }
}
