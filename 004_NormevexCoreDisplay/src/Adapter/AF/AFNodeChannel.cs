/*
 * Brings an AF element for a channel in line with its Channel configuration record. It gathers the
 * changes as AFValue entries instead of writing most attributes directly. Validate starts from the
 * base class's queued values and resolves every attribute path through the PropertyMap. It then
 * compares the channel, its module, transducer, speed reference and phase trigger with the
 * element's current attribute values, and queues a value only where they differ. Data reference
 * config strings and the speed reference reset are changed on the element at once rather than
 * queued. The version argument gates most checks: 0 and up for most, 7 and up for channel type,
 * while machine id, recip reference and device type ignore it.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.UnitsOfMeasure;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// The CORE-AF node for Channel records.
    /// </summary>
    public class AFNodeChannel : AFNode
    {
        /// <summary>
        /// Updates the <paramref name="element"/> to match the <paramref name="record"/> and return an AFValues batch of queued changes.
        /// </summary>
        public override IList<AFValue> Validate(AFElement element, Record record, String configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database, Int32 version, IList<String> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<String, Object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            // Collects every queued change, with the base class's results first and this class's
            // entries after them.
            IList<AFValue> afValues = new List<AFValue>();

            afValues.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

            // Any record that is null or not a Channel fails here with a NullReferenceException,
            // so everything below can assume a Channel.
            Channel channel = record as Channel ?? throw new NullReferenceException("Missing Channel Record");
            // The module may be null, and every module-based check below tests for that before
            // using it.
            Module module = CoreConfigurationHelper.GetModule(channel, configRecords);
            // Each attribute path is looked up once by its display name; the
            // element.Attributes[path] lookups below depend on these names being mapped in the
            // property map.
            String rackPath = propertyMap.GetMappedPath("Rack");
            String channelNumberPath = propertyMap.GetMappedPath("Channel Number");
            String slotNumberPath = propertyMap.GetMappedPath("Slot Number"); 
            String slotNamePath = propertyMap.GetMappedPath("Slot Name");
            String channelTypePath = propertyMap.GetMappedPath("Channel Type");
            String orientationPath = propertyMap.GetMappedPath("Orientation");
            String directionPath = propertyMap.GetMappedPath("Direction");
            String scaleFactorPath = propertyMap.GetMappedPath("Scale Factor");
            String transducerNamePath = propertyMap.GetMappedPath("Transducer");
            String scaleFactorUOMPath = propertyMap.GetMappedPath("Scale Factor UOM");
            String scaledZeroPositionPath = propertyMap.GetMappedPath("Scaled Zero Position");
            String statusPath = propertyMap.GetMappedPath("Status");
            String dataStatusPath = propertyMap.GetMappedPath("Data Status");
            String speedReferencePath = propertyMap.GetMappedPath("Speed Reference");
            String directionOfRotationPath = propertyMap.GetMappedPath("Direction Of Rotation");
            String machineIdPath = propertyMap.GetMappedPath("Machine Id");
            String recipReferencePath = propertyMap.GetMappedPath("Recip Reference");

            // associatedElements is read by position: 0 is the rack, 1 the speed reference, 2 the
            // data status, 3 the recip reference, so a list with fewer than four entries throws.
            // Entries 1 to 3 are checked for null further down.
            AFElement rackElement = associatedElements[0];
            AFElement speedReferenceElement = associatedElements[1];
            AFElement dataStatusElement = associatedElements[2];
            AFElement recipReferenceElement = associatedElements[3];

            // A negative version skips all the rack, channel and slot comparisons in this block.
            if ((version >= 0))
            {
                //  RackID
                if (rackElement != (AFElement)element.Attributes[rackPath].GetValue().Value)
                {
                    // Queued only when the attribute's current value differs from the rack
                    // element; the cast above expects the stored value to be an AFElement or null.
                    afValues.Add(new AFValue
                    {
                        Value = rackElement,
                        Attribute = element.Attributes[rackPath],
                    });
                }

                //  ChannelNumber
                if (channel.ChannelNumberUI != Convert.ToInt32(element.Attributes[channelNumberPath].GetValue().Value))
                {
                    // Convert.ToInt32 turns a null stored value into 0, so a channel number of 0
                    // against an empty attribute queues nothing.
                    afValues.Add(new AFValue
                    {
                        Value = channel.ChannelNumberUI,
                        Attribute = element.Attributes[channelNumberPath],
                    });
                }

                //  Slot Number
                if (module != null && (module.SlotNumberUI != Convert.ToInt32(element.Attributes[slotNumberPath].GetValue().Value)))
                {
                    // The slot number uses the same comparison rule as the channel number and is
                    // skipped when no module was found.
                    afValues.Add(new AFValue
                    {
                        Value = module.SlotNumberUI,
                        Attribute = element.Attributes[slotNumberPath],
                    });
                }

                //  Slot Name
                if (module != null && module.SlotNumberUI == 0 && String.IsNullOrEmpty(module.SlotName))
                {
                    // A module must have either a non-zero slot number or, with slot number 0, a
                    // slot name; slot 0 with an empty name aborts the whole validation, and the
                    // values queued so far are never returned.
                    Log.AtError("Expected non-empty SlotName and zero-valued SlotNumberUI or non-zero SlotNumberUI and empty SlotName");
                    throw new ArgumentException("Module record is invalid!");
                }

                //  user defined name
                if (module != null && module.SlotNumberUI == 0 && (module.SlotName != Convert.ToString(element.Attributes[slotNamePath].GetValue().Value)))
                {
                    // Slot number 0 means the slot is identified by its user-defined name, which
                    // is what the Slot Name attribute then holds.
                    afValues.Add(new AFValue
                    {
                        Value = module.SlotName,
                        Attribute = element.Attributes[slotNamePath],
                    });
                }

                //  number mapped to user defined name
                if (module != null && module.SlotNumberUI != 0)
                {
                    // For numbered slots the Slot Name attribute holds the number as invariant
                    // text, so slot 3 is compared and written as "3" whatever the culture.
                    if (module.SlotNumberUI.ToString(CultureInfo.InvariantCulture) != Convert.ToString(element.Attributes[slotNamePath].GetValue().Value))
                    {

                        afValues.Add(new AFValue
                        {
                            Value = module.SlotNumberUI.ToString(CultureInfo.InvariantCulture),
                            Attribute = element.Attributes[slotNamePath],
                        });
                    }
                }
            }


            // Channel type is only reconciled for version 7 and above.
            if ((version >= 7))
            {
                //  Channel Type
                var channelType = CoreConfigurationHelper.GetChannelType(channel);
                // Falls back to the translated "Unknown" text when the channel has no resolvable
                // channel type.
                String name = StringExtensions.Translate("Unknown");
                if (channelType != null)
                {
                    name = channelType.Name;
                }

                // Compared as text, so the stored value must be non-null for ToString to succeed.
                if (name != element.Attributes[channelTypePath].GetValue().Value.ToString())
                {
                    afValues.Add(new AFValue
                    {
                        Value = name,
                        Attribute = element.Attributes[channelTypePath],
                    });
                }
            }

            //  Machine Id
            if (element.Attributes[machineIdPath] != null)
            {
                // Runs whenever the attribute exists, regardless of version; the id is compared
                // and written as its Guid string form.
                Guid machineId = CoreConfigurationHelper.GetMachineId(configRecords, channel);
                // The null check comes first, so a missing AFValue queues the id instead of
                // dereferencing null.
                if (element.Attributes[machineIdPath].GetValue() == null || machineId.ToString() != element.Attributes[machineIdPath].GetValue().Value.ToString())
                {
                    afValues.Add(new AFValue
                    {
                        Value = machineId.ToString(),
                        Attribute = element.Attributes[machineIdPath],
                    });
                }
            }

            if (element.Attributes[recipReferencePath] != null)
            {
                // The recip reference is reconciled regardless of version.
                AFValue value = element.Attributes[recipReferencePath].GetValue();
                if (value != null)
                {
                    // The as cast gives null when the stored value is not an element, and that
                    // counts as a difference unless the associated recip element is also null.
                    AFElement elementRecipRef = value.Value as AFElement;
                    //  Recip reference attribute must always be connected to another element.
                    var relatedThrow = recipReferenceElement == null ? "null" : String.Format("{0}({1})", recipReferenceElement.Name, recipReferenceElement.ID);
                    var recipRefereceAttributeAFValueValue = elementRecipRef == null ? "null" : String.Format("{0}({1})", elementRecipRef.Name, elementRecipRef.ID);
                    // These debug lines record both sides of the comparison as "Name(ID)", or
                    // "null", before any change is decided.
                    Log.AtDebug($"channel AF element {element.Name} relatedThrow is {relatedThrow}");
                    Log.AtDebug($"channel AF element {element.Name} recipRefereceAttributeAFValueValue is {recipRefereceAttributeAFValueValue}");
                    if (recipReferenceElement != elementRecipRef)
                    {
                        // The queued value may be null, which clears the reference when no recip
                        // reference element is associated.
                        afValues.Add(new AFValue()
                        {
                            Attribute = element.Attributes[recipReferencePath],
                            Value = recipReferenceElement,
                        });
                        var recipReferenceElementName = recipReferenceElement?.Name ?? "null";
                        Log.AtInfo($"channel AF element {element.Name} attribute {element.Attributes[recipReferencePath].Name} points to AF element {recipReferenceElementName}");
                    }
                }
                else
                {
                    // A null AFValue only logs a warning; nothing is queued for the recip
                    // reference.
                    Log.AtWarning(element.Name + " recipReferenceAttributeAFValue is null");
                }
            }
            else
            {
                // A missing recip reference attribute is likewise only logged.
                Log.AtWarning(element.Name + " attribute " + recipReferencePath + " is null");
            }

            // All transducer-derived attributes are left untouched when the channel has no
            // transducer.
            Transducer transducer = CoreConfigurationHelper.GetTransducer(channel, configRecords);
            if (transducer != null)
            {
                Unit unit = CoreConfigurationHelper.GetUnit(transducer.UnitId);
                // The UOM is resolved from the unit's name and description against the PI system's
                // UOM database; it stays null when the unit is not found.
                UOM uom = unit != null ? AFUOMBuilder.GetUnitOfMeasure(unit.Name, unit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo) : null;
                if ((version >= 0))
                {
                    // The transducer's direction is cast through int into OrientationDirection, so
                    // the two enums must share numeric values.
                    if (AFHelper.GetAFOrientationDirection(database, (OrientationDirection)(int)transducer.Direction, propertyMap.CultureInfo) != (AFEnumerationValue)element.Attributes[directionPath].GetValue().Value)
                    {
                        afValues.Add(new AFValue
                        {
                            Value = AFHelper.GetAFOrientationDirection(database, (OrientationDirection)(int)transducer.Direction, propertyMap.CultureInfo),
                            Attribute = element.Attributes[directionPath],
                        });
                    }

                    // Orientation is compared as a float against the stored value converted with
                    // Convert.ToSingle.
                    if (transducer.Orientation != Convert.ToSingle(element.Attributes[orientationPath].GetValue().Value))
                    {
                        afValues.Add(new AFValue
                        {
                            Value = transducer.Orientation,
                            Attribute = element.Attributes[orientationPath],
                        });
                    }

                    // The scale factor is rewritten when either its number or its UOM differs, so
                    // a change of unit alone queues a value carrying the new UOM.
                    if (transducer.ScaleFactor != Convert.ToSingle(element.Attributes[scaleFactorPath].GetValue().Value) ||
                        uom != element.Attributes[scaleFactorPath].GetValue().UOM)
                    {
                        afValues.Add(new AFValue
                        {
                            Value = transducer.ScaleFactor,
                            Attribute = element.Attributes[scaleFactorPath],
                            UOM = uom,
                        });
                    }

                    // The UOM abbreviation attribute is only updated when a UOM was resolved.
                    if (null != uom && uom.Abbreviation != element.Attributes[scaleFactorUOMPath].GetValue().Value.ToString())
                    {
                        afValues.Add(new AFValue
                        {
                            Value = uom.Abbreviation,
                            Attribute = element.Attributes[scaleFactorUOMPath],
                        });
                    }

                    if (transducer.Name != element.Attributes[transducerNamePath].GetValue().Value.ToString())
                    {
                        afValues.Add(new AFValue
                        {
                            Value = transducer.Name,
                            Attribute = element.Attributes[transducerNamePath],
                        });
                    }

                    // The scaled zero position is handled by editing its data reference config
                    // string directly, not by queuing a value.
                    var scaledZeroPositionStr = element.Attributes[scaledZeroPositionPath].DataReference.ConfigString;
                    // Any existing ";UOM=" entry is removed before a new one is appended below,
                    // so repeated runs leave at most one UOM entry and never stack them.
                    if (scaledZeroPositionStr.Contains(";UOM="))
                    {
                        // Change "file.ext;UOM=foo;EVID=bar" -> file.ext;EVID=bar
                        int uomIndex = scaledZeroPositionStr.IndexOf(";UOM=", StringComparison.InvariantCultureIgnoreCase);
                        // The search starts one character after the entry's own leading ';' so it
                        // finds the next entry's separator; with none, uomEnd is -1 and everything
                        // to the end of the string is removed.
                        int uomEnd = scaledZeroPositionStr.IndexOf(';', uomIndex + 1);
                        element.Attributes[scaledZeroPositionPath].DataReference.ConfigString = scaledZeroPositionStr.Remove(uomIndex, (uomEnd < 0 ? scaledZeroPositionStr.Length : uomEnd) - uomIndex);
                    }

                    if (uom != null && StringExtensions.IsNotNullOrEmpty(uom.Abbreviation))
                    {
                        // Appended after the removal above, so the config string ends up with
                        // exactly this one UOM entry; with no abbreviation, no UOM entry remains.
                        element.Attributes[scaledZeroPositionPath].DataReference.ConfigString += string.Format(";UOM={0}", uom.Abbreviation);
                    }
                }
            }

            // The Status attribute mirrors the Data attribute of the data status element when one
            // is associated.
            if (null != dataStatusElement)
            {
                if ((version >= 0))
                {
                    // When the source has no data reference, the status attribute's reference is
                    // cleared and its value is queued as NoData, converted to an unsigned integer.
                    if (dataStatusElement.Attributes[dataStatusPath].DataReference == null)
                    {
                        AFHelper.SetDataReferenceType(element.Attributes[statusPath], String.Empty, String.Empty, String.Empty);
                        if (Convert.ToUInt32(DataStatus.NoData) != Convert.ToUInt32(element.Attributes[statusPath].GetValue().Value))
                        {
                            afValues.Add(new AFValue
                            {
                                Value = Convert.ToUInt32(DataStatus.NoData),
                                Attribute = element.Attributes[statusPath],
                            });
                        }
                    }
                    else
                    {
                        // A missing reference on the status attribute is created with the source's
                        // plug-in type, so the config string copy on the next line has a target.
                        if (element.Attributes[statusPath].DataReference == null)
                        {
                            AFHelper.SetDataReferenceType(element.Attributes[statusPath], dataStatusElement.Attributes[dataStatusPath].DataReference.PlugIn.Name, dataStatusElement.Attributes[dataStatusPath].DataReference.ConfigString, null);
                        }
                        // The config string is copied on every call, keeping Status pointed at the
                        // same source as Data Status.
                        element.Attributes[statusPath].DataReference.ConfigString = dataStatusElement.Attributes[dataStatusPath].DataReference.ConfigString;
                    }
                }
            }

            // phaseTrigger is assigned on both branches below: from the speed reference
            // measurement, or from the channel itself.
            PhaseTrigger phaseTrigger;
            if (null != speedReferenceElement)
            {
                if ((version >= 0) && speedReferenceElement != (AFElement)element.Attributes[speedReferencePath].GetValue().Value)
                {
                    afValues.Add(new AFValue
                    {
                        Value = speedReferenceElement,
                        Attribute = element.Attributes[speedReferencePath],
                    });
                }

                // With a speed reference, the phase trigger comes from the channel's speed
                // reference measurement.
                phaseTrigger = CoreConfigurationHelper.GetSpeedReferenceMeasurement(channel, configRecords).GetPhaseTrigger(configRecords);

                String dataPath = propertyMap.GetMappedPath("Data");
                String speedPath = propertyMap.GetMappedPath("Speed");
                // The speed reference element's Data attribute supplies the channel's Speed
                // attribute.
                AFAttribute dataAttribute = speedReferenceElement.Attributes[dataPath];
                if (dataAttribute != null)
                {
                    if (dataAttribute.DataReference == null)
                    {
                        // A Data attribute without a data reference holds a static value, so Speed
                        // loses its reference and gets that value and UOM queued.
                        AFHelper.SetDataReferenceType(element.Attributes[speedPath], String.Empty, String.Empty, String.Empty);
                        AFValue value = dataAttribute.GetValue();
                        afValues.Add(new AFValue
                        {
                            Value = value.Value,
                            Attribute = element.Attributes[speedPath],
                            UOM = value.UOM
                        });
                    }
                    else
                    {
                        // Otherwise Speed is made a PI Point reference with the same config string
                        // and UOM, so both read the same tag.
                        AFHelper.SetDataReferenceType(element.Attributes[speedPath], "PI Point", dataAttribute.DataReference.ConfigString, null);
                        element.Attributes[speedPath].DataReference.UOM = dataAttribute.DataReference.UOM;
                    }
                }
            }
            else
            { 
                // Without a speed reference, the channel itself may be the phase trigger.
                phaseTrigger = channel.GetIsPhaseTrigger(configRecords);
            }

            if (null != phaseTrigger)
            {
                if ((version >= 0))
                {
                    // The direction of rotation is compared as an AF enumeration value built from
                    // the phase trigger.
                    if (AFHelper.GetAFDirectionOfRotation(database, phaseTrigger.DirectionOfRotation, propertyMap.CultureInfo) != (AFEnumerationValue)element.Attributes[directionOfRotationPath].GetValue().Value)
                    {
                        afValues.Add(new AFValue
                        {
                            Value = AFHelper.GetAFDirectionOfRotation(database, phaseTrigger.DirectionOfRotation, propertyMap.CultureInfo),
                            Attribute = element.Attributes[directionOfRotationPath],
                        });
                    }
                }
            }
            else
            {
                // With no phase trigger, the Speed data reference is cleared and the speed
                // reference attribute is set to null directly rather than queued.
                String path = propertyMap.GetMappedPath("Speed");
                AFAttribute attribute = element.Attributes[path];
                if (attribute != null)
                {
                    AFHelper.SetDataReferenceType(attribute, String.Empty, String.Empty, String.Empty);
                }

                element.Attributes[speedReferencePath]?.SetValue(null, (AFValue)null);
            }

            String deviceTypePath = propertyMap.GetMappedPath("Device Type");
            ConnectorDeviceType connectorDeviceType;
            // The device type string is matched exactly and case-sensitively; any other value,
            // including null, maps to Unknown.
            switch (channel.DeviceType)
            {
                case "Vcm3":
                    connectorDeviceType = ConnectorDeviceType.Vcm3;
                    break;
                case "Vc6k":
                    connectorDeviceType = ConnectorDeviceType.Vc6k;
                    break;
                case "Vi6080":
                    connectorDeviceType = ConnectorDeviceType.Vi6080;
                    break;
                case "Wireless":
                    connectorDeviceType = ConnectorDeviceType.Wireless;
                    break;
                default:
                    connectorDeviceType = ConnectorDeviceType.Unknown;
                    break;
            }

            //  Don't use version check...just keep it updated
            AFEnumerationValue afDeviceType = AFHelper.GetAFDeviceType(database, connectorDeviceType, propertyMap.CultureInfo);
            // Queued on every call whenever the enumeration value resolves, even if the attribute
            // already holds it.
            if (afDeviceType != null)
            {
                afValues.Add(new AFValue
                {
                    Value = afDeviceType,
                    Attribute = element.Attributes[deviceTypePath],
                });
            }

            // Returns the base class's values plus everything queued here; the config string and
            // data reference edits above have already been made on the element.
            return afValues;
        }
    }
}
