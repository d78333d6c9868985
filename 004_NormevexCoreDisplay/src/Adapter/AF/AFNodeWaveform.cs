/*
 * Prepares the AF attributes of a waveform element from its Waveform record and the Measurement
 * that the record points to. Validate runs the shared AFNode validation against the measurement,
 * then fills attributes in version-gated blocks. The base block points the Interestingness, Data
 * and Data Status attributes at PI tags by changing their data references on the element in place.
 * Later blocks add coupling, collection-rate, type, scale and data-length values, which are
 * collected in the returned list.
 */
namespace Normevex.CoreDisplay.Adapter.AF
{
	using System;
	using System.Collections.Generic;
    using Normevex.Core.Extensions;
    using System.Linq;
    using OSIsoft.AF;
	using OSIsoft.AF.Asset;
	using OSIsoft.AF.PI;
	using OSIsoft.AF.UnitsOfMeasure;
	using Normevex.CoreDisplay.Services;
	using Normevex.Core.Model;
	using Normevex.Core.Domain;
	using Normevex.Core.Client.Helpers;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.DataTranslator;
    using Normevex.CoreDisplay.Extensions;
    using Normevex.Core.Domain.DataRecords;

    public class AFNodeWaveform : AFNode
	{
        /// <summary>
        /// The record must be a Waveform whose MeasurementId matches a Measurement in
        /// configRecords; otherwise meas is null and the DisplayName access below throws.
        /// associatedInformation and associatedElements must each hold at least one entry.
        /// </summary>
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database, int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            var vals = new List<AFValue>();

            // The first associated string is the host name that prefixes every tag path, and the
            // first associated element becomes the Speed Reference value.
            string hostName = associatedInformation[0];
            var collectionRate = associatedElements[0];

            //We can only ever have a Waveform attached to a measurement
            Waveform wf = record as Waveform;

            var meas = configRecords.OfType<Measurement>().FirstOrDefault(rec => rec.Id == wf.MeasurementId);
           
            // Base validation runs on the measurement and its display name rather than on the
            // waveform, so the shared attributes describe the measurement.
            vals.Append(base.Validate(element, meas, meas.DisplayName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

            // Path
            string pathSampleRate = propertyMap.GetMappedPath("Data Rate");
            string pathInterestingness = propertyMap.GetMappedPath("Interestingness");
            string pathData = propertyMap.GetMappedPath("Data");
            string pathDataStatus = propertyMap.GetMappedPath("Data Status");
            string pathIsDCCoupled = propertyMap.GetMappedPath("Is DC Coupled");
            string pathIsSynchronous = propertyMap.GetMappedPath("Is Synchronous");
            string pathChangeThreshold = propertyMap.GetMappedPath("Change Threshold"); 
            string pathMinRate = propertyMap.GetMappedPath("Minimum Collection Rate");
            string pathSpeedReference = propertyMap.GetMappedPath("Speed Reference");
            string pathMeasurementIndex = propertyMap.GetMappedPath("Measurement Index");
            string pathMeasurementType = propertyMap.GetMappedPath("Measurement Type");
            string pathMeasurementTypeId = propertyMap.GetMappedPath("Measurement Type Id");
            string pathScaleId = propertyMap.GetMappedPath("Scale Id");

            // The measurement's unit sets the UOM of Data and decides between the integrated and
            // the plain scale id.
            var unit = CoreConfigurationHelper.GetUnit(meas.UnitId);
            var percentUnit = CoreConfigurationHelper.GetUnit(Unit.PercentId);

            // Attrib
            if (version >= 0)
            {
                
                // The version blocks are cumulative thresholds: version 11 runs the 0, 4, 9 and 11
                // blocks and skips the 12 and 21 blocks. A negative version adds nothing here
                // beyond the base validation.
                vals.Add(new AFValue { Value = wf.SampleRate, Attribute = element.Attributes[pathSampleRate] });
                // Each tag name is read from piTagMap under the measurement id and then the tag
                // type, so both keys must be present. These attributes get their data reference
                // changed in place instead of a value in the list.
                element.Attributes[pathInterestingness].DataReference.ConfigString = this.GetConfigString(
                    hostName,
                    piTagMap[meas.Id][SetpointTagType.Interestingness].Name);
                // Interestingness takes the percent UOM and Data takes the measurement's own unit;
                // Data Status gets no UOM.
                element.Attributes[pathInterestingness].DataReference.UOM = AFUOMBuilder.GetUnitOfMeasure(
                    percentUnit.Name,
                    percentUnit.Description,
                    database.PISystem.UOMDatabase,
                    propertyMap.CultureInfo);
                element.Attributes[pathData].DataReference.ConfigString = this.GetConfigString(
                    hostName,
                    piTagMap[meas.Id][SetpointTagType.Data].Name);
                element.Attributes[pathData].DataReference.UOM = AFUOMBuilder.GetUnitOfMeasure(
                    unit.Name,
                    unit.Description,
                    database.PISystem.UOMDatabase,
                    propertyMap.CultureInfo);
                element.Attributes[pathDataStatus].DataReference.ConfigString = this.GetConfigString(
                    hostName,
                    piTagMap[meas.Id][SetpointTagType.DataStatus].Name);
                vals.Add(new AFValue { Value = meas.IsSynchronous(), Attribute = element.Attributes[pathIsSynchronous] });
            }

            if (version >= 4)
            {
                var isVoltage = false;

                bool hydroRotorShape = false;
                // A missing channel leaves the hydro flag false, so the DC-coupled result then
                // rests on the voltage check alone.
                var channel = meas.GetChannelForMeasurement(configRecords);
                if (channel != null && channel.IsHydroRotorShapeChannelType())
                {
                    hydroRotorShape = true;
                }

                isVoltage = meas.IsVoltageMeasurement(configRecords) || hydroRotorShape;   //Note - We treat a single hydro rotor shape as a voltage to ensure update at prediction 
                vals.Add(new AFValue { Value = isVoltage, Attribute = element.Attributes[pathIsDCCoupled] });
            }

			if (version >= 9)
			{
                var channel = meas.GetChannelForMeasurement(configRecords);

                // Without a channel, both collection-rate settings are left out.
                if (channel != null)
                {
                    vals.Add(new AFValue { Value = channel.WaveformCollectionRateMinutes, Attribute = element.Attributes[pathMinRate] });
                    vals.Add(new AFValue { Value = channel.WaveformPercentChangeThreshold, Attribute = element.Attributes[pathChangeThreshold] });
                }
            }

            if (version >= 11)
			{
                var measType = meas.GetMeasurementType();

                // The translated Unknown name is the fallback. Measurement Type and Index are
                // therefore always written in this block, while Scale Id needs a known type.
                var measurementType = "Unknown".Translate();

                if (measType != null)
                {
                    measurementType = measType.Name;

                    // An integrated unit picks the type's integrated scale id; a null or
                    // non-integrated unit picks the plain one.
                    vals.Add(new AFValue { Attribute = element.Attributes[pathScaleId], Value = (unit != null && unit.IsIntegrated ? measType.IntegratedScaleId : measType.ScaleId)});
                }

                vals.Add(new AFValue { Attribute = element.Attributes[pathMeasurementType], Value = measurementType});
                vals.Add(new AFValue { Attribute = element.Attributes[pathMeasurementIndex], Value = meas.Index });
            }
            
            if (version >= 12)
            {
                vals.Add(new AFValue { Value = meas.TypeId, Attribute = element.Attributes[pathMeasurementTypeId] });
            }

            // The Speed Reference value is the first associated element itself, written only when
            // that element is not null.
            if (null != collectionRate && version >= 0)
            {
                vals.Add(new AFValue { Value = collectionRate, Attribute = element.Attributes[pathSpeedReference] });
            }

            if (version >= 21)
            {
                // Data Length is looked up only here, so versions below 21 never request that
                // path.
                string pathDataLength = propertyMap.GetMappedPath("Data Length");
                vals.Add(new AFValue { Value = wf.WaveformLength, Attribute = element.Attributes[pathDataLength] });
            }
            return vals;
        }

        private string GetConfigString(string hostName, string tag)
        {
            // The verbatim string keeps the backslashes literal: host srv and tag T1 give
            // \\srv\T1.
            return string.Format(@"\\{0}\{1}", hostName, tag);
        }
    }
}
