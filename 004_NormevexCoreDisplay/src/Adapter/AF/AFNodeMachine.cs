/*
 * Maps a machine's AF element during validation for configuration versions 22 and up. It finds the
 * machine's overall channel and that channel's measurement in the config records. It points the
 * Current State and State Data Status attributes at that measurement's PI tags and adds values for
 * the Machine Id and Rack Name attributes. A missing channel or measurement is logged as a warning
 * and returns the list built so far.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Setpoint.Core.Domain;
using Machine = Setpoint.Core.Domain.Machine;
using Record = Normevex.Core.Model.Record;

namespace Normevex.CoreDisplay.Adapter.AF
{
	public class AFNodeMachine : AFNode
	{
		public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, OSIsoft.AF.AFDatabase database, int version, IList<string> associatedInformation, IDictionary<System.Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<System.Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
		{
			var response = new List<AFValue>();

			response.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

			// Earlier versions return here without any of the machine-specific mapping below.
			if (version < 22) return response;

			var machine = record as Machine;
			if (machine == null) return response;

			// The first Channel in configRecords whose MachineId matches becomes the overall
			// channel, so record order decides which one wins when several match.
			var overallChannel = configRecords.OfType<Channel>().FirstOrDefault(x => x.MachineId == machine.Id);
			if (overallChannel == null)
			{
				Log.AtWarning($"machine {machine.MachineAsset} ({machine.Id}) has no overall channel.");
				return response;
			}

			var overallMeasurement = configRecords.OfType<Measurement>().FirstOrDefault(x => x.ChannelId == overallChannel.Id);
			if (overallMeasurement == null)
			{
				Log.AtWarning($"channel {overallChannel.Name} ({overallChannel.Id}) has no overall measurement.");
				return response;
			}

			// associatedInformation carries the collection system name at index 0 and the zone
			// name at index 1; a shorter list yields empty strings.
			var collectionSystemName = associatedInformation.Count > 0 ? associatedInformation[0] : string.Empty;

			var currentStatePath = propertyMap.GetMappedPath("Current State");
			var dataStatusPath = propertyMap.GetMappedPath("State Data Status");
			var machineIdPath = propertyMap.GetMappedPath("Machine Id");
			var parentNamePath = propertyMap.GetMappedPath("Rack Name");

			// Both tag lookups index piTagMap directly, so the measurement's Id must map to both
			// CurrentState and DataStatus entries.
			element.Attributes[currentStatePath].SetDataReferenceType("PI Point", GetConfigString(collectionSystemName, piTagMap[overallMeasurement.Id][SetpointTagType.CurrentState].Name));
			element.Attributes[dataStatusPath].SetDataReferenceType("PI Point", GetConfigString(collectionSystemName, piTagMap[overallMeasurement.Id][SetpointTagType.DataStatus].Name));
			response.Add(new AFValue { Value = machine.Id, Attribute = element.Attributes[machineIdPath] });

			var zoneName = associatedInformation.Count > 1 ? associatedInformation[1] : string.Empty;
			response.Add(new AFValue { Value = zoneName, Attribute = element.Attributes[parentNamePath] });

			return response;
		}

		private string GetConfigString(string hostName, string tag)
		{
			// For host "srv" and tag "T1" the result is \\srv\T1; an empty host gives \\\T1.
			return $@"\\{hostName}\{tag}";
		}
	}
}
