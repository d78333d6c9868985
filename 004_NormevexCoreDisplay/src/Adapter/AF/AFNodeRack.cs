/*
 * Brings an AF element for a rack up to date with its configuration records, gated by a schema
 * version number. Validate reads three values from associatedInformation and attribute paths from
 * the property map. It then compares them with the element's current attribute values and collects
 * changed values in a list it returns. From certain versions on, it also replaces the rack config
 * file attribute and creates child elements for simulated-data channels. It gives those child
 * elements PI Point attributes through AddVirtualAttribute, and at the top version it adds the
 * module's IP address. GetConfigString and the file-deletion helpers support these steps.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.UnitsOfMeasure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;


namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Rack-specific AF node that extends the base validation with rack attributes, a config file
    /// and simulated-channel elements.
    /// </summary>
    public class AFNodeRack : AFNode
    {
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database, int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            var parameters = new List<AFValue>();
            parameters.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));
            // associatedInformation needs at least three entries. Index 0 is used both as the PI
            // server host in config strings and as the "PI Server Name" value, index 1 is the root
            // path and index 2 is the rack version.
            string rackConfig = associatedInformation[0];
            string rootPath = associatedInformation[1];
            string version_ = associatedInformation[2];
            // The cast gives null for any other record type, and system is dereferenced once
            // version is 0 or higher.
            SystemRecord system = record as SystemRecord;

            string piServerPath = propertyMap.GetMappedPath("PI Server Name", 0);
            string attributeName = propertyMap.GetMappedPath("RackStatus", 0);

            //Root Path
            string rootpath = propertyMap.GetMappedPath("Root Path", 0);
            string RackVersion = propertyMap.GetMappedPath("Rack Version", 0);

            string configProper = propertyMap.GetMappedPath("Rack Config", 0);

            // The version checks build on each other: version 12 runs the 0, 9 and 12 blocks but
            // not 15, 17 or 19, and a negative version skips them all.
            if (0 <= version)
            {
                // Points the status attribute at the system's measurement tag. Host "srv" and tag
                // "T1" give the config string \\srv\T1.
                element.Attributes[attributeName].DataReference.ConfigString = GetConfigString(rackConfig, piTagMap[system.Id][SetpointTagType.Measurement].Name);
                // Values are compared as strings, and an AFValue is only queued when they differ,
                // so unchanged attributes are not returned.
                if (rackConfig != element.Attributes[piServerPath].GetValue().Value.ToString())
                {
                    parameters.Add(new AFValue() { Value = rackConfig, Attribute = element.Attributes[piServerPath] });
                }
            }
            if (9 <= version)
            {
                if (rootPath != element.Attributes[rootpath].GetValue().Value.ToString())
                {
                    parameters.Add(new AFValue() { Value = rootPath, Attribute = element.Attributes[rootpath] });
                }
            }
            if (12 <= version)
            {
                if (version_ != element.Attributes[RackVersion].GetValue().Value.ToString())
                {
                    parameters.Add(new AFValue() { Value = version_, Attribute = element.Attributes[RackVersion] });
                }
            }
            if (15 <= version)
            {
                try
                {
                    // Create a Rack Config File, deleting any pre-existing file
                    string timeStamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    // The previous file is deleted and the attribute cleared before the upload. If
                    // a later step throws, the attribute is left without a file.
                    DeleteExistingFileAttribute(element, configProper);
                    using (var ms = new MemoryStream())
                    {
                        var metFile = new MetFile(MetFileType.Cmd);
                        // The config records are written as a Cmd-type MetFile into the memory
                        // stream, which is then uploaded as the file's content.
                        metFile.ToStream(ms, configRecords.ToStream(), false);
                        var rackConfigFile = new AFFile(element.Attributes[configProper]);
                        // The file name is the rack name plus a 14-digit local timestamp, for
                        // example Rack1_ followed by yyyyMMddHHmmss and ".txt".
                        rackConfigFile.Upload(string.Concat(system.RackName, "_", timeStamp, ".txt"), ms);
                        element.Attributes[configProper].SetValue(rackConfigFile, (UOM)null);
                    }
                }
                catch (Exception exception)
                {
                    // Errors are only logged, so Validate still returns the values collected so
                    // far.
                    Exception ex = exception;
                    CoreExtensions.Log(ex, "Failed to add config to AF Rack node", "", "C:\\BuildAgent\\work\\b416aa3813d33424\\Yosemite\\CoreDisplay\\Adapter\\AF\\AFNodeRack.cs", "Validate", 122);
                }
            }

            // The module with SlotNumberUI 2 is the parent that the simulated channels and the IP
            // address are taken from; if none exists, versions 17 and 19 add nothing.
            Module samModule = configRecords.OfType<Module>().FirstOrDefault((Module m) => m.SlotNumberUI == 2);

            if (17 <= version && samModule != null)
            {
                // Only simulated-data channels under that module get a child element.
                foreach (Channel simChan in configRecords.OfType<Channel>().Where<Channel>((Channel rec) => rec.TypeId == Channel.SimulatedDataChannelType && rec.ParentId == samModule.Id).ToList())
                {
                    AFElement simulatedElement;
                    bool exists;
                    simulatedElement = AFHelper.CreateAFElement(database, element, simChan.DisplayName, string.Empty, null, out exists);
                    if (simulatedElement != null)
                    {
                        // Records the created or found element under the channel id in the shared
                        // elementMap.
                        elementMap[simChan.Id] = simulatedElement;
                        foreach (Measurement simMeas in configRecords.OfType<Measurement>().Where((Measurement m) => m.ParentId == simChan.Id))
                        {
                            if (piTagMap.TryGetValue(simMeas.Id, out var simPiTags))
                            {
                                // The system status channel reads the status tag instead of the
                                // measurement tag.
                                AddVirtualAttribute(propertyMap.CultureInfo, database, rackConfig, simPiTags, simulatedElement, simMeas, simChan.Number == Channel.SystemStatusChannelNumber);
                            }
                            else
                            {
                                // Measurements without PI tags are logged and get no attribute.
                                Normevex.Core.Log.AtInfo("NO SIM PI TAG FOR MEASUREMENT: " + simMeas.Name, "", "C:\\BuildAgent\\work\\b416aa3813d33424\\Yosemite\\CoreDisplay\\Adapter\\AF\\AFNodeRack.cs", "Validate", 162);
                            }
                        }
                    }
                }
            }

            if (19 <= version && samModule != null)
            {
                string ipAddressPath = propertyMap.GetMappedPath("IP Address", 0);
                // Unlike the earlier attributes, the IP address is added without comparing it to
                // the current value.
                parameters.Add(new AFValue() { Value = samModule.IPAddressDAQ, Attribute = element.Attributes[ipAddressPath] });
            }

            return parameters;
        }

        /// <summary>
        /// Ensures the element has an attribute named after the measurement, binds it to a PI Point
        /// and types it as float. The tag map must hold the chosen tag type, or the indexer throws.
        /// </summary>
        private void AddVirtualAttribute(CultureInfo cultureInfo, AFDatabase database, string piServerName, IDictionary<SetpointTagType, PIPoint> simPiTags, AFElement simulatedElement, Measurement simMeas, bool useStatusAsValue)
        {
            string unitOfMeasureConfigString = string.Empty;
            if (!simulatedElement.Attributes.Contains(simMeas.DisplayName))
            {
                simulatedElement.Attributes.Add(simMeas.DisplayName);
            }

            Unit unit = CoreConfigurationHelper.GetUnit(simMeas.UnitId);
            // The unit suffix is added only when both the unit and the UOM database exist and a
            // matching UOM is found; otherwise the config string has no unit.
            if ((unit != null) && (database.PISystem.UOMDatabase != null))
            {
                UOM unitOfMeasure = AFUOMBuilder.GetUnitOfMeasure(unit.Name, unit.Description, database.PISystem.UOMDatabase, cultureInfo);
                if (unitOfMeasure != null)
                {
                    unitOfMeasureConfigString = string.Format(";UOM={0}", unitOfMeasure.Abbreviation);
                }
            }
            
            AFAttribute att = simulatedElement.Attributes[simMeas.DisplayName];
            SetpointTagType tagType = useStatusAsValue ? SetpointTagType.MeasurementStatus : SetpointTagType.Measurement;
            AFHelper.SetDataReferenceType(att, "PI Point", GetConfigString(piServerName, simPiTags[tagType].Name), null);
            if (att.DataReference != null)
            {
                // Appends the unit after the path, so an abbreviation "m" gives \\srv\T1;UOM=m.
                att.DataReference.ConfigString += unitOfMeasureConfigString;
            }
            att.Type = typeof(float);
        }

        private string GetConfigString(string hostName, string tag)
        {
            // Builds the PI Point path as two backslashes, the host, one backslash and then the
            // tag.
            return string.Format("\\\\{0}\\{1}", hostName, tag);
        }

        private void DeleteExistingFileAttribute(AFElement element, string attributeProperty)
        {
            DeleteFileAttribute(element.Attributes[attributeProperty]);
        }

        /// <summary>
        /// Does nothing for a null attribute or a value that is not an AFFile. Otherwise it deletes
        /// the stored file and sets the attribute value to null.
        /// </summary>
        public static void DeleteFileAttribute(AFAttribute att)
        {
            if (att != null)
            {
                AFValue currentValue = att.GetValue();
                if ((currentValue != null) && (currentValue.Value is AFFile))
                {
                    (currentValue.Value as AFFile).Delete();
                    att.SetValue(null, null);
                }
            }
        }
    }
}
