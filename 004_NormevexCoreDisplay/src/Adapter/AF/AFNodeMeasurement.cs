/*
 * Builds, for one measurement record, the AF attribute values and data references its element
 * needs, with the template version deciding which groups are filled. Validate starts from the base
 * node's result, resolves units of measure for the measurement and its transducer, and looks up
 * every attribute path through the property map. It then steps through version thresholds from 0
 * up to 22, adding data, status, setpoint, range, type and scale values. Most values are returned
 * for the caller to write, but data references and the state-definition array are changed on the
 * element directly. SetStateDefinitionAttributes expands one setpoint into per-state values, and
 * GetConfigString builds the PI point paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.UnitsOfMeasure;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Setpoint.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Setpoint.Core.Service.Adapter;
using Normevex.Core.Client.Helpers;
using AFHelper = Normevex.CoreDisplay.Services.AFHelper;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Maps a Measurement record onto an AF element by extending the base AFNode validation with
    /// measurement-specific attributes.
    /// </summary>
    public class AFNodeMeasurement : AFNode
    {
        /// <summary>
        /// The record must be a Measurement, and associatedElements and associatedInformation are
        /// read at index 0 without checks. Each block below runs once version reaches its
        /// threshold, so a higher version also gets every lower block; for example, version 12
        /// fills the 0, 2, 5, 11 and 12 blocks but not the version 22 state definitions.
        /// </summary>
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database, int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> list = new List<AFValue>();
            // Values from the base validation start the list, ahead of the measurement-specific
            // ones.
            list.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

            var measurement = record as Measurement;
            var afSubUnitValue = AFHelper.GetAFSubUnit(database, measurement.SubUnit, propertyMap.CultureInfo);
            var associatedElement = associatedElements[0];
            // The host name becomes the server part of every PI point config string built below.
            string hostName = associatedInformation[0];
            var isSimulated = measurement.IsSimulated(configRecords);

            // When the unit id resolves to no unit, measurementUom stays null and every value
            // below that uses it carries no UOM.
            var measurementUnit = CoreConfigurationHelper.GetUnit(measurement.UnitId);
            UOM measurementUom = null;
            if (measurementUnit != null)
            {
                measurementUom = AFUOMBuilder.GetUnitOfMeasure(measurementUnit.Name, measurementUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
            }

            // The transducer's unit matters only as an abbreviation for the ScaledData config
            // string; it stays empty when there is no channel transducer, no unit or no matching
            // UOM.
            var transducer = CoreConfigurationHelper.GetTransducer(CoreConfigurationHelper.GetChannelForMeasurement(measurement, configRecords), configRecords);
            string unit = string.Empty;
            if(transducer != null)
            {
                var transducerUnit = CoreConfigurationHelper.GetUnit(transducer.UnitId);
                if(transducerUnit != null)
                {
                    var scaledDataUom = AFUOMBuilder.GetUnitOfMeasure(transducerUnit.Name, transducerUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
                    if(scaledDataUom != null)
                    {
                        unit = scaledDataUom.Abbreviation;
                    }
                }
            }

            // Every path is resolved once through the property map, always with index 0, and
            // reused by the version blocks.
            var dataPath = propertyMap.GetMappedPath("Data", 0);
            var dataStatusPath = propertyMap.GetMappedPath("Data Status", 0);
            var scaledDataPath = propertyMap.GetMappedPath("ScaledData", 0);
            var isPrimaryPath = propertyMap.GetMappedPath("Is Primary", 0);
            var subunitPath = propertyMap.GetMappedPath("Subunit", 0);
            var nPath = propertyMap.GetMappedPath("N", 0);
            var measurementTypePath = propertyMap.GetMappedPath("Measurement Type", 0);
            var measurementTypeIdPath = propertyMap.GetMappedPath("Measurement Type Id", 0);
            var measurementIndexPath = propertyMap.GetMappedPath("Measurement Index", 0);
            var scaleIdPath = propertyMap.GetMappedPath("Scale Id", 0);
            var slowrollDataPath = propertyMap.GetMappedPath("Slowroll Data", 0);
            var minimumPath = propertyMap.GetMappedPath("Minimum", 0);
            var maximumPath = propertyMap.GetMappedPath("Maximum", 0);
            var speedReferencePath = propertyMap.GetMappedPath("Speed Reference", 0);
            var overPath = propertyMap.GetMappedPath("Over", 0);
            var underPath = propertyMap.GetMappedPath("Under", 0);

            // A threshold of 0 makes this block run for any non-negative version.
            const int firstRelease = 0;

            if (firstRelease <= version)
            {
                if (isSimulated)
                {
                    
                    // One simulated speed value feeds both Data and Slowroll Data, so the two
                    // attributes agree while simulating.
                    float simulatedSpeed = measurement.GetSimulatedSpeedValue(configRecords);
                    
                    // Exception occurs when reach this point without setting the data reference to focus on value. 
                    // Need to set data ref to no data ref, then do value update
                    AFHelper.SetDataReferenceType(element.Attributes[dataPath], String.Empty, String.Empty, String.Empty);
                    AFHelper.SetDataReferenceType(element.Attributes[dataStatusPath], String.Empty, String.Empty, String.Empty);
                    AFHelper.SetDataReferenceType(element.Attributes[slowrollDataPath], String.Empty, String.Empty, String.Empty);

                    list.Add(new AFValue {Value = simulatedSpeed, Attribute = element.Attributes[dataPath], UOM = measurementUom});
                    list.Add(new AFValue {Value = 2u, Attribute = element.Attributes[dataStatusPath]});//set as simulation dataStatus to 2
                    list.Add(new AFValue { Value = simulatedSpeed, Attribute = element.Attributes[slowrollDataPath], UOM = measurementUom });
                }
                else
                {
                    
                    // Tags are looked up by measurement id, so piTagMap must hold Data and
                    // DataStatus entries for this measurement; a missing key makes the dictionary
                    // indexer throw.
                    AFHelper.SetDataReferenceType(element.Attributes[dataPath], "PI Point", GetConfigString(hostName, piTagMap[measurement.Id][SetpointTagType.Data].Name), null);
                    AFHelper.SetDataReferenceType(element.Attributes[dataStatusPath], "PI Point", GetConfigString(hostName, piTagMap[measurement.Id][SetpointTagType.DataStatus].Name), null);
                    // Only the Data reference gets the measurement UOM; DataStatus is left without
                    // one.
                    element.Attributes[dataPath].DataReference.UOM = measurementUom;

                    var scaledDataConfigString = element.Attributes[scaledDataPath].DataReference.ConfigString;
                    // Any earlier ";UOM=" entry is removed first so repeated runs do not pile up
                    // suffixes; entries after it are kept. Example:
                    // "\\h\t;UOM=mm" becomes "\\h\t" before "mm/s" is appended.
                    if (scaledDataConfigString.Contains(";UOM="))
                    {
                        int uomIndex = scaledDataConfigString.IndexOf(";UOM=");
                        // The search for the next ';' starts after the leading ';' of the match,
                        // so later entries survive: "\\h\t;UOM=mm;x" loses only ";UOM=mm" and
                        // becomes "\\h\t;x".
                        int uomEnd = scaledDataConfigString.IndexOf(';', uomIndex + 1);
                        element.Attributes[scaledDataPath].DataReference.ConfigString = scaledDataConfigString.Remove(uomIndex, (uomEnd < 0 ? scaledDataConfigString.Length : uomEnd) - uomIndex);
                    }

                    // With no transducer unit, any earlier UOM entry has still been removed and
                    // none is appended.
                    if (!string.IsNullOrEmpty(unit))
                    {
                        element.Attributes[scaledDataPath].DataReference.ConfigString += string.Format(";UOM={0}", unit);                        
                    }
                }
                // IsPrimary and Subunit are written in both the simulated and the PI point branch.
                list.Add(new AFValue { Value = measurement.IsPrimary, Attribute = element.Attributes[isPrimaryPath] });
                list.Add(new AFValue { Value = afSubUnitValue, Attribute = element.Attributes[subunitPath] });
            }

            const int rev2 = 2;

            if (rev2 <= version)
            {
                // The configured measurement type is preferred, then one derived from TypeId; if
                // both are null the translated "Unknown" is written as the name.
                var measurementType = CoreConfigurationHelper.GetMeasurementType(measurement) ?? CalculatedDescriptor.GetMeasurementType(measurement.TypeId);
                var measurementTypeName = "Unknown".Translate();
                if (measurementType != null) measurementTypeName = measurementType.Name;
                list.Add(new AFValue { Value = measurementTypeName, Attribute = element.Attributes[measurementTypePath] });
                // N comes from the measurement's configuration records, not from the measurement
                // itself.
                var nX = CoreConfigurationHelper.GetNxForMeasurement(measurement, configRecords);
                list.Add(new AFValue { Value = nX, Attribute = element.Attributes[nPath] });
            }

            const int rev5 = 5;

            if (rev5 <= version)
            {
                // Each setpoint adds its own entries. From version 13, setpoints of the same
                // severity target the same attributes, so their values follow one another in the
                // list.
                foreach (var setpoint in CoreConfigurationHelper.GetMeasurementSetpoints(measurement, configRecords))
                {
                    //Hotfix for SetpointShiftedException throw when attempting to write the measurement as a whole
                    #region Rev13 HotFix

                    const int rev13 = 13;

                    if (rev13 <= version)
                    {
                        var alertOverPath = propertyMap.GetMappedPath("Alert Over", 0);
                        var alertUnderPath = propertyMap.GetMappedPath("Alert Under", 0);
                        var alertMethodPath = propertyMap.GetMappedPath("Alert Method", 0);

                        // Any severity other than danger, including unrecognised ones, uses the
                        // Alert paths here, while the older branch below skips such setpoints.
                        if (setpoint.Severity == Severity.DangerSeverity)
                        {
                            alertOverPath = propertyMap.GetMappedPath("Danger Over", 0);
                            alertUnderPath = propertyMap.GetMappedPath("Danger Under", 0);
                            alertMethodPath = propertyMap.GetMappedPath("Danger Method", 0);
                        }
                        
                        // From version 22 the limits go into state-definition children, covering
                        // the extra SetpointValueState levels as well as the base value.
                        if(version >= 22)
                        {
                            list.Append(SetStateDefinitionAttributes(setpoint, measurementUom, element.Attributes[alertOverPath]));
                            list.Append(SetStateDefinitionAttributes(setpoint, measurementUom, element.Attributes[alertUnderPath], true));
                        }
                        else
                        {
                            // Before version 22 both limits are written even when the setpoint has
                            // them disabled.
                            list.Add(new AFValue { Value = setpoint.Value, UOM = measurementUom, Attribute = element.Attributes[alertOverPath] });
                            list.Add(new AFValue { Value = setpoint.UnderValue, UOM = measurementUom, Attribute = element.Attributes[alertUnderPath] });
                        }

                        // The sub-unit is also copied onto a Subunit child under each limit
                        // attribute.
                        list.Add(new AFValue { Value = afSubUnitValue, Attribute = element.Attributes[alertOverPath].Attributes[subunitPath] });
                        list.Add(new AFValue { Value = afSubUnitValue, Attribute = element.Attributes[alertUnderPath].Attributes[subunitPath] });
                        // The setpoint method is converted into its AF value through the database
                        // and culture before being written.
                        list.Add(new AFValue { Value = AFHelper.GetSetpointMethod(database, setpoint.Method, propertyMap.CultureInfo), Attribute = element.Attributes[alertMethodPath] });
                    }
                    else
                    {

                        #endregion
                        string path;
                        // Before version 13 each severity has a parent attribute with Over and
                        // Under children.
                        switch (setpoint.Severity)
                        {
                            case Severity.DangerSeverity:
                                path = propertyMap.GetMappedPath("Danger", 0);
                                break;
                            case Severity.AlertSeverity:
                                path = propertyMap.GetMappedPath("Alert", 0);
                                break;
                            default:
                                // Severities other than danger and alert get an empty path and
                                // write nothing.
                                path = string.Empty;
                                break;
                        }

                        if (path.IsNotNullOrEmpty())
                        {
                            // Here, unlike the version 13 branch, only enabled limits are written.
                            if (setpoint.OverValueEnabled)
                            {
                                list.Add(new AFValue { Value = setpoint.Value, UOM = measurementUom, Attribute = element.Attributes[path].Attributes[overPath] });
                            }

                            if (setpoint.UnderValueEnabled)
                            {
                                list.Add(new AFValue { Value = setpoint.UnderValue, UOM = measurementUom, Attribute = element.Attributes[path].Attributes[underPath] });
                            }
                        }
                    }
                    #region Rev5HotFix
                }

                // A Formula slowroll reference, matched case-insensitively, is left alone; any
                // other plug-in is pointed at the Data tag with the measurement UOM. This check
                // also runs for simulated measurements.
                if (element.Attributes[slowrollDataPath].DataReferencePlugIn != null &&
                    string.Compare(element.Attributes[slowrollDataPath].DataReferencePlugIn.Name, "Formula", true) != 0)
                {
                    element.Attributes[slowrollDataPath].DataReference.ConfigString = GetConfigString(hostName, piTagMap[measurement.Id][SetpointTagType.Data].Name); ;
                    element.Attributes[slowrollDataPath].DataReference.UOM = measurementUom;
                }

                // Minimum and Maximum carry the measurement UOM, and each also gets the sub-unit
                // on its Subunit child.
                list.Add(new AFValue { Value = measurement.Minimum, UOM = measurementUom, Attribute = element.Attributes[minimumPath] });
                list.Add(new AFValue { Value = measurement.Maximum, UOM = measurementUom, Attribute = element.Attributes[maximumPath] });

                list.Add(new AFValue { Value = afSubUnitValue, Attribute = element.Attributes[minimumPath].Attributes[subunitPath] });
                list.Add(new AFValue { Value = afSubUnitValue, Attribute = element.Attributes[maximumPath].Attributes[subunitPath] });
                #endregion
            }

            const int rev11 = 11;

            if (rev11 <= version)
            {
                // From version 11 the measurement index and scale id are written.
                list.Add(new AFValue { Value = measurement.Index, Attribute = element.Attributes[measurementIndexPath] });

                var measurementType = CoreConfigurationHelper.GetMeasurementType(measurement) ?? CalculatedDescriptor.GetMeasurementType(measurement.TypeId);
                if (measurementType != null)
                {
                    // An integrated measurement unit selects IntegratedScaleId, otherwise ScaleId;
                    // with no measurement type no scale id is written.
                    list.Add(new AFValue { Value = (measurementUnit != null && measurementUnit.IsIntegrated) ? measurementType.IntegratedScaleId : measurementType.ScaleId, Attribute = element.Attributes[scaleIdPath] });
                }
            }

            const int rev12 = 12;

            if (rev12 <= version)
            {
                // The raw TypeId is written from version 12 alongside the type name from version
                // 2.
                list.Add(new AFValue { Value = measurement.TypeId, Attribute = element.Attributes[measurementTypeIdPath] }); 
            }

            // Only elements whose template allows extension may receive the added phase attribute.
            if (element.Template != null && element.Template.AllowElementToExtend)
            {
                if (measurement.TypeId == Measurement.NXPhaseTypeId || measurement.TypeId == Measurement.RodPosPhaseTypeId)
                {
                    var xnPhasePath = propertyMap.GetMappedPath("Phase Measurement", 0);

                    var attr = element.Attributes[xnPhasePath];
                    if (attr == null)
                    {
                        // The attribute is created on first run and reused afterwards, so repeated
                        // validation does not add duplicates.
                        attr = element.Attributes.Add(xnPhasePath);
                    }

                    // The formula subtracts 360 once for values above 360: 370 becomes 10 and 200
                    // stays 200, while 730 becomes 370.
                    string formula = string.Format("A={0};[if A > 360 then A - 360 else A]", dataPath);
                    attr.Type = typeof(float);

                    // The formula result carries the measurement UOM abbreviation, or null when
                    // the measurement has no unit.
                    AFHelper.SetDataReferenceType(attr, "Formula", formula, measurementUom != null ? measurementUom.Abbreviation : null);
                }
            }

            #region rev16

            // The firstRelease check holds for any non-negative version, so in practice only a
            // null associated element skips the speed reference.
            if (associatedElement != null && firstRelease <= version)
            {
                list.Add(new AFValue { Value = associatedElement, Attribute = element.Attributes[speedReferencePath] });
            }
            #endregion
            return list;
        }

        /// <summary>
        /// Returns values for the state-definition children under one limit attribute, reading the
        /// under value when under is true and the over value otherwise; it also writes the combined
        /// array itself.
        /// </summary>
        private List<AFValue> SetStateDefinitionAttributes(SetPoint setpoint, UOM measurementUom, AFAttribute setpointAttribute, bool under = false)
        {
            List<AFValue> list = new List<AFValue>();
            // Set value for the default alert state
            AFAttribute stateDefinitionsAttr = setpointAttribute.Attributes["TemplateName_Attribute_Measurement_StateDefinitions".Translate()];
            // Child 0 is taken by position and holds the base limit; later children are looked up
            // by name.
            AFAttribute stateDefinitionsChild = stateDefinitionsAttr.Attributes.Count > 0 ? stateDefinitionsAttr.Attributes[0] : null;
            if (stateDefinitionsChild == null)
            {
                // This means the element was created as version 13 or earlier. There's no state definitions so it's compatible 
                // with how things are now (as in Magik). 
                return list;
            }

            // Only a Formula-based limit attribute has its data reference UOM updated.
            if (setpointAttribute.DataReferencePlugIn != null && setpointAttribute.DataReferencePlugIn.Name == "Formula")
            {
                setpointAttribute.DataReference.UOM = measurementUom;
            }
            // The base setpoint value always comes first, so list index matches state number.
            list.Add(new AFValue { Value = under ? setpoint.UnderValue : setpoint.Value, UOM = measurementUom, Attribute = stateDefinitionsChild });

            // Loop stops at the first missing SetpointValueState property or when the attribute
            // has no more than i children, so later states are never written even if they exist on
            // the setpoint.
            for (int i = 1; i <= 15; ++i)
            {
                SetpointValue sv = setpoint.GetProperty("SetpointValueState" + i.ToString()) as SetpointValue;
                if (sv == null || stateDefinitionsAttr.Attributes.Count <= i)
                {
                    // ran out of setpoints
                    break;
                }

                // A disabled state is written as 0 rather than skipped, keeping later states at
                // their positions.
                float value = 0.0f;
                if (sv.Enabled)
                {
                    value = under ? sv.UnderValue : sv.Value;
                }
                // Children 1 onward are found by the name matching their state number.
                stateDefinitionsChild = stateDefinitionsAttr.Attributes[i.ToString()];
                list.Add(new AFValue { Value = value, UOM = measurementUom, Attribute = stateDefinitionsChild });
              
            }
      
            // The array mirrors the list order: with 3 children and 5 defined states, the loop
            // stops at i = 3 and the array is [base, state1, state2].
            float[] setpointValues = list.Select(x => x.ValueAsSingle()).ToArray();
            AFValue setpointArrayValue = new AFValue { Value = setpointValues, UOM = measurementUom, Attribute = stateDefinitionsAttr };
            // The array is set on the parent attribute at once, while the per-child values are
            // only returned for the caller to write.
            stateDefinitionsAttr.SetValue(setpointArrayValue);

            return list;
        }

        private string GetConfigString(string hostName, string tag)
        {
            // Forms a PI point path from host and tag: "srv" and "T1" give "\\srv\T1".
            return string.Format(@"\\{0}\{1}", hostName, tag);
        }
    }
}
