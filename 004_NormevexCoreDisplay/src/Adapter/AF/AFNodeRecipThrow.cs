/*
 * Turns a RecipThrow record into AF values for the attributes of a throw element. Validate first
 * runs the shared AFNode validation. It then resolves the record's unit ids to configured units
 * and to AF units of measure, and looks up each attribute path through the property map. Finally
 * it builds one AFValue per attribute. Pressure, length, clearance and weight values are converted
 * between units, and each group is added only when its target unit resolves; angles, rotation
 * direction and frame type are always added.
 */
namespace Normevex.CoreDisplay.Adapter.AF
{
	using OSIsoft.AF;
	using OSIsoft.AF.Asset;
	using OSIsoft.AF.PI;
	using OSIsoft.AF.UnitsOfMeasure;
	using Normevex.CoreDisplay.Services;
	using System;
	using System.Collections.Generic;
	using Normevex.Core.Model;
	using Normevex.Core.Domain;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.DataTranslator;
    using Normevex.Core.Extensions;
    using Normevex.Core.Client.Helpers;


    public class AFNodeRecipThrow : AFNode
	{
		/// <summary>
		/// Returns the values to set on the throw element's attributes. The record must be a
		/// RecipThrow: any other type makes the cast below yield null, and the first property
		/// access on it then throws a NullReferenceException. Most parameters are only passed on to
		/// the base validation.
		/// </summary>
		public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database, int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
		{
			IList<AFValue> values = new List<AFValue>();
			// Runs the shared AFNode validation with the same arguments before any throw-specific
			// value is built.
			values.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

			RecipThrow recipThrowRecord = record as RecipThrow;
			// Unit
			Unit conversionDegree = CoreConfigurationHelper.GetUnit(Unit.DegreeId); 
			Unit conversionAmbientPressureMetricUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.PressureUnitId);
			Unit conversionAmbientPressureImperialUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.PressureUnitImperialId);
			Unit conversionLengthMetricUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.LengthUnitId);
			Unit conversionLengthImperialUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.LengthUnitImperialId);
			Unit conversionWeightMetricUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.WeightUnitId);
			Unit conversionWeightImperialUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.WeightUnitImperialId);
			Unit conversionPistonClearanceUnit = CoreConfigurationHelper.GetUnit(recipThrowRecord.ClearanceUnitId);

            // OSI Unit
            UOM conversionDegreeOsi = AFUOMBuilder.GetUnitOfMeasure(conversionDegree.Name, conversionDegree.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
            UOM conversionAmbientPressureMetricUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionAmbientPressureMetricUnit.Name, conversionAmbientPressureMetricUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			UOM conversionAmbientPressureImperialUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionAmbientPressureImperialUnit.Name, conversionAmbientPressureImperialUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			UOM conversionLengthMetricUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionLengthMetricUnit.Name, conversionLengthMetricUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			UOM conversionLengthImperialUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionLengthImperialUnit.Name, conversionLengthImperialUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			UOM conversionWeightMetricUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionWeightMetricUnit.Name, conversionWeightMetricUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			UOM conversionWeightImperialUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionWeightImperialUnit.Name, conversionWeightImperialUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			UOM conversionPistonClearanceUnitOsi = AFUOMBuilder.GetUnitOfMeasure(conversionPistonClearanceUnit.Name, conversionPistonClearanceUnit.Description, database.PISystem.UOMDatabase, propertyMap.CultureInfo);
			
			// Path
			string pathAmbientPressure = propertyMap.GetMappedPath("AmbientPressure");
			string pathAverageAngle = propertyMap.GetMappedPath("AverageAngle");
			string pathPistonAngle = propertyMap.GetMappedPath("PistonAngle");
			string pathConnectingRodLength = propertyMap.GetMappedPath("ConnectingRodLength");
			string pathDirectionOfRotation = propertyMap.GetMappedPath("Direction Of Rotation Throw");
			string pathFrameType = propertyMap.GetMappedPath("FrameTypeProperty");
			string pathPinToPistonLength = propertyMap.GetMappedPath("PinToPistonLength");
			string pathPinToTransducerLength = propertyMap.GetMappedPath("PinToTransducerLength");
			string pathRecipPartsMass = propertyMap.GetMappedPath("RecipPartsMass");
			string pathRodToTransducerLength = propertyMap.GetMappedPath("RodToTransducerLength");
			string pathStroke = propertyMap.GetMappedPath("Stroke");
			string pathTriggleAngle = propertyMap.GetMappedPath("TriggleAngle");
			string pathUseCrossheadPinWeightTotal = propertyMap.GetMappedPath("UseCrossheadPinWeightTotal");
			string pathCrossheadAndPinWeight = propertyMap.GetMappedPath("CrossheadAndPinWeight");
			string pathPistonAndRodWeight = propertyMap.GetMappedPath("PistonAndRodWeight");
			string pathPistonClearance = propertyMap.GetMappedPath("PistonClearance");

			// Attrib
			if (conversionAmbientPressureMetricUnitOsi != null)
				values.Add(new AFValue { Value = conversionAmbientPressureMetricUnitOsi.Convert(recipThrowRecord.AmbientPressure, conversionAmbientPressureImperialUnitOsi), UOM = conversionAmbientPressureMetricUnitOsi, Attribute = element.Attributes[pathAmbientPressure] });
			// All five lengths share one metric and imperial pair, so they are written together or
			// not at all.
			if (conversionLengthMetricUnitOsi != null)
			{
				values.Add(new AFValue { Value = conversionLengthMetricUnitOsi.Convert(recipThrowRecord.ConnectingRodLength, conversionLengthImperialUnitOsi), UOM = conversionLengthMetricUnitOsi, Attribute = element.Attributes[pathConnectingRodLength] });
				values.Add(new AFValue { Value = conversionLengthMetricUnitOsi.Convert(recipThrowRecord.PinToPistonLength, conversionLengthImperialUnitOsi), UOM = conversionLengthMetricUnitOsi, Attribute = element.Attributes[pathPinToPistonLength] });
				values.Add(new AFValue { Value = conversionLengthMetricUnitOsi.Convert(recipThrowRecord.PinToTransducerLength, conversionLengthImperialUnitOsi), UOM = conversionLengthMetricUnitOsi, Attribute = element.Attributes[pathPinToTransducerLength] });
				values.Add(new AFValue { Value = conversionLengthMetricUnitOsi.Convert(recipThrowRecord.RodToTransducerLength, conversionLengthImperialUnitOsi), UOM = conversionLengthMetricUnitOsi, Attribute = element.Attributes[pathRodToTransducerLength] });
				values.Add(new AFValue { Value = conversionLengthMetricUnitOsi.Convert(recipThrowRecord.Stroke, conversionLengthImperialUnitOsi), UOM = conversionLengthMetricUnitOsi, Attribute = element.Attributes[pathStroke] });
			}
			if (conversionPistonClearanceUnitOsi != null)
				values.Add(new AFValue { Value = conversionPistonClearanceUnitOsi.Convert(recipThrowRecord.BasePistonClearance, conversionLengthImperialUnitOsi), UOM = conversionPistonClearanceUnitOsi, Attribute = element.Attributes[pathPistonClearance] });
			if (conversionWeightMetricUnitOsi != null)
			{
				values.Add(new AFValue { Value = conversionWeightMetricUnitOsi.Convert(recipThrowRecord.RecipPartsWeight, conversionWeightImperialUnitOsi), UOM = conversionWeightMetricUnitOsi, Attribute = element.Attributes[pathRecipPartsMass] });
				values.Add(new AFValue { Value = conversionWeightMetricUnitOsi.Convert(recipThrowRecord.CrossheadAndPinWeight, conversionWeightImperialUnitOsi), UOM = conversionWeightMetricUnitOsi, Attribute = element.Attributes[pathCrossheadAndPinWeight] });
				values.Add(new AFValue { Value = conversionWeightMetricUnitOsi.Convert(recipThrowRecord.PistonAndRodWeight, conversionWeightImperialUnitOsi), UOM = conversionWeightMetricUnitOsi, Attribute = element.Attributes[pathPistonAndRodWeight] });
				// The crosshead-and-pin flag has no UOM and is written unconverted. Because it
				// sits inside the weight check, it is skipped whenever the metric weight UOM does
				// not resolve.
				values.Add(new AFValue { Value = recipThrowRecord.UseCrossheadPinWeightInTotal, Attribute = element.Attributes[pathUseCrossheadPinWeightTotal] });
			}
			//Angle
			values.Add(new AFValue { Value = recipThrowRecord.AverageAngle, UOM = conversionDegreeOsi, Attribute = element.Attributes[pathAverageAngle] });
			values.Add(new AFValue { Value = recipThrowRecord.TriggerAngle, UOM = conversionDegreeOsi, Attribute = element.Attributes[pathTriggleAngle] });
			values.Add(new AFValue { Value = recipThrowRecord.PistonAngle, UOM = conversionDegreeOsi, Attribute = element.Attributes[pathPistonAngle] });
			
			// Rotation direction and frame type start from the record's Safe properties and are
			// mapped through AFHelper to values for this database and culture.
			values.Add(new AFValue { Value = AFHelper.GetAFDirectionOfRotation(database, recipThrowRecord.SafeRotationDirection,propertyMap.CultureInfo), Attribute = element.Attributes[pathDirectionOfRotation] });
			values.Add(new AFValue { Value = AFHelper.GetAFRecipThrowFrameType(database, recipThrowRecord.SafeFrameType, propertyMap.CultureInfo), Attribute = element.Attributes[pathFrameType]});
			
			// This method itself writes nothing to the element's attributes; the values are handed
			// back as built.
			return values;
		}
	}
}
