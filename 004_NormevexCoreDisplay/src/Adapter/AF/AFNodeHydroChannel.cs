/*
 * Produces the hydro-specific attribute values for a channel element, on top of the
 * AFNodeChannel.Validate call. It first resolves a chain of configuration records: the Channel
 * itself, its HydroChannel, that record's HydroAsset and the channel's Transducer. It throws if
 * any link in that chain is missing. It then resolves units of measure against the PI System's UOM
 * database. Only for version 19 or later does it append values for sensor gap, thickness, pole
 * layout, trigger levels, histogram and sampling settings, and the hydro name and number, each
 * addressed through a property-map path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.UnitsOfMeasure;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Client.Helpers;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFNodeHydroChannel : AFNodeChannel
    {
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database,
                                                int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties,
                                                IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> afValues = new List<AFValue>();
            afValues.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));
           
            // Ensure config records we are after are in place
            var channel = record as Channel;
            // The record must be a Channel; any other type, or null, stops validation here with a
            // NullReferenceException carrying a message.
            if (channel == null) throw new NullReferenceException("Missing Channel Record");

            // Takes the first HydroChannel whose ChannelId matches this channel and ignores any
            // later matches.
            var hydroChannelRec = configRecords.OfType<HydroChannel>().FirstOrDefault(r => r.ChannelId == channel.Id);
            if (hydroChannelRec == null) throw new NullReferenceException("Missing Hydro Channel Record");

            // The HydroAsset is found through the HydroChannel's HydroAssetId, so this lookup
            // depends on the one above succeeding.
            var hydroAssetRec = configRecords.OfType<HydroAsset>().FirstOrDefault(r => r.Id == hydroChannelRec.HydroAssetId);
            if (hydroAssetRec == null) throw new NullReferenceException("Missing Hydro Asset Record");

            Transducer transducer = channel.GetTransducer(configRecords); 
            if (transducer == null) throw new NullReferenceException("Missing Transducer Record");
            
            // Get UOMs for the configuration
            var uomGap = CoreConfigurationHelper.GetUnit(hydroChannelRec.SensorGapDistanceUnitId);
            var uomThickness = CoreConfigurationHelper.GetUnit(hydroChannelRec.SensorThicknessUnitId);
            var uomVoltage = CoreConfigurationHelper.GetUnit(Unit.VoltageId);
            var uomPercent = CoreConfigurationHelper.GetUnit(Unit.PercentId);
            
            // The gap, voltage and thickness units are used without a null check, so they must
            // resolve. Only the percent unit is guarded.
            var gapUOM = AFUOMBuilder.GetUnitOfMeasure(uomGap.Name, uomGap.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
            var voltageUOM = AFUOMBuilder.GetUnitOfMeasure(uomVoltage.Name, uomVoltage.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
            var thicknessUOM = AFUOMBuilder.GetUnitOfMeasure(uomThickness.Name, uomThickness.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
            // When no percent unit is found, percentUOM stays null, and the pole sample percentage
            // is later written without a unit.
            var percentUOM = uomPercent == null ? null : AFUOMBuilder.GetUnitOfMeasure(uomPercent.Name, uomPercent.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);

            // The record lookups and unit resolution above run, and can throw, even for versions
            // below 19, which then add nothing further here.
            if (version < 19) 
                return afValues;
            

            string path = propertyMap.GetMappedPath("Hydro Sensor Gap Distance");
            afValues.Add(new AFValue { Value = hydroChannelRec.SensorGapDistance, UOM = gapUOM, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Sensor Gap Voltage");
            afValues.Add(new AFValue { Value = hydroChannelRec.SensorGapVoltage, UOM = voltageUOM, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Installed Sensor Thickness");
            afValues.Add(new AFValue { Value = hydroChannelRec.InstalledSensorThickness, UOM = thicknessUOM, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Asset Channel Sensor Count");
            afValues.Add(new AFValue { Value = hydroChannelRec.HydroAssetChannelSensorCount, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Pole Count");
            afValues.Add(new AFValue { Value = hydroAssetRec.PoleCount, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Leading Pole");
            afValues.Add(new AFValue { Value = hydroAssetRec.LeadingPole, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Pole Count Direction");
            // AFHelper converts the pole count direction into an AF enumeration value using the
            // property map's culture, so the attribute receives an enumeration value.
            AFEnumerationValue afPoleCountDirection = AFHelper.GetAFPoleCountDirection(database, hydroAssetRec.PoleCountDirectionWithRotation, propertyMap.CultureInfo);
            afValues.Add(new AFValue { Value = afPoleCountDirection, Attribute = element.Attributes[path] });

            // --- Trigger level configuration items
            path = propertyMap.GetMappedPath("Hydro Sensor Lower Trigger Level");
            // Trigger levels come from the transducer rather than the hydro records. MinimumOK is
            // the lower level and MaximumOK the upper, and both carry the voltage unit.
            afValues.Add(new AFValue { Value = transducer.MinimumOK, UOM = voltageUOM, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Sensor Upper Trigger Level");
            afValues.Add(new AFValue { Value = transducer.MaximumOK, UOM = voltageUOM, Attribute = element.Attributes[path] });

            // --- Other major configuration data
            path = propertyMap.GetMappedPath("Hydro Histogram Bin Width Voltage");
            afValues.Add(new AFValue { Value = hydroChannelRec.HistogramBinWidthVoltage, UOM = voltageUOM, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Pole Sample Percentage");
            // Carries percentUOM, which may be null as noted above.
            afValues.Add(new AFValue { Value = hydroChannelRec.PoleSamplePercentage, UOM = percentUOM, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Name");
            // Name and number come from the HydroAsset, so channels that share an asset get the
            // same values.
            afValues.Add(new AFValue { Value = hydroAssetRec.Name, Attribute = element.Attributes[path] });

            path = propertyMap.GetMappedPath("Hydro Number");
            afValues.Add(new AFValue { Value = hydroAssetRec.Number, Attribute = element.Attributes[path] });

            return afValues;
        }
    }
}
