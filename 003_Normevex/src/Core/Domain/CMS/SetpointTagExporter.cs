/*
 * Builds tab-separated point-definition rows from configuration records. Each kept measurement
 * gets a value tag and a ".Quality" tag, plus an interestingness tag when a waveform points at it.
 * A rack status tag is added when a rack name is known, and a service tag when a service name is
 * passed. ExportFromRecords finds the rack, CreateIdToTagMap builds the names through the
 * resolver, GetDefaultAttributes fills span, zero, deviations, compression and point type for each
 * name, and WritePiTagCsvFile writes the rows with CsvHelper. The three public entry points differ
 * only in the rack alias and in the header, append and service flags they pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using CsvHelper;
using ICSharpCode.SharpZipLib.Core;

using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Extensions;

namespace Normevex.Core.Domain.CMS
{
	public class SetpointTagExporter
	{
		/// <summary>
		/// Joined to the service name with no separator, so a machine "HOST1" gives "Setpoint - PI
		/// Adapter.HOST1.Status.0".
		/// </summary>
		public static string ServiceTagPrefix = "Setpoint - PI Adapter.";
		private readonly ITagResolver resolver;
		/// <summary>
		/// Code page used to encode descriptor and unit text, whose bytes are then decoded with
		/// Encoding.Default in GetDefaultAttributes.
		/// </summary>
		protected int FromCodePage;
		/// <summary>
		/// Supplies the per-measurement exception deviation and the max/min time values written on
		/// every row.
		/// </summary>
		private readonly IExceptionDeviationHelper excDevHelper = new ExceptionDeviationHelper();

		public SetpointTagExporter(ITagResolver tagResolver, int defaultCodePage)
		{
			resolver = tagResolver;
			FromCodePage = defaultCodePage;
		}

		/// <summary>
		/// Overwrites the file. With no records there is no rack, but includeService still adds a
		/// service tag under Guid.Empty when the machine name is non-empty. The file therefore gets
		/// a header and that one row.
		/// </summary>
		public void ExportHeader(string fileName)
		{
			ExportFromRecords(fileName
					, new List<Record>()
					, string.Empty
					, true
					, false
					, true);
		}

		/// <summary>
		/// Appends rows without a header or service tag. A non-empty rackAlias replaces the rack
		/// name in every generated tag. Calling ExportHeader first gives these rows their header.
		/// </summary>
		public void ExportInformation(string fileName, IList<Record> configRecords, string rackAlias)
		{
			ExportFromRecords(fileName, 
					configRecords,
					rackAlias, 
					false, 
					true,
					false);
		}

		public void Export(IStore store, string fileName)
		{
			// Exports everything in the store, overwriting the file with a header and the service
			// tag.
			IList<Record> configRecords = store.Retrieve().ToObjects<Record>();
			ExportFromRecords(fileName, 
					configRecords, 
					string.Empty, 
					true,
					false, 
					true);
		}

		private void ExportFromRecords(string fileName, IList<Record> configRecords, string rackAlias, bool hasHeader, bool doAppend, bool includeService)
		{
			var measurements = configRecords.OfType<Measurement>().ToList();
			var waveforms = configRecords.OfType<Waveform>().ToList();

			string rackName = string.Empty;
			Guid rackId = Guid.Empty;
			// The rack is the first SystemRecord whose ModuleId matches a Module in slot 2. If
			// there is none, the rack name stays empty and the id stays Guid.Empty, so no rack tag
			// is made unless an alias is given.
			var rackRecord = configRecords.OfType<SystemRecord>().FirstOrDefault(sysRec => 
			{ 
				var found=false;
				var module=configRecords.OfType<Module>().FirstOrDefault(modRec => 
						modRec.Id == sysRec.ModuleId && modRec.SlotNumberUI == 2); 
				if(module!=null) found=true;
				return found;
			});
			if(rackRecord != null)
			{
				rackName = rackRecord.RackName;
				rackId = rackRecord.Id;
			}
			if(rackAlias.IsNotNullOrEmpty()) rackName = rackAlias;

			// Create a map from a record id (measurement or rack) to the "tag"(s) that the measurement corresponds to. There may be multiple per measurement for a single point
			var idToTagMap = CreateIdToTagMap(configRecords
					, measurements
					, waveforms
					, rackId
					, rackName
					, includeService ? System.Environment.MachineName : string.Empty);

			// Create a set of tag information.
			IList<SetpointTagInformation> allTags = new List<SetpointTagInformation>();
			// One row per generated name: only Item2 is used here, and the tag type and alternate
			// name are not written.
			foreach (var idToTags in idToTagMap)
			{
				var id = idToTags.Key;
				foreach(var tag in idToTags.Value)
				{
					var tagType = tag.Item1;
					var tagName = tag.Item2;
					var alternateTagName = tag.Item3;
					allTags.Add(GetDefaultAttributes(id, tagName, configRecords));
				}
			}

			// When no tags were generated nothing is written at all, not even a header.
			if (allTags.Any()) WriteSetpointTagInformation(fileName, allTags, hasHeader, doAppend);
		}

		/// <summary>
		/// Writes the file, then reads it back into a new MemoryStream that the caller must
		/// dispose. WritePiTagCsvFile swallows write errors, so if the file was never created,
		/// OpenRead is what throws.
		/// </summary>
		public MemoryStream WriteSetpointTagInformation(string fileName, IList<SetpointTagInformation> piTagInfoList, bool hasHeader, bool doAppend)
		{
			var actualFileName = WritePiTagCsvFile(fileName, piTagInfoList, hasHeader, doAppend);

			// Read the written file back into a memory stream
			var memoryStream = new MemoryStream();
			using (var outFileStream = System.IO.File.OpenRead(actualFileName))
			{
				StreamUtils.Copy(outFileStream, memoryStream, new byte[4096]);
				// Rewinds so the caller reads from the first byte.
				memoryStream.Position = 0;
			}
			return memoryStream;
		}

		/// <summary>
		/// Returns the file name even after a failed write, because the exception is only logged.
		/// </summary>
		private string WritePiTagCsvFile(string fileName, IList<SetpointTagInformation> exportInformation, bool hasHeader, bool doAppend)
		{
			var actualFileName = string.Empty;
			try
			{
				actualFileName = fileName;
				var dir = Path.GetDirectoryName(actualFileName);
				// An empty directory part means a bare file name, written relative to the current
				// directory.
				if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
				using (StreamWriter writer = new StreamWriter(actualFileName, doAppend, Encoding.Unicode))
				{

					var csvWriter = new CsvWriter(writer);
					csvWriter.Configuration.RegisterClassMap<SetpointTagInformationWriteMap>();
					csvWriter.Configuration.HasHeaderRecord = hasHeader;
					// Fields are tab-separated and never quoted, so values must not contain tabs
					// or line breaks if each tag is to stay on one row.
					csvWriter.Configuration.Delimiter = "\t";
					csvWriter.Configuration.QuoteNoFields = true;
					csvWriter.WriteRecords(exportInformation);
				}
			}
			catch (Exception ex)
			{
				ex.Log(string.Format("Exception exporting Pi Tag Information to file: {0}", actualFileName));
			}
			return actualFileName;
		}

		/// <summary>
		/// Rack and service ids match no Measurement, so they keep the defaults. The span of 0
		/// becomes SpanDefault in the initializer below, and compress stays 1. Their names contain
		/// ".Status.", so they become step Int32 points.
		/// </summary>
		public SetpointTagInformation GetDefaultAttributes(Guid recordId, string generatedInstrumentTag, IList<Record> configRecords)
		{
			string recordUnit = string.Empty;
			float span = 0;
			float compDev = 0;
			float excDev = 0;
			float zero = 0;
			int archive = 1;
			int compress = 1;
			int shutdown = 0;
			string instDescriptor = string.Empty;
			string tagDescriptor = string.Empty;
			bool isStep = false;
			IExceptionDeviation exceptionDeviationSetting = null;
			string pointTypeName = string.Empty;
			var measId = Guid.Empty;
			
			var measurement = (Measurement)configRecords.FirstOrDefault(rec => rec is Measurement && rec.Id == recordId);
			if(measurement!=null)
			{
				measId = measurement.TypeId;
				var channel = measurement.GetChannelForMeasurement(configRecords);
				// Path is the channel asset path, a backslash, then the measurement name, or just
				// the name when there is no channel.
				instDescriptor = channel.IsNotNull() ? channel.AssetPath + "\\" + measurement.Name : measurement.Name;
				// Range to span and zero: Minimum -10 and Maximum 50 give span 60 and zero -10, so
				// SetpointTagInformation.Maximum reads back 50.
				span = measurement.Maximum - measurement.Minimum;
				zero = measurement.Minimum;

				if (channel.IsNotNull())
				{
					var tagDescriptorchar = channel.DisplayName + "." + measurement.DisplayName;
					var encdata_bytes = Encoding.GetEncoding(FromCodePage).GetBytes(tagDescriptorchar);
					var tDescriptor = Encoding.Default.GetString(encdata_bytes);
					tagDescriptor = tDescriptor;
					
					// <TYPE> is custom to Setpoint.  We are using it to store the channel type (Adapter channel, etc).
					var channelType = channel.GetChannelType();
					if (channelType != null)
					{
						pointTypeName = channelType.DisplayName;
					}
				}

				var unit = CoreConfigurationHelper.GetUnit(measurement.UnitId);
				if (unit.IsNotNull())
				{
					var encdata_bytes = Encoding.GetEncoding(FromCodePage).GetBytes(unit.DisplayName);
					var tDescriptor = Encoding.Default.GetString(encdata_bytes);
					recordUnit = tDescriptor;	
				}

				var waveform = configRecords.FirstOrDefault(rec => rec is Waveform && (rec as Waveform).MeasurementId == measurement.Id);
				// Tags whose measurement has a waveform are written uncompressed.
				compress = waveform.IsNotNull() ? 0 : 1;

				// Status tags get a fixed span, no unit and zero 0, and are compressed step
				// points. No exception deviation setting is made for them, so both deviations end
				// at 0.
				if(IsStatusTag(generatedInstrumentTag))
				{
					span = 268435456f;
					compress = 1;
					isStep = true;
					recordUnit = string.Empty;
					zero = 0;
				}
				else if(IsInterestingnessTag(generatedInstrumentTag))
				{
					// Interestingness tags are a 0–100 percent value, uncompressed, non-step.
					span = 100f;
					compress = 0;
					isStep = false;
					recordUnit = "%";
					zero = 0;
				}
				else if(waveform.IsNull())
				{
					// Only plain value tags without a waveform get a deviation setting; every
					// other case leaves both deviations at 0.
					exceptionDeviationSetting = excDevHelper.CreateExceptionDeviation(measurement, configRecords);
				}
				// Compression deviation is twice the exception deviation, and both are capped at
				// span. With excdev 3 and span 5, compdev 6 is cut to 5 and excdev stays 3.
				compDev = exceptionDeviationSetting.IsNotNull() ? exceptionDeviationSetting.ExceptionDeviation * 2 : 0;
				excDev = exceptionDeviationSetting.IsNotNull() ? exceptionDeviationSetting.ExceptionDeviation : 0;
				// The setting's IsStepValue overrides the step flag chosen above.
				isStep = exceptionDeviationSetting.IsNotNull() ? exceptionDeviationSetting.IsStepValue : isStep;
				compDev = compDev > span ? span : compDev;
				excDev = excDev > span ? span : excDev;
			}
			else if(IsStatusTag(generatedInstrumentTag))
			{
				compress = 1;
				isStep = true;
			}

			// A span of 0 or less, such as Minimum equal to Maximum, falls back to SpanDefault.
			// Step points get the Int32 point type and the rest get Float32.
			var pi = new SetpointTagInformation(path: instDescriptor
					, id: recordId
					, measTypeId: measId
					, name: generatedInstrumentTag
					, attributes: new Dictionary<string, object>())
			{
				Source = "SETPOINT"
				, IsCompressing = compress
				, IsArchiving = archive
				, CompressionMaximum = Convert.ToInt32(excDevHelper.CompDevMaxTimeInSeconds)
				, ExceptionMaximum = excDevHelper.ExcDevMaxTimeInSeconds
				, ExceptionMinimum = excDevHelper.ExcDevMinTimeInSeconds
				, EngineeringUnits = recordUnit
				, Span = span > 0 ? span : SetpointTagInformation.SpanDefault
				, CompressionDeviation = compDev
				, ExceptionDeviation = excDev
				, PointType = isStep ? SetpointPointType.Int32 : SetpointPointType.Float32
				, ChannelType = pointTypeName
				, Description = tagDescriptor
				, IsStep = isStep
				, Zero = zero
				, InstrumentTag = generatedInstrumentTag
				, AdapterAverageInSeconds= 0 
				, ExceptionDeviationSetting = exceptionDeviationSetting
				, Shutdown = shutdown
			};
			return pi;
		}

		/// <summary>
		/// Keys are measurement ids, the rack id, and Guid.Empty for the service. Each tuple holds
		/// the tag type, the name and an alternate name. Dictionary.Add throws if the same
		/// measurement id appears twice in the list.
		/// </summary>
		public IDictionary<Guid, IList<Tuple<SetpointTagType, string, string>>> CreateIdToTagMap(IList<Record> configRecords
				, IList<Measurement> measurements
				, IList<Waveform> waveforms
				, Guid rackId
				, string rackName
				, string serviceName)
		{
			var returnValue = new Dictionary<Guid, IList<Tuple<SetpointTagType, string, string>>>();

			foreach (var meas in measurements)
			{
				var chan = meas.GetChannelForMeasurement(configRecords);
				if (chan == null) continue;
				// An inactive channel, or one with no asset path, is skipped unless its type is
				// simulated or adapted.
				if ((!chan.IsActive || string.IsNullOrEmpty(chan.AssetPath)) && !IsSupported(chan)) continue;

				var waveform = waveforms.FirstOrDefault(wf => wf.MeasurementId == meas.Id);
				var isWaveable = waveform.IsNotNull();
				var isMainDisplay = meas.Index == 99;
				// A measurement with index 99 is kept only when a waveform refers to it.
				if (!isWaveable && isMainDisplay) continue;

				// Name generation throws InvalidRackConfigurationException when the channel's
				// module is missing, which aborts the whole export.
				var generatedPIPointName = GetPIPointName(resolver, rackName, meas, configRecords);
				var generatedPIPointAlternateName = GetUnknownPIPointNameForFutureReconciliation(resolver, rackName, meas, configRecords);
				var generatedPIStatusName = GetPIStatusName(resolver, rackName, meas, configRecords);
				var generatedPIStatusAlternateName = GetUnknownPIPointStatusNameForFutureReconciliation(resolver, rackName, meas, configRecords);
				var tags = new List<Tuple<SetpointTagType, string, string>>();
				tags.Add(Tuple.Create(SetpointTagType.Value, generatedPIPointName, generatedPIPointAlternateName));
				tags.Add(Tuple.Create(SetpointTagType.Status, generatedPIStatusName, generatedPIStatusAlternateName));
				if (configRecords.OfType<Waveform>().Any(wf => wf.MeasurementId == meas.Id))
				{
					// Interestingness names do not use the resolver, so the same name fills both
					// tuple slots.
					var gpn = GetPIInterestingnessPoints(rackName, meas, configRecords);
					tags.Add(Tuple.Create(SetpointTagType.Interestingness, gpn, gpn));
				}
				returnValue.Add(meas.Id, tags);
			}

			var generatedRackStatusTag = GetRackStatusTagName(rackName);
			var generatedServiceTag = GetServiceTagName(serviceName);

			// The indexer replaces any existing entry. When no rack record was found, rackId is
			// Guid.Empty, and a service entry on the next line replaces this rack entry.
			if (rackName.IsNotNullOrEmpty()) returnValue[rackId] = new List<Tuple<SetpointTagType, string, string>> { Tuple.Create(SetpointTagType.Value, generatedRackStatusTag, generatedRackStatusTag) };
			if (serviceName.IsNotNullOrEmpty()) returnValue[Guid.Empty] = new List<Tuple<SetpointTagType, string, string>> { Tuple.Create(SetpointTagType.Value, generatedServiceTag, generatedServiceTag) };

			return returnValue;
		}

		/// <summary>
		/// Channels of these two types stay exported even when inactive or without an asset path.
		/// </summary>
		public static bool IsSupported(Channel rec)
		{
			return rec.TypeId == Channel.SimulatedDataChannelType
				   || rec.TypeId == Channel.AdaptedDataChannelType;
		}
		
		public static bool IsWaveformTag(string tagName)
		{
			return tagName.Contains("Waveform.99") && !IsStatusTag(tagName);
		}

		/// <summary>
		/// Anything that is neither interestingness nor status counts as a measurement tag.
		/// </summary>
		public static bool IsMeasurementTag(string tagName)
		{
			return !IsInterestingnessTag(tagName) && !IsStatusTag(tagName);
		}

		/// <summary>
		/// Matches names from GetPIInterestingnessPoints such as "RackA.3.1.Interestingness.99".
		/// </summary>
		public static bool IsInterestingnessTag(string tagName)
		{
			return tagName.EndsWith(".Interestingness") || tagName.Contains(".Interestingness.");
		}

		public static bool IsStatusTag(string tagName)
		{
			// Matches the ".Quality" suffix added by GetPIStatusName, and the ".Status." part of
			// rack and service tag names.
			return tagName.EndsWith(".Quality") || tagName.Contains(".Status.");
		}

		public static bool IsDiagnosticTag(string tagName)
		{
			return tagName.Contains(".2.1.Gap.");
		}
			
		public static string GetPIInterestingnessPoints(string rackName, Measurement meas, IList<Record> configRecords)
		{
			var channel = meas.GetChannelForMeasurement(configRecords);
			// There is no null check here. Callers only reach this after CreateIdToTagMap has
			// confirmed that the channel exists.
			var module = channel.GetModule(configRecords);
			return string.Format("{0}.{1}.{2}.{3}.{4}", rackName, module.SlotNumberUI, channel.ChannelNumberUI, "Interestingness", meas.Index);
		}

		public static string GetRackStatusTagName(string rackName)
		{
			return string.Format("{0}.{1}", rackName, "Instrument.Status.0");
		}

		public static string GetServiceTagName(string serviceName)
		{ 
			return string.Format("{0}{1}.{2}", ServiceTagPrefix, serviceName, "Status.0");
		}

		public static string GetPIStatusName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
		{
			return string.Format("{0}.{1}", GetPIPointName(resolver, rackName, meas, configRecords), "Quality");
		}

		public static string GetUnknownPIPointStatusNameForFutureReconciliation(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
		{
			return string.Format("{0}.{1}", GetUnknownPIPointNameForFutureReconciliation(resolver, rackName, meas, configRecords), "Quality");
		}

		/// <summary>
		/// Always uses "UNKNOWN" and the type id, even when the type is known. This gives the name
		/// GetPIPointName would produce if the type could not be resolved.
		/// </summary>
		public static string GetUnknownPIPointNameForFutureReconciliation(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
		{
			var meastype = meas.GetMeasurementType();
			var instrumentTagIdentifier = meas.TypeId.ToString();
			var measurementType = "UNKNOWN";
			return GetTagName(resolver, rackName, meas, configRecords, measurementType, instrumentTagIdentifier);
		}

		public static string GetPIPointName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords)
		{
			var measType = meas.GetMeasurementType();
			var instrumentTagIdentifier = meas.TypeId.ToString();
			var measurementType = "UNKNOWN";
			// With a known type, the type name is used and the identifier is left empty.
			if (measType.IsNotNull())
			{
				measurementType = measType.Name;		
				instrumentTagIdentifier = string.Empty;
			}
			return GetTagName(resolver, rackName, meas, configRecords, measurementType, instrumentTagIdentifier);
		}

		static string GetTagName(ITagResolver resolver, string rackName, Measurement meas, IList<Record> configRecords, string measurementType, string instrumentTagIdentifier)
		{
			var chan = meas.GetChannelForMeasurement(configRecords);
			var module = chan.GetModule(configRecords);
			// Logs and throws instead of returning a partial name, so one broken measurement stops
			// the whole tag map.
			if (chan.IsNull() || module.IsNull())
			{
				var msg = string.Format("One or more components could not be found to create the PI Point Name for measurement {2}.  Channel: {0}, Module: {1}", chan, module, meas.Id);
				Log.AtError(msg);
				throw new InvalidRackConfigurationException(rackName,msg);
			}
			return resolver.GetTag(rackName, meas, measurementType, chan, module, instrumentTagIdentifier);
		}
	}

	/// <summary>
	/// The message is stored in Info and is not passed to the base Exception, so Message keeps the
	/// default text.
	/// </summary>
	public class InvalidRackConfigurationException : Exception
	{
		public InvalidRackConfigurationException() : this(string.Empty, string.Empty) { }
		public InvalidRackConfigurationException(string rackName, string info)
		{
			RackName = rackName;
			Info = info;
		}
		public string RackName { get; set; }
		public string Info { get; set; }
	}
}
