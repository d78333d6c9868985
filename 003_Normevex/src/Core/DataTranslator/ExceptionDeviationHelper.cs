/*
 * Computes an exception-deviation setting for a rack measurement: a deadband value, an alternate
 * deadband, minimum and maximum reporting times, and a step-value flag. The inputs are the
 * measurement's unit, range, danger setpoints, subunit and transducer scale factor. Three public
 * CreateExceptionDeviation overloads gather these inputs from different sources (an attribute
 * provider, a list of configuration records, or a Measurement plus its records), and all of them
 * pass the inputs to CreateExceptionDeviationInner. That method resolves the unit to its
 * conversion unit, picks one per-unit rule among the private SetExceptionFor helpers, and
 * overrides the result for step units. Every rule reads the tunable properties at call time, so
 * changing a property affects later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// a class that implements an interface of exception deviation settings for rack calculated data. 
    /// </summary>
    public class ExceptionDeviationHelper : IExceptionDeviationHelper
    {
        #region Exception Deviation Settings

        /// <summary>
        /// Only seeds default values. Each one can be overwritten through its public setter, and
        /// the helpers read the property on every call, so a change takes effect on the next
        /// calculation.
        /// </summary>
        public ExceptionDeviationHelper()
        {
            // Used by the process-variable rule: a span of 0..500 gives a deadband of 500 / 1000 =
            // 0.5.
            ExcDevProcessVariableSpanDivisor = 1000;
            // The DividedByScaleFactor values are divided by the transducer scale factor in the
            // unit helpers. For example, a gravity scale factor of 100 turns 0.3 into 0.003, which
            // is then compared against the 0.08 floor.
            ExcDevVelocityIntegratedValueDividedByScaleFactor = 12.7f;
            ExcDevMilValueDividedByScaleFactor = 3.0f;
            ExcDevMilNoSubunitSpanMultiplier = 0.002f;
            ExcDevGravityMinValue = 0.08f;
            ExcDevGravityValueDividedByScaleFactor = 0.3f;
            ExcDevGravityEnvelopedValueDividedByScaleFactor = 0.12f;
            ExcDevInchPerSecondIntegratedValueDividedByScaleFactor = 2.9419951f;
            ExcDevMillimeterPerSecondIntegratedValueDividedByScaleFactor = 0.76491874f;
            ExcDevInchPerSecondMinValue = 0.02f;
            ExcDevInchPerSecondValueDividedByScaleFactor = 0.2f;
            // ReSharper disable once CompareOfFloatsByEqualityOperator
            ExcDevPressureValueDividedByScaleFactor = 0.3f;
            // Default rule: span × scale factor × 0.003, raised to at least 2.5 (the next
            // setting), then divided back by the scale factor.
            ExcDevDefaultValueMultipliedByScaleFactor = 0.003f;
            ExcDevDefaultMvLowerLimit = 2.5f;
            CompDevMaxTimeInSeconds = 3600;
            CompDevMaxTimeHeartbeatInSeconds = 300;
            // Whole seconds, used to build the TimeSpans on the returned setting. Virtual-type
            // measurements in the state unit replace the 10 with 150.
            ExcDevMaxTimeInSeconds = 10;
            ExcDevMinTimeInSeconds = 0;
            // Speed bands: a span under 1000 gets a fixed deadband of 1, a span under 7500 gets
            // span × 0.001, and anything larger gets span × 0.005.
            ExcDevSlowSpeedUpperLimit = 1000; // <1000
            ExcDevSlowSpeedValue = 1; // <1000
            ExcDevMediumSpeedUpperLimit = 7500;  // <7500
            ExcDevMediumSpeedSpanMultiplier = 0.001f;  // <7500
            ExcDevFastSpeedSpanMultiplier = 0.005f;  // >7500
            ExcDevVoltageValue = 0.025f;
            ExcDevPercentValueSpanMultiplier = 0.001f;
            ExcDevPhaseValueMultipliedByNx = 0.25f; // phase value multiplied by nx (multiplier)
            ExcDevPhaseSteadyState = 2;  // fixed for now
            ExcDevTemperatureValue = 1f;
            ExcDevAcousticValue = 0.5f;
            // Assigned to step units (state, impact, digital state, events), replacing whatever
            // the unit rule computed.
            ExcDevDiscreteValue = 0;
            // Applied to gravity, inch-per-second, and mil-with-subunit measurements. The
            // unmultiplied value is still reported as AlternateExceptionDeviation.
            ExcDevAlternateSettingMultiplier = 4;
        }

        public float ExcDevVoltageValue { get; set; }
        public float ExcDevPercentValueSpanMultiplier { get; set; }
        public float ExcDevPhaseValueMultipliedByNx { get; set; }
        public float ExcDevPhaseSteadyState { get; set; }
        public float ExcDevTemperatureValue { get; set; }
        public float ExcDevAcousticValue { get; set; }
        public float ExcDevSlowSpeedUpperLimit { get; set; }
        public float ExcDevSlowSpeedValue { get; set; }
        public float ExcDevMediumSpeedUpperLimit { get; set; }
        public float ExcDevMediumSpeedSpanMultiplier { get; set; }
        public float ExcDevFastSpeedSpanMultiplier { get; set; }
        public float ExcDevProcessVariableSpanDivisor { get; set; }
        public float ExcDevVelocityIntegratedValueDividedByScaleFactor { get; set; }
        public float ExcDevMilValueDividedByScaleFactor { get; set; }
        public float ExcDevMilNoSubunitSpanMultiplier { get; set; }
        public float ExcDevGravityValueDividedByScaleFactor { get; set; }
        public float ExcDevGravityMinValue { get; set; }
        public float ExcDevGravityEnvelopedValueDividedByScaleFactor { get; set; }
        public float ExcDevInchPerSecondIntegratedValueDividedByScaleFactor { get; set; }
        public float ExcDevMillimeterPerSecondIntegratedValueDividedByScaleFactor { get; set; }
        public float ExcDevInchPerSecondValueDividedByScaleFactor { get; set; }
        public float ExcDevInchPerSecondMinValue { get; set; }
        public float ExcDevPressureValueDividedByScaleFactor { get; set; }
        public float ExcDevDefaultValueMultipliedByScaleFactor { get; set; }
        public float ExcDevDefaultMvLowerLimit { get; set; }
        public float CompDevMaxTimeInSeconds { get; set; }
        public float CompDevMaxTimeHeartbeatInSeconds { get; set; }
        public int ExcDevMaxTimeInSeconds { get; set; }
        public int ExcDevMinTimeInSeconds { get; set; }

        public int ExcDevDiscreteValue { get; set; }
        public float ExcDevAlternateSettingMultiplier { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// true if the guid is a reverse speed or reverse speed peak - else false.
        /// </summary>
        /// <param name="measurementTypeId">the variable to check if reverse speed</param>
        /// <returns>true if the guid is a reverse speed guid</returns>
        private bool IsReverseSpeed(Guid measurementTypeId)
        {
            // Both reverse speed types get a zero deadband in SetExceptionForSpeed, whatever band
            // their span falls into.
            return measurementTypeId == MeasurementType.ReverseSpeedPeakType
                   || measurementTypeId == MeasurementType.ReverseSpeedType;
        }


        /// <summary>
        /// is the unit a step unit.
        /// </summary>
        /// <param name="unitId">the unit to test</param>
        /// <returns>true if it is a step unit</returns>
        public static bool IsStepUnit(Guid unitId)
        {
            // CreateExceptionDeviationInner checks both the resolved unit id and the transducer
            // scale-factor unit id against these four ids.
            return unitId == Unit.StateId ||
                   unitId == Unit.ImpactId ||
                   unitId == Unit.DigitalStateUnitId ||
                   unitId == Unit.EventsId;
        }

        /// <summary>
        /// Sets the exception defaults.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <param name="measMaximum">The MEAS maximum.</param>
        /// <param name="measMinimum">The MEAS minimum.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionDefaults(Unit measUnit, float measMaximum, float measMinimum, float scaleFactor)
        {
            float result = 0;

            // The default branch is reached for any unit with no dedicated rule, so measUnit may
            // be null here; in that case the raw limits are used unconverted.
            float convertMaximumValue = measUnit.IsNotNull() ? measUnit.Convert(measMaximum) : measMaximum;
            float convertMinimumValue = measUnit.IsNotNull() ? measUnit.Convert(measMinimum) : measMinimum;

            // Worked example: max 100, min 0, scale factor 1 gives 100 × 1 × 0.003 = 0.3. With
            // scale factor 200 and a span of 10 it gives 10 × 200 × 0.003 = 6.
            float mv = (convertMaximumValue - convertMinimumValue) *
                       scaleFactor * ExcDevDefaultValueMultipliedByScaleFactor;

            // The floor stops narrow spans from producing a tiny deadband. In the first example
            // above, 0.3 is raised to 2.5, giving 2.5 / 1 = 2.5; the second gives 6 / 200 = 0.03.
            if (mv < ExcDevDefaultMvLowerLimit)
            {
                mv = ExcDevDefaultMvLowerLimit;
            }

            // A zero scale factor, which is what the callers pass when the transducer has none,
            // returns 0 instead of dividing by zero.
            if (scaleFactor != 0)
            {
                // reverse the conversion to convert back to the original data not the conversion of it.
                result = measUnit.IsNotNull() ? measUnit.ConvertSlopeBackToCurrentUnit((mv / scaleFactor)) : mv / scaleFactor;
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for acoustic units.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForAcousticUnits(Unit measUnit)
        {
            // reverse the conversion to convert back to the original data not the conversion of it.
            return measUnit.ConvertSlopeBackToCurrentUnit(ExcDevAcousticValue);
        }

        /// <summary>
        /// Sets the exception for temperature units.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForTemperatureUnits(Unit measUnit)
        {
            // reverse the conversion to convert back to the original data not the conversion of it.
            return measUnit.ConvertSlopeBackToCurrentUnit(ExcDevTemperatureValue);
        }

        /// <summary>
        /// Sets the exception for percent units.
        /// </summary>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForPercentUnits(float scaleFactor)
        {
            float result = 0;

            // Percent rule: 0.001 × scale factor, so a scale factor of 50 gives 0.05. Unlike most
            // rules it multiplies rather than divides, and a zero scale factor gives 0.
            if (scaleFactor != 0)
            {
                result = ExcDevPercentValueSpanMultiplier * scaleFactor;
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for voltage units.
        /// </summary>
        /// <param name="measUnit">The meas unit.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForVoltageUnits(Unit measUnit)
        {
            // Voltage uses the fixed 0.025 taken back through the unit's slope; the scale factor
            // plays no part.
            return measUnit.ConvertSlopeBackToCurrentUnit(ExcDevVoltageValue);
        }

        /// <summary>
        /// Sets the exception for psi units.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForPsiUnits(Unit measUnit, float scaleFactor)
        {
            float result = 0;

            // Pressure rule: 0.3 / scale factor, so a scale factor of 10 gives 0.03 before the
            // slope conversion. A zero scale factor gives 0.
            if (scaleFactor != 0)
            {
                // reverse the conversion to convert back to the original data not the conversion of it.
                result = measUnit.ConvertSlopeBackToCurrentUnit(ExcDevPressureValueDividedByScaleFactor / scaleFactor);
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for inch per second units.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForInchPerSecondUnits(Unit measUnit, float scaleFactor)
        {
            float result = 0;

            // Integrated measurements branch on their integration unit. Inch integration gives
            // 12.7 / scale factor with no slope conversion; any other integration unit returns the
            // fixed 0.001. A zero scale factor gives 0 in both branches.
            if (measUnit.IsIntegrated)
            {
                if (scaleFactor != 0)
                {
                    if (measUnit.IntegrationUnitId == Unit.InchId)
                    {
                        result = ExcDevVelocityIntegratedValueDividedByScaleFactor / scaleFactor;
                    }
                    else
                    {
                        result = ExcDevPercentValueSpanMultiplier;
                    }
                }
            }
            else
            {
                if (scaleFactor != 0)
                {
                    // reverse the conversion to convert back to the original data not the conversion of it.
                    var scaledValue = measUnit.ConvertSlopeBackToCurrentUnit(ExcDevInchPerSecondValueDividedByScaleFactor / scaleFactor);
                    var floorValue = measUnit.ConvertSlopeBackToCurrentUnit(ExcDevInchPerSecondMinValue);
                    // The larger of the scaled value and the floor is kept. With scale factor 100,
                    // 0.2 / 100 = 0.002 loses to the 0.02 floor; with scale factor 5, 0.04 wins.
                    // The caller then multiplies by 4.
                    result = scaledValue > floorValue ? scaledValue : floorValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for gravity enveloped units.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForGravityEnvelopedUnits(Unit measUnit, float scaleFactor)
        {
            float result = 0;

            // Enveloped gravity: 0.12 / scale factor, converted through the slope. Unlike plain
            // gravity, there is no floor value here.
            if (scaleFactor != 0)
            {
                // reverse the conversion to convert back to the original data not the conversion of it.
                result = measUnit.ConvertSlopeBackToCurrentUnit(ExcDevGravityEnvelopedValueDividedByScaleFactor / scaleFactor);
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for gravity units.
        /// </summary>
        /// <param name="measUnit">The MEAS unit.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForGravityUnits(Unit measUnit, float scaleFactor)
        {
            float result = 0;

            // Integrated gravity picks its constant by integration unit: inch per second gives
            // 2.9419951 / scale factor, millimeter per second gives 0.76491874 / scale factor, and
            // anything else gives the fixed 0.001. None of these pass through the slope
            // conversion.
            if (measUnit.IsIntegrated)
            {
                if (scaleFactor != 0)
                {
                    if (measUnit.IntegrationUnitId == Unit.InchPerSecondId)
                    {
                        result = ExcDevInchPerSecondIntegratedValueDividedByScaleFactor / scaleFactor;
                    }
                    else if (measUnit.IntegrationUnitId == Unit.MilliMeterPerSecondId)
                    {
                        result = ExcDevMillimeterPerSecondIntegratedValueDividedByScaleFactor / scaleFactor;
                    }
                    else
                    {
                        result = ExcDevPercentValueSpanMultiplier;
                    }
                }
            }
            else
            {
                if (scaleFactor != 0)
                {
                    // reverse the conversion to convert back to the original data not the conversion of it.
                    float scaledValue = measUnit.ConvertSlopeBackToCurrentUnit(ExcDevGravityValueDividedByScaleFactor / scaleFactor);
                    float floorValue = measUnit.ConvertSlopeBackToCurrentUnit(ExcDevGravityMinValue);
                    // Example with scale factor 100: 0.3 / 100 = 0.003 against the 0.08 floor
                    // keeps 0.08 (both in converted units). The caller then multiplies by 4,
                    // giving a deadband of 0.32.
                    result = scaledValue > floorValue ? scaledValue : floorValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for ProcessVariable.
        /// </summary>
        /// <param name="measSpan">Span of measurement.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForProcessVariable(float measSpan)
        {
            // There is no zero check on the divisor, because it is a property that defaults to
            // 1000. A span of 0..200 gives 0.2. A negative span gives a negative result, which the
            // caller turns positive with Math.Abs.
            return measSpan / ExcDevProcessVariableSpanDivisor;
        }

        /// <summary>
        /// Sets the exception for speed.
        /// </summary>
        /// <param name="measSpan">Span of measurement.</param>
        /// <param name="measurementTypeId">The measurement type.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForSpeed(float measSpan, Guid measurementTypeId)
        {
            float result;
            // Bands use strict less-than in ascending order, so a span of exactly 1000 falls into
            // the medium band (1000 × 0.001 = 1) and exactly 7500 into the fast band (37.5).
            // Examples: 500 gives 1, 3600 gives 3.6, and 10000 gives 50.
            if (measSpan < ExcDevSlowSpeedUpperLimit)
            {
                result = ExcDevSlowSpeedValue;
            }
            else if (measSpan < ExcDevMediumSpeedUpperLimit)
            {
                result = measSpan * ExcDevMediumSpeedSpanMultiplier;
            }
            else
            {
                result = measSpan * ExcDevFastSpeedSpanMultiplier;
            }

            // these will always be d/p
            if (IsReverseSpeed(measurementTypeId))
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Creates the exception deviation for a given location.
        /// </summary>
        /// <param name="loc">The Location to create the exception deviation for.</param>
        /// <param name="provider">The asset attribute provider</param>
        /// <returns>a IExceptionDeviation object.</returns>
        /// <remarks>This method is for aspects only</remarks>
        public IExceptionDeviation CreateExceptionDeviation(Location loc, IProvider provider)
        {
            // Only locations of Measurement asset type are handled. A null location or any other
            // type returns null before the provider is touched.
            if (loc.IsNull() || loc.AssetType != NormevexAFElementType.Measurement)
            {
                return null;
            }

            IExceptionDeviation exceptionDeviation = null;
            try
            {
                // The measurement element is the parent of the location's asset. Scale factor, its
                // unit and channel type are read from that parent, while range, unit, subunit,
                // setpoints and type come from the location's own asset. If the parent element is
                // null, the method returns null.
                var parentId = provider.GetParent(loc.AssetId);
                var measurement = provider.GetElement(parentId);
                if (measurement.IsNotNull())
                {
                    //get measurement unit
                    var unitValue = provider.GetAttributeValue(loc.AssetId, "Maximum.UNIT_ID", provider.GetServerTime());
                    // The unit comes from "Maximum.UNIT_ID" first, falling back to "Measurement
                    // Unit Id". If neither is present, the unit id becomes Guid.Empty.
                    if (unitValue.IsNull())
                    {
                        unitValue = provider.GetAttributeValue(loc.AssetId, "Measurement Unit Id", provider.GetServerTime());
                    }
                    var unitId = unitValue.IsNotNull() ? (Guid)unitValue : Guid.Empty;

                    var subUnitValue = provider.GetAttributeValue(loc.AssetId, "Subunit", provider.GetServerTime());
                    // A missing subunit counts as None, which sends mil measurements to the
                    // span-based rule.
                    var measurementSubunit = (SubUnits)(subUnitValue.IsNotNull() ? (int)subUnitValue : (int)SubUnits.None);

                    //get measurement limits
                    object maximumValue = provider.GetAttributeValue(loc.AssetId, "Maximum", provider.GetServerTime());
                    // Missing limits default to 0, so a measurement with neither limit has a span
                    // of 0.
                    float measurementMax = maximumValue.IsNotNull() ? Convert.ToSingle(maximumValue) : 0.0f;
                    object minimumValue = provider.GetAttributeValue(loc.AssetId, "Minimum", provider.GetServerTime());
                    float measurementMin = minimumValue.IsNotNull() ? Convert.ToSingle(minimumValue) : 0;

                    var setpointMethodValue = provider.GetAttributeValue(loc.AssetId, "Danger Method", provider.GetServerTime());
                    // A missing Danger Method counts as AlwaysOff, so the measurement range is
                    // kept.
                    var setpointMethod = (SetpointMethod)(setpointMethodValue.IsNotNull() ? (int)setpointMethodValue : (int)SetpointMethod.AlwaysOff);

                    object dangerHighValue = provider.GetAttributeValue(loc.AssetId, "Danger Over", provider.GetServerTime());
                    // Missing danger values default to 0 and still replace the limit when the
                    // method selects them. For example, Over with no "Danger Over" value sets the
                    // maximum to 0.
                    var dangerHigh = dangerHighValue.IsNotNull() ? Convert.ToSingle(dangerHighValue) : 0.0f;
                    object dangerLowValue = provider.GetAttributeValue(loc.AssetId, "Danger Under", provider.GetServerTime());
                    var dangerLow = dangerLowValue.IsNotNull() ? Convert.ToSingle(dangerLowValue) : 0.0f;

                    //get measurement measurementType
                    object typeValue = provider.GetAttributeValue(loc.AssetId, "Measurement Type Id", provider.GetServerTime());
                    Guid measurementTypeId = typeValue.IsNotNull() ? (Guid)typeValue : Guid.Empty;

                    //get transducer scale factor information
                    object scaleFactorValue = provider.GetAttributeValue(measurement.AssetId, "Scale Factor", provider.GetServerTime());
                    // A missing scale factor becomes 0, which makes every scale-factor-based rule
                    // return 0.
                    var transducerScaleFactor = scaleFactorValue.IsNotNull() ? Convert.ToSingle(scaleFactorValue) : 0.0f;
                    object scaleFactorUOMValue = provider.GetAttributeValue(measurement.AssetId, "Scale Factor UOM ID", provider.GetServerTime());
                    var transducerScaleFactorUnit =
                        CoreConfigurationHelper.GetUnit(scaleFactorUOMValue.IsNotNull() ? (Guid)scaleFactorUOMValue : Guid.Empty);


                    // InBand replaces both ends of the range: a range of 0..10 with danger limits
                    // 2..8 leaves a span of 6.
                    if (setpointMethod == SetpointMethod.Over || setpointMethod == SetpointMethod.InBand)
                    {
                        measurementMax = dangerHigh;
                    }

                    if (setpointMethod == SetpointMethod.Under || setpointMethod == SetpointMethod.InBand)
                    {
                        measurementMin = dangerLow;
                    }

                    var isProcessVariable = false;
                   // The channel type attribute is turned into a string and looked up. Only the
                   // enveloped-acceleration channel sets the flag.
                   var channelType =provider.GetAttributeValue(measurement.AssetId, "Channel Type", provider.GetServerTime());
                    if (channelType.IsNotNull())
                    {
                        var chanType = CoreConfigurationHelper.GetChannelType(channelType.ToString());
                        if (chanType.IsNotNull()&& chanType.Id==Channel.EnvelopedAcceleration)
                        {
                            isProcessVariable = true;
                        }
                    }

                    // The flag computed from the channel type goes into the last parameter,
                    // isEnvelopedAcceleration. The process-variable argument is passed as false,
                    // so this path never takes the process-variable rule.
                    exceptionDeviation = CreateExceptionDeviationInner(measurementSubunit, unitId, measurementMax, measurementMin,
                        measurementTypeId, transducerScaleFactor, transducerScaleFactorUnit, false, isProcessVariable);
                }
            }
            catch (Exception e)
            {
                // Any exception, such as an attribute value that fails its Guid or int cast, is
                // logged with the asset id. The method then returns null, because the assignment
                // is the last step inside the try.
                e.Log("ExceptionDeviationHelper::CreateExceptionDeviation::" + (loc.IsNotNull() ? (Guid)loc.AssetId : Guid.Empty));
            }

            return exceptionDeviation;
        }

        private IExceptionDeviation CreateExceptionDeviationInner(SubUnits subUnit, Guid unitId, float maximum, float minimum,
            Guid measurementTypeId, float scaleFactor, Unit scaleFactorUnit, bool isProcessVariable, bool isEnvelopedAcceleration)
        {
            // The span is taken from the limits as passed in, before any unit conversion. Only the
            // speed, mil-without-subunit and process-variable rules use it; the default rule
            // converts the limits itself.
            var measurementSpan = maximum - minimum;

            float calculatedExceptionUsingSpan;

            // Stays null unless the degree branch sets it. When set, it replaces the multiplied
            // deadband at the end.
            float? phaseExceptionSteadyState = null;
            int dfltRunningAverageSeconds = 0;
            // Stays 1 unless a branch sets it. It scales only the main deadband, not the alternate
            // one.
            float alternateSettingMultiplier = 1;

            // The rule dispatch below keys on this id, not on the raw unit id.
            Guid unitShortName = unitId;
            //get measurement uom; if it has conversion conversion, use it
            Unit measUnit = CoreConfigurationHelper.GetUnit(unitId);
            // When the unit has a conversion unit, dispatch uses the conversion unit's id, and a
            // known scale-factor unit converts the scale factor to base. Without a conversion
            // unit, the raw id and the unconverted scale factor are kept.
            if (measUnit.IsNotNull())
            {
                Unit conversionUnit = CoreConfigurationHelper.GetUnit(measUnit.ConversionUnitId);
                if (conversionUnit.IsNotNull())
                {
                    unitShortName = conversionUnit.Id;
                    if (scaleFactorUnit.IsNotNull())
                    {
                        scaleFactor = scaleFactorUnit.ConvertScaleToBase(scaleFactor);
                    }
                }
            }

            // calculate exception according to the rule
            if (isProcessVariable)
            {
                // Branch order matters: the process-variable flag beats every unit rule, and
                // revolutions with the reverse-rotation type yield 0 before the speed check is
                // reached.
                calculatedExceptionUsingSpan = SetExceptionForProcessVariable(measurementSpan);
            }
            else if (Unit.RevsId == unitShortName && MeasurementType.NumberOfReverseRotationTypeId == measurementTypeId)
            {
                calculatedExceptionUsingSpan = 0;
            }
            else if (Unit.RPMId == unitShortName)
            {
                calculatedExceptionUsingSpan = SetExceptionForSpeed(measurementSpan, measurementTypeId);
            }
            else if (Unit.MilId == unitShortName)
            {
                calculatedExceptionUsingSpan = SetExceptionForMilUnits(subUnit, measUnit, scaleFactor, measurementSpan);
                // Only mil with a subunit uses the multiplier of 4. The span-based mil rule keeps
                // a multiplier of 1.
                if (subUnit != SubUnits.None)
                {
                    alternateSettingMultiplier = ExcDevAlternateSettingMultiplier;
                }
            }
            else if (Unit.GravityId == unitShortName || Unit.GravityEnvelopedId == unitShortName)
            {
                // The plain gravity rule is computed first and then replaced by the enveloped rule
                // when the channel is enveloped acceleration. The enveloped-gravity unit on
                // another channel type uses the plain gravity rule.
                calculatedExceptionUsingSpan = SetExceptionForGravityUnits(measUnit, scaleFactor);
                alternateSettingMultiplier = ExcDevAlternateSettingMultiplier;
                if (isEnvelopedAcceleration)
                {
                    calculatedExceptionUsingSpan = SetExceptionForGravityEnvelopedUnits(measUnit, scaleFactor);
                    alternateSettingMultiplier = ExcDevAlternateSettingMultiplier;
                }
            }
            else if (Unit.InchPerSecondId == unitShortName)
            {
                calculatedExceptionUsingSpan = SetExceptionForInchPerSecondUnits(measUnit, scaleFactor);
                alternateSettingMultiplier = ExcDevAlternateSettingMultiplier;
            }
            else if (unitShortName == Unit.PSIId || unitShortName == Unit.PSIaId || unitShortName == Unit.PSIgId)
            {
                calculatedExceptionUsingSpan = SetExceptionForPsiUnits(measUnit, scaleFactor);
            }
            else if (unitShortName == Unit.VoltageId)
            {
                calculatedExceptionUsingSpan = SetExceptionForVoltageUnits(measUnit);
            }
            else if (Unit.DegreeId == unitShortName)
            {
                // Degrees: 0.5 is reported as the alternate deadband, while the steady-state 2.5
                // becomes the main deadband.
                calculatedExceptionUsingSpan = SetExceptionForPhaseUnits();
                phaseExceptionSteadyState = SetExceptionForPhaseUnitsSteadyState();
            }
            else if (Unit.CelciusId == unitShortName)
            {
                calculatedExceptionUsingSpan = SetExceptionForTemperatureUnits(measUnit);
            }
            else if (Unit.DecibelId == unitShortName)
            {
                calculatedExceptionUsingSpan = SetExceptionForAcousticUnits(measUnit);
            }
            else if (Unit.PercentId == unitShortName)
            {
                calculatedExceptionUsingSpan = SetExceptionForPercentUnits(scaleFactor);
            }
            else
            {
                // Reached by any unit without its own rule, including an unknown unit id for which
                // measUnit is null.
                calculatedExceptionUsingSpan = SetExceptionDefaults(measUnit, maximum, minimum, scaleFactor);
            }

            bool isStepVal = false;
            // Runs after the rule dispatch, so a step unit overrides any branch, including the
            // process-variable one. The result is a deadband of ExcDevDiscreteValue with
            // IsStepValue set.
            if (IsStepUnit(unitShortName)
                || (scaleFactorUnit.IsNotNull() && IsStepUnit(scaleFactorUnit.Id)))
            {
                calculatedExceptionUsingSpan = ExcDevDiscreteValue;
                isStepVal = true;
            }

            int maxTimeSpanInSeconds = ExcDevMaxTimeInSeconds;
            // This check compares the raw unitId, not the resolved unitShortName.
            if (measurementTypeId == MeasurementType.VirtualTypeId && unitId == Unit.StateId)
            {
                maxTimeSpanInSeconds = 150;
            }

            // Example: gravity 0.08 × 4 gives 0.32 as the main deadband, with 0.08 kept as the
            // alternate. Math.Abs makes negative spans or results positive.
            float exceptionUsingSpan = Math.Abs(calculatedExceptionUsingSpan) * alternateSettingMultiplier;
            if (phaseExceptionSteadyState.IsNotNull())
            {
                // The phase value bypasses the multiplier, so degree measurements end with 2.5 as
                // the main deadband and 0.5 as the alternate.
                exceptionUsingSpan = Convert.ToSingle(phaseExceptionSteadyState);
            }

            // Defaults give a maximum of 10 s, a minimum of 0 s and a running average of 0. Both
            // TimeSpans are built from whole seconds only.
            return new RackExceptionDeviationSetting(exceptionUsingSpan)
            {
                ExceptionMaxTimeSpanInSeconds = new TimeSpan(0, 0, maxTimeSpanInSeconds),
                ExceptionMinTimeSpanInSeconds = new TimeSpan(0, 0, ExcDevMinTimeInSeconds),
                IsStepValue = isStepVal,
                AlternateExceptionDeviation = Math.Abs(calculatedExceptionUsingSpan),
                MeasurementTypeId = measurementTypeId,
                RunningAverageSeconds = dfltRunningAverageSeconds
            };
        }


        /// <summary>
        /// Creates the exception deviation for a given Location.
        /// </summary>
        /// <param name="loc">the location to create the exception deviation for</param>
        /// <param name="configRecords">the records to use to create the exception deviation</param>
        /// <returns>the exception deviation created.</returns>
        /// <remarks>This method is for Location only</remarks>
        public IExceptionDeviation CreateExceptionDeviation(Location loc, IList<Record> configRecords)
        {
            // Same guard as the provider overload: null or non-measurement locations return null.
            if (!loc.IsNotNull() || loc.AssetType != NormevexAFElementType.Measurement)
            {
                return null;
            }
            IExceptionDeviation exceptionDeviation = null;
            
            try
            {
                // Only AssetAttribute records are considered; other record kinds in the list are
                // ignored.
                var assetAttributes = configRecords.OfType<AssetAttribute>().ToList();
                var measAttributes = assetAttributes.Where(att => att.Key == AppConstants.MeasName || att.Key == AppConstants.Maximum || att.Key == AppConstants.Minimum
                    || att.Key == "Subunit" || att.Key == "Measurement Unit Id"
                    || att.Key == "Measurement Type Id" || att.Key == "Scale Factor" || att.Key == "Scale Factor UOM ID"
                    || att.Key == "Is Process Variable" || att.Key == "Danger Method" || att.Key == "Danger Over" || att.Key == "Danger Under").ToList();
                // Only the channel type is read from this set. The scale factor and its unit come
                // from "Scale Factor" and "Scale Factor UOM ID" in the measurement attributes.
                var transducerScaleFactorAttributes = assetAttributes.Where(att => att.Key == "Transducer Scale Factor" || att.Key == "Transducer Scale Factor UOM" || att.Key == "Channel Type");

                // FirstOrDefault means the first record wins when a key repeats. A missing key
                // yields null, and the later defaults apply.
                var subunitAtt = measAttributes.FirstOrDefault(att => att.Key == "Subunit");
                var unitAtt = measAttributes.FirstOrDefault(att => att.Key == "Measurement Unit Id");
                var maximumAtt = measAttributes.FirstOrDefault(att => att.Key == "Maximum");
                var minimumAtt = measAttributes.FirstOrDefault(att => att.Key == "Minimum");
                var typeIdAtt = measAttributes.FirstOrDefault(att => att.Key == "Measurement Type Id");
                var scaleFactorAtt = measAttributes.FirstOrDefault(att => att.Key == "Scale Factor");
                var scaleFactorUOMAtt = measAttributes.FirstOrDefault(att => att.Key == "Scale Factor UOM ID");
                var isProcessVariableAtt = measAttributes.FirstOrDefault(att => att.Key == "Is Process Variable");
                var setpointMethodAtt = measAttributes.FirstOrDefault(att => att.Key == "Danger Method");
                var dangerOverAtt = measAttributes.FirstOrDefault(att => att.Key == "Danger Over");
                var dangerUnderAtt = measAttributes.FirstOrDefault(att => att.Key == "Danger Under");
                var channelTypeAtt = transducerScaleFactorAttributes.FirstOrDefault(att => att.Key == "Channel Type");

                float measurementMax = 0;
                float measurementMin = 0;
                bool isEnvelopedAcceleration = false;

                Unit scaleFactorUnit = null;
                if (scaleFactorUOMAtt.IsNotNull())
                {
                    // The value must unbox to a Guid. A failing cast is caught below, and the
                    // method returns null.
                    scaleFactorUnit = CoreConfigurationHelper.GetUnit((Guid)scaleFactorUOMAtt.GetValue());
                }
                if (channelTypeAtt.IsNotNull())
                {
                    // Enveloped acceleration is detected here by the substring "Enveloped" in the
                    // channel type text, rather than by the channel-type lookup the provider
                    // overload uses.
                    isEnvelopedAcceleration = channelTypeAtt.GetValue().ToString().Contains("Enveloped");
                }

                if (maximumAtt.IsNotNull())
                {
                    measurementMax = Convert.ToSingle(maximumAtt.GetValue());
                }

                if (minimumAtt.IsNotNull())
                {
                    measurementMin = Convert.ToSingle(minimumAtt.GetValue());
                }

                // Only Over and Under are applied here, each only when its danger attribute
                // exists. InBand or any other method leaves the measurement range as it is.
                if (setpointMethodAtt.IsNotNull()&& setpointMethodAtt.GetValue()!=null)
                {
                    var setpointMethod = (SetpointMethod)setpointMethodAtt.GetValue();
                    if (setpointMethod == SetpointMethod.Over && dangerOverAtt.IsNotNull())
                    {
                        measurementMax = Convert.ToSingle(dangerOverAtt.GetValue());
                    }
                    else if (setpointMethod == SetpointMethod.Under && dangerUnderAtt.IsNotNull())
                    {
                        measurementMin = Convert.ToSingle(dangerUnderAtt.GetValue());

                    }
                }

                // The process-variable flag here comes from the "Is Process Variable" attribute
                // and is passed in the process-variable position.
                exceptionDeviation = CreateExceptionDeviationInner(
                    subunitAtt.IsNotNull() ? (SubUnits)subunitAtt.GetValue() : SubUnits.None,//get measurement subunit
                    unitAtt.IsNotNull() ? (Guid)unitAtt.GetValue() : Guid.Empty, //get measurement unit
                    measurementMax,measurementMin, //get measurement limits
                    typeIdAtt.IsNotNull() ? (Guid)typeIdAtt.GetValue() : Guid.Empty,//get measurement measurementType
                    scaleFactorAtt.IsNotNull() ? Convert.ToSingle(scaleFactorAtt.GetValue()) : 0, //get transducer scale factor
                    scaleFactorUnit, //get transducer scale factor Unit
                    isProcessVariableAtt.IsNotNull() && Convert.ToBoolean(isProcessVariableAtt.GetValue()),
                    isEnvelopedAcceleration);
            }
            catch (Exception e)
            {
                // The log text carries the asset id and name when the location exists.
                string logStr = loc.IsNotNull() ? loc.AssetId + " " + loc.Name : "NULL";
                e.Log("ExceptionDeviationHelper::CreateExceptionDeviation::" + logStr);
            }
            return exceptionDeviation;
        }

        public IExceptionDeviation CreateExceptionDeviation(Measurement meas, IList<Record> configRecords)
        {
            // A null measurement returns null without logging.
            if (meas.IsNull())
            {
                return null;
            }

            IExceptionDeviation exceptionDeviation = null;
            try
            {
                // Without a channel for the measurement, the method returns null without logging.
                Channel channel = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);
                if (channel.IsNotNull())
                {
                    Guid unitId = meas.UnitId;
                    SubUnits subUnit = meas.SubUnit;

                    bool isProcessVariable = false;
                    float measurementMax = meas.Maximum;
                    float measurementMin = meas.Minimum;

                    // Only danger-severity setpoints count. Each Over or Under one replaces the
                    // matching limit, so the last one in the sequence wins.
                    foreach (SetPoint setting in CoreConfigurationHelper.GetMeasurementSetpoints(meas, configRecords))
                    {
                        if (setting.Severity == Severity.DangerSeverity)
                        {
                            if (setting.Method == SetpointMethod.Over)
                            {
                                measurementMax = setting.Value;
                            }
                            else if (setting.Method == SetpointMethod.Under)
                            {
                                measurementMin = setting.Value;
                            }
                        }
                    }

                    Guid measurementTypeId = meas.TypeId;
                    //get transducer scale factor information
                    Unit scaleFactorUnit = null;
                    float transducerScaleFactor = 0.0f;
                    // Without a transducer, the scale factor stays 0 and its unit null, so
                    // scale-factor rules yield 0.
                    Transducer transducer = CoreConfigurationHelper.GetTransducer(channel, configRecords);
                    if (transducer.IsNotNull())
                    {
                        transducerScaleFactor = transducer.ScaleFactor;
                        scaleFactorUnit = CoreConfigurationHelper.GetUnit(transducer.UnitId);

                        ProcessVariable processVariable = CoreConfigurationHelper.GetProcessVariable(transducer, configRecords);
                        isProcessVariable = processVariable.IsNotNull();

                        // Runs after the setpoint loop, so a process variable's full-scale range
                        // replaces any danger-adjusted limits.
                        if (isProcessVariable)
                        {
                            measurementMin = processVariable.BottomFullScale;
                            measurementMax = processVariable.TopFullScale;
                        }
                    }
                    // Enveloped acceleration is taken straight from the channel's type id.
                    bool isEnvelopedAcceleration= channel.TypeId==Channel.EnvelopedAcceleration;

                    exceptionDeviation = CreateExceptionDeviationInner(subUnit, unitId, measurementMax, measurementMin,
                        measurementTypeId, transducerScaleFactor, scaleFactorUnit, isProcessVariable, isEnvelopedAcceleration);
                }
            }
            catch (Exception e)
            {
                string logStr = meas.IsNotNull() ? meas.Id + " " + meas.Name : "NULL";
                e.Log("ExceptionDeviationHelper::CreateExceptionDeviation::" + logStr);
            }
            return exceptionDeviation;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the exception for mil units.
        /// </summary>
        /// <param name="subUnit">The measurement subunit.</param>
        /// <param name="unit">The MEAS unit.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <param name="span">The measurement span.</param>
        /// <returns>returns exception value</returns>
        private float SetExceptionForMilUnits(SubUnits subUnit, Unit unit, float scaleFactor, float span)
        {
            float result = 0;

            // Without a subunit the deadband is span-based: 0..50 gives 50 × 0.002 = 0.1. With a
            // subunit it is 3.0 / scale factor converted back (scale factor 200 gives 0.015, later
            // multiplied by 4). A zero scale factor or null unit gives 0.
            if (subUnit == SubUnits.None)
            {
                result = span * ExcDevMilNoSubunitSpanMultiplier;
            }
            else
            {
                if (scaleFactor != 0 && unit.IsNotNull())
                {
                    // reverse the conversion to convert back to the original data not the conversion of it.
                    // ReSharper disable once PossibleInvalidOperationException
                    result = unit.ConvertSlopeBackToCurrentUnit(ExcDevMilValueDividedByScaleFactor / scaleFactor);
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the exception for phase units.
        /// </summary>
        /// <returns>returns exception value</returns>
        private static float SetExceptionForPhaseUnits()
        {
            // Fixed 0.5, reported as the alternate deadband for degree measurements.
            return 0.5f;
        }

        /// <summary>
        /// Sets the exception for phase units steady state.
        /// </summary>
        /// <returns>returns exception value</returns>
        private static float SetExceptionForPhaseUnitsSteadyState()
        {
            // Fixed 2.5 that becomes the main deadband for degree measurements; it does not read
            // any of the tunable properties.
            return 2.5f;
        }

        #endregion

    }
}
