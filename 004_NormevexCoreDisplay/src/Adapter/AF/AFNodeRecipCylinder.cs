/*
 * Builds the list of AF attribute values that describe one reciprocating cylinder record,
 * beginning with the base AFNode validation and then adding cylinder-specific values. Unit IDs on
 * the record are resolved to configured units and then to AF units of measure from the PI System's
 * UOM database; mapped paths from the PropertyMap name the attribute on the element that receives
 * each value. Length, temperature and pressure values are added only when their metric unit
 * resolves, channel references only when both lookups succeed, and the cylinder order only for
 * newer versions. Last, the element itself is stored on the associated element as its first or
 * second cylinder, chosen by the record's order.
 */
namespace Normevex.CoreDisplay.Adapter.AF
{
    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay.Services;
    using OSIsoft.AF;
    using OSIsoft.AF.Asset;
    using OSIsoft.AF.PI;
    using OSIsoft.AF.UnitsOfMeasure;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// AF node for a reciprocating cylinder; its only member turns a RecipCylinder record into
    /// attribute values on its own element and on the first associated element.
    /// </summary>
    public class AFNodeRecipCylinder : AFNode
    {
          /// <summary>
          /// Expects record to be a RecipCylinder and associatedElements to hold at least one
          /// entry; otherwise the cast yields null and the unit lookups throw, or the index throws.
          /// Returns the collected values for the caller to write, so attributes whose value is
          /// skipped below are simply left out of the list.
          /// </summary>
          public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database, int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            var values = new List<AFValue>();
            // Runs the base AFNode validation with exactly the same arguments before any
            // cylinder-specific value is built.
            values.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));
            // Only the first associated element is used; it receives the first or second cylinder
            // reference at the end.
            var associatedElement = associatedElements[0];

            // An 'as' cast, so a record of another type becomes null here rather than throwing,
            // and the first property access below fails instead.
            var recipCylinder = record as RecipCylinder;

            // Voltage and degree units come from fixed IDs, while the remaining units come from
            // IDs stored on the record itself.
            var voltageUnit = CoreConfigurationHelper.GetUnit(Unit.VoltageId);
            var degreeUnit = CoreConfigurationHelper.GetUnit(Unit.DegreeId);
            // Each measure is resolved as a metric and an imperial pair; the metric unit is the
            // one stored on each value, and the imperial unit is the Convert target.
            var lengthUnitMetric = CoreConfigurationHelper.GetUnit(recipCylinder.LengthUnitId);
            var lengthUnitImperial = CoreConfigurationHelper.GetUnit(recipCylinder.LengthUnitImperialId);
            var temperatureUnitMetric = CoreConfigurationHelper.GetUnit(recipCylinder.TemperatureUnitId);
            var temperatureUnitImperial = CoreConfigurationHelper.GetUnit(recipCylinder.TemperatureUnitFWId);
            var pressureUnitMetric = CoreConfigurationHelper.GetUnit(recipCylinder.PressureUnitId);
            var pressureUnitImperial = CoreConfigurationHelper.GetUnit(recipCylinder.PressureUnitImperialId);


            // Each configured unit is turned into an AF unit of measure by name and description
            // against the PI System's UOM database, using the property map's culture; the null
            // checks further down treat a null result as an unresolved unit.
            var voltageUOM = AFUOMBuilder.GetUnitOfMeasure(
                voltageUnit.Name,
                voltageUnit.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var degreeUOM = AFUOMBuilder.GetUnitOfMeasure(
                degreeUnit.Name,
                degreeUnit.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var lengthMetricUOM = AFUOMBuilder.GetUnitOfMeasure(
                lengthUnitMetric.Name,
                lengthUnitMetric.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var lengthImperialUOM = AFUOMBuilder.GetUnitOfMeasure(
                lengthUnitImperial.Name,
                lengthUnitImperial.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var temperatureMetricUOM = AFUOMBuilder.GetUnitOfMeasure(
                temperatureUnitMetric.Name,
                temperatureUnitMetric.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var temperatureImperialUOM = AFUOMBuilder.GetUnitOfMeasure(
                temperatureUnitImperial.Name,
                temperatureUnitImperial.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var pressureMetricUOM = AFUOMBuilder.GetUnitOfMeasure(
                pressureUnitMetric.Name,
                pressureUnitMetric.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            var pressureImperialUOM = AFUOMBuilder.GetUnitOfMeasure(
                pressureUnitImperial.Name,
                pressureUnitImperial.Description,
                database.PISystem.UOMDatabase,
                propertyMap.CultureInfo);

            // Every attribute is addressed through the property map rather than by a fixed name,
            // so these keys must exist in the map for the indexers below to find the intended
            // attribute.
            var boreDiameterPropName = propertyMap.GetMappedPath("BoreDiameterProperty");
            var headRodDiameterPropName = propertyMap.GetMappedPath("HeadRodDiameterProperty");
            var crankRodDiameterPropName = propertyMap.GetMappedPath("CrankRodDiameterProperty");
            var averageDischargeAttrName = propertyMap.GetMappedPath("AverageDischargeTempProperty");
            var averageReferenceAttrName = propertyMap.GetMappedPath("AverageReferenceTempProperty");
            var averageSuctionAttrName = propertyMap.GetMappedPath("AverageSuctionTempProperty");
            var pistonTopClearAttrName = propertyMap.GetMappedPath("PistonTopClearanceProperty");
            var pistonBottomClearAttrName = propertyMap.GetMappedPath("PistonBottomClearanceProperty");
            var constPressureValAttrName = propertyMap.GetMappedPath("ConstantPressureValueProperty");
            var horizontalOffsetTypeAttrName = propertyMap.GetMappedPath("HorizontalOffsetTypeProperty");
            var verticalOffsetTypeAttrName = propertyMap.GetMappedPath("VerticalOFfsetTypeProperty");
            var pistonMaterialAttrName = propertyMap.GetMappedPath("PistonMaterialProperty");
            var horizSetupGapAttrName = propertyMap.GetMappedPath("HorizontalSetupGapProperty");
            var vertSetupGapAttrName = propertyMap.GetMappedPath("VerticalSetupGapProperty");
            var horizCalcGapAttrName = propertyMap.GetMappedPath("HorizontalCalcCenterGap");
            var vertCalcGapAttrName = propertyMap.GetMappedPath("VerticalCalcCenterGap");
            var cylinderPinPistonLengthAttrName = propertyMap.GetMappedPath("CylinderPinToPistonLengthProperty");
            var cylinderPinTransducerLengthAttrName = propertyMap.GetMappedPath("CylinderPinToTransducerLengthProperty");
            var setupCrankAngleAttrName = propertyMap.GetMappedPath("SetupCrankAngleProperty");
            var cylinderOrderAttrName = propertyMap.GetMappedPath("CylinderOrderProperty");
            // These two paths are read on the associated element, not on this cylinder's element.
            var firstCylinderAttrName = propertyMap.GetMappedPath("FirstCylinder");
            var secondCylinderAttrName = propertyMap.GetMappedPath("SecondCylinder");
            // These four paths name reference attributes that will hold channel elements taken
            // from elementMap.
            var crankElementAttrName = propertyMap.GetMappedPath("CrankChannelProperty");
            var headElementAttrName = propertyMap.GetMappedPath("HeadChannelProperty");
            var horizontalElementAttrName = propertyMap.GetMappedPath("HorizontalChannelProperty");
            var verticalElementAttrName = propertyMap.GetMappedPath("VerticalChannelProperty");

            // A missing imperial length unit is only logged; execution continues and the length
            // block below still depends solely on the metric unit.
            if (lengthImperialUOM == null)
            {
                Log.AtError("Failed to get fw length UOM for cylinder attributes");
            }

            // The seven length measures are added together or not at all, depending only on
            // whether the metric length unit resolved.
            if (lengthMetricUOM != null)
            {
                // Each length is passed through Convert from the metric unit to the imperial unit,
                // and the result is tagged with the metric unit.
                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.BoreDiameter, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[boreDiameterPropName]
                });

                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.HeadRodDiameter, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[headRodDiameterPropName]
                });

                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.CrankRodDiameter, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[crankRodDiameterPropName]
                });

                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.PistonTopClearanceLength, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[pistonTopClearAttrName]
                });

                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.PistonBottomClearanceLength, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[pistonBottomClearAttrName]
                });

                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.PinToPistonLength, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[cylinderPinPistonLengthAttrName]
                });

                values.Add(new AFValue
                {
                    Value = lengthMetricUOM.Convert(recipCylinder.PinToTransducerLength, lengthImperialUOM),
                    UOM = lengthMetricUOM,
                    Attribute = element.Attributes[cylinderPinTransducerLengthAttrName]
                });
            }
            else
            {
                // The log includes the metric length unit ID so an unresolved unit can be traced
                // back to the record.
                Log.AtError($"Failed to get lengthUOM for cylinder attributes. lengthid: {recipCylinder.LengthUnitId}");
            }

            // The three average temperatures follow the same pattern as the lengths, converted
            // from the metric to the imperial temperature unit and tagged with the metric unit.
            if (temperatureMetricUOM != null)
            {
                values.Add(new AFValue
                {
                    Value = temperatureMetricUOM.Convert(recipCylinder.AverageDischargeTemp, temperatureImperialUOM),
                    UOM = temperatureMetricUOM,
                    Attribute = element.Attributes[averageDischargeAttrName]
                });

                values.Add(new AFValue
                {
                    Value = temperatureMetricUOM.Convert(recipCylinder.AverageReferenceTemp, temperatureImperialUOM),
                    UOM = temperatureMetricUOM,
                    Attribute = element.Attributes[averageReferenceAttrName]
                });

                values.Add(new AFValue
                {
                    Value = temperatureMetricUOM.Convert(recipCylinder.AverageSuctionTemp, temperatureImperialUOM),
                    UOM = temperatureMetricUOM,
                    Attribute = element.Attributes[averageSuctionAttrName]
                });
            }
            else
            {
                Log.AtError("Failed to get temperatureUOM for cylinder attributes");
            }

            // Only one pressure value exists; its whole entry is skipped when the metric pressure
            // unit is null.
            if (pressureMetricUOM != null)
            {
                values.Add(new AFValue
                {
                    Value = pressureMetricUOM.Convert(recipCylinder.ConstantPressureValue, pressureImperialUOM),
                    UOM = pressureMetricUOM,
                    Attribute = element.Attributes[constPressureValAttrName]
                });
            }
            else
            {
                Log.AtError($"Failed to get pressureUOM for cylinder attributes. pressureid: {recipCylinder.PressureUnitId}");
            }

            // The offset types and piston material are mapped to AF enumeration values through
            // AFHelper using the database and culture, and they carry no unit of measure.
            values.Add(new AFValue
            {
                Value = AFHelper.GetAFRecipOffsetType(database, recipCylinder.SafeHorizontalOffsetType, propertyMap.CultureInfo),
                Attribute = element.Attributes[horizontalOffsetTypeAttrName]
            });

            values.Add(new AFValue
            {
                Value = AFHelper.GetAFRecipOffsetType(database, recipCylinder.SafeVerticalOffsetType, propertyMap.CultureInfo),
                Attribute = element.Attributes[verticalOffsetTypeAttrName]
            });

            values.Add(new AFValue
            {
                Value = AFHelper.GetAFRecipPistonMaterialType(database, recipCylinder.SafeRecipPistonMaterial, propertyMap.CultureInfo),
                Attribute = element.Attributes[pistonMaterialAttrName]
            });

            // The four gap readings are stored as recorded, with no conversion, and tagged with
            // the voltage unit; the two calculated gaps read the FW variants of the record's
            // properties.
            values.Add(new AFValue
            {
                Value = recipCylinder.HorizontalSetupGap,
                UOM = voltageUOM,
                Attribute = element.Attributes[horizSetupGapAttrName]
            });

            values.Add(new AFValue
            {
                Value = recipCylinder.HorizontalCalcCenterGapFW,
                UOM = voltageUOM,
                Attribute = element.Attributes[horizCalcGapAttrName]
            });

            values.Add(new AFValue
            {
                Value = recipCylinder.VerticalSetupGap,
                UOM = voltageUOM,
                Attribute = element.Attributes[vertSetupGapAttrName]
            });

            values.Add(new AFValue
            {
                Value = recipCylinder.VerticalCalcCenterGapFW,
                UOM = voltageUOM,
                Attribute = element.Attributes[vertCalcGapAttrName]
            });

            // The setup crank angle is stored unconverted in the degree unit.
            values.Add(new AFValue
            {
                Value = recipCylinder.SetupCrankAngle,
                UOM = degreeUOM,
                Attribute = element.Attributes[setupCrankAngleAttrName]
            });

            //  Set the Channel attribute
            var crankChannelRec = configRecords.FirstOrDefault(rec => rec.Id == recipCylinder.CrankChannelId);
            // Each channel ID is matched against configRecords; FirstOrDefault takes the first
            // record with that ID and yields null when none matches.
            var headChannelRec = configRecords.FirstOrDefault(rec => rec.Id == recipCylinder.HeadChannelId);
            var horRodChannelRec = configRecords.FirstOrDefault(rec => rec.Id == recipCylinder.HorizontalChannelId);
            var vertRodChannelRec = configRecords.FirstOrDefault(rec => rec.Id == recipCylinder.VerticalChannelId);

            AFElement crankChannelElement;
            // A channel reference is added only when its record exists and its ID is a key in
            // elementMap; a failure at either step leaves that attribute out without logging. The
            // same two-step lookup repeats for the head, horizontal and vertical channels.
            if (crankChannelRec != null && elementMap.TryGetValue(crankChannelRec.Id, out crankChannelElement))
            {
                values.Add(new AFValue
                {
                    Value = crankChannelElement,
                    Attribute = element.Attributes[crankElementAttrName]
                });
            }

            AFElement headChannelElement;
            if (headChannelRec != null && elementMap.TryGetValue(headChannelRec.Id, out headChannelElement))
            {
                values.Add(new AFValue
                {
                    Value = headChannelElement,
                    Attribute = element.Attributes[headElementAttrName]
                });
            }

            AFElement horRodChannelElement;
            if (horRodChannelRec != null && elementMap.TryGetValue(horRodChannelRec.Id, out horRodChannelElement))
            {
                values.Add(new AFValue
                {
                    Value = horRodChannelElement,
                    Attribute = element.Attributes[horizontalElementAttrName]
                });
            }

            AFElement vertRodChannelElement;
            if (vertRodChannelRec != null && elementMap.TryGetValue(vertRodChannelRec.Id, out vertRodChannelElement))
            {
                values.Add(new AFValue
                {
                    Value = vertRodChannelElement,
                    Attribute = element.Attributes[verticalElementAttrName]
                });
            }

            // The order attribute is written only for version 11 and later; for example, version
            // 10 skips it, although the order still drives the first/second choice below.
            if (version >= 11)
            {
                var order = recipCylinder.Order;
                values.Add(new AFValue
                {
                    Value = order,
                    Attribute = element.Attributes[cylinderOrderAttrName]
                });
            }
            
            // An order of 0 makes this element the associated element's first cylinder. Any other
            // order, for example 1 or 2, takes the else branch and makes it the second cylinder.
            // With no associated element, neither branch adds a value.
            if (recipCylinder.Order == 0 && associatedElement != null)
            {
                values.Add(new AFValue
                {
                    Value = element,
                    Attribute = associatedElement.Attributes[firstCylinderAttrName]
                });
            }
            else if (associatedElement != null)
            {
                // Every nonzero order lands here, so two cylinders with orders 1 and 2 would both
                // target the same second-cylinder attribute.
                values.Add(new AFValue
                {
                    Value = element,
                    Attribute = associatedElement.Attributes[secondCylinderAttrName]
                });
            }

            // The list holds the entries that base.Validate added through Append followed by the
            // cylinder values, in the order they were added above.
            return values;
        }
    }
}
