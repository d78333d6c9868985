/*
 * Builds, for one culture, the localized names of AF template attributes and enumeration sets, and
 * stores them in the property-name fields inherited from PropertyMap. Each constructor first
 * settles on a culture. It then fills the name fields through SetPropertyValues and fills the
 * enumeration map through SetEnumerationMap. Only after that does it call the base class's
 * InitializePropertyMap and InitializeAssetPropertyMap, so those two calls come last and see
 * fields that are already set. Later, GetMappedEnumeration turns a translated enumeration set name
 * into a Type, looked up by full name in the assembly that defines Record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.UnitsOfMeasure;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Maps the names of properties in the core namespace to the name of the property in the datasource (i.e. PI AF Server)  
    /// </summary>
    public class PropertyMap_AF : PropertyMap
    {
        /// <summary>
        /// The provider with the AF System.
        /// </summary>
        protected IAFProvider provider;

        /// <summary>
        /// Keyed by the enumeration set name as translated for the database culture, valued with
        /// the full name of the matching enumeration type in Normevex.Core.Domain. Two different
        /// keys may lead to the same type name, so the lookup is many to one.
        /// </summary>
        protected Dictionary<String,String> afEnumerationToSetpointEnumerationMap = new Dictionary<string, string>();

        /// <summary>
        /// Takes the culture from the provider when the IsNotNull check passes, and otherwise keeps
        /// CultureInfo.CurrentCulture. With a null provider the map is still built completely, but
        /// in the current culture, and the provider field stays null.
        /// </summary>
        public PropertyMap_AF(IAFProvider afProvider) : base(ProviderType.AF)
        {
            provider = afProvider;
            // This default only survives when there is no provider, so the same AF names can come
            // out differently on machines with different current cultures.
            var culture = CultureInfo.CurrentCulture;
            if (provider.IsNotNull())
            {
                culture = provider.GetCulture();
            }
            // The two Set calls must run before the two Initialize calls, because the Initialize
            // calls come from the base class and run on whatever the fields hold at that moment.
            // Each Set call adds to or overwrites instance state, so none of the four is meant to
            // be called again on the same object.
            SetPropertyValues(culture);
            SetEnumerationMap(culture);
            InitializePropertyMap();
            InitializeAssetPropertyMap();
        }

        /// <summary>
        /// Builds the same map for an explicitly given culture without any provider, so the
        /// provider field is left at its default of null. The steps run in the same order as in the
        /// provider constructor.
        /// </summary>
        public PropertyMap_AF(CultureInfo cultureInfo) : base(ProviderType.AF)
        {
            SetPropertyValues(cultureInfo);
            SetEnumerationMap(cultureInfo);
            InitializePropertyMap();
            InitializeAssetPropertyMap();
        }

        /// <summary>
        /// Adds eleven keys translated from TemplateName_Enumeration_ and eleven translated from
        /// SetpointTemplateName_Enumeration_, and both groups point to the same eleven type names.
        /// Dictionary.Add throws ArgumentException on a duplicate key, so construction fails if any
        /// two of these resource keys translate to the same text in the chosen culture.
        /// </summary>
        protected void SetEnumerationMap(CultureInfo afCulture)
        {
            // Values are full type names within Normevex.Core.Domain. GetMappedEnumeration
            // resolves them later with Assembly.GetType, so a renamed or moved enum makes that
            // lookup return null instead of failing here.
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_SetpointMethod".Translate(afCulture), "Normevex.Core.Domain.SetpointMethod");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_OrientationDirection".Translate(afCulture), "Normevex.Core.Domain.OrientationDirection");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_DirectionOfRotation".Translate(afCulture), "Normevex.Core.Domain.DirectionOfRotation");
            // The resource key says EventDirection, but the target type is
            // Normevex.Core.Domain.Direction. The key name and the type name differ, so the type
            // string has to be kept exactly as written.
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_EventDirection".Translate(afCulture), "Normevex.Core.Domain.Direction");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_EventSeverity".Translate(afCulture), "Normevex.Core.Domain.EventSeverity");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_EventType".Translate(afCulture), "Normevex.Core.Domain.EventType");
            // The resource key is singular, SubUnit, while the type is the plural SubUnits. The
            // same pairing appears again in the setpoint block below.
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_SubUnit".Translate(afCulture), "Normevex.Core.Domain.SubUnits");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_RecipThrowFrameType".Translate(afCulture), "Normevex.Core.Domain.RecipThrowFrameType");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_RecipOffsetType".Translate(afCulture), "Normevex.Core.Domain.RecipOffsetType");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_RecipPistonMaterialType".Translate(afCulture), "Normevex.Core.Domain.RecipPistonMaterialType");
            afEnumerationToSetpointEnumerationMap.Add("TemplateName_Enumeration_ShaftReferenceLocation".Translate(afCulture), "Normevex.Core.Domain.ShaftReferenceLocation");

            //Setpoint Enumeration Template Names
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_SetpointMethod".Translate(afCulture), "Normevex.Core.Domain.SetpointMethod");
            // Each entry in this block mirrors an entry above with the SetpointTemplateName_
            // prefix, so a set name from either template family resolves to the same Core type.
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_OrientationDirection".Translate(afCulture), "Normevex.Core.Domain.OrientationDirection");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_DirectionOfRotation".Translate(afCulture), "Normevex.Core.Domain.DirectionOfRotation");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_EventDirection".Translate(afCulture), "Normevex.Core.Domain.Direction");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_EventSeverity".Translate(afCulture), "Normevex.Core.Domain.EventSeverity");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_EventType".Translate(afCulture), "Normevex.Core.Domain.EventType");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_SubUnit".Translate(afCulture), "Normevex.Core.Domain.SubUnits");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_RecipThrowFrameType".Translate(afCulture), "Normevex.Core.Domain.RecipThrowFrameType");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_RecipOffsetType".Translate(afCulture), "Normevex.Core.Domain.RecipOffsetType");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_RecipPistonMaterialType".Translate(afCulture), "Normevex.Core.Domain.RecipPistonMaterialType");
            afEnumerationToSetpointEnumerationMap.Add("SetpointTemplateName_Enumeration_ShaftReferenceLocation".Translate(afCulture), "Normevex.Core.Domain.ShaftReferenceLocation");
        }

        /// <summary>
        /// Each field receives the translation of one resource key into afCulture. A field ending
        /// in Id or UnitId is not translated itself; it is built by appending ".ID" or ".UNIT_ID"
        /// to another translated name. For example, if a name translates to "Value", its unit field
        /// becomes "Value.UNIT_ID". That means every derived line has to stay below the line that
        /// sets its base field.
        /// </summary>
        protected override void SetPropertyValues(CultureInfo afCulture)
        {
            BearingValueX = "X".Translate(afCulture);
            BearingValueY = "Y".Translate(afCulture);
            BearingValueFirst = "TemplateName_Attribute_Bearing_First".Translate(afCulture);
            BearingValueSecond = "TemplateName_Attribute_Bearing_Second".Translate(afCulture);
            // Appends the literal ".ID" to the already translated bearing name, so the suffix
            // stays the same in every culture.
            BearingValueFirstId = BearingValueFirst + ".ID";
            BearingValueSecondId = BearingValueSecond + ".ID";
            BearingValueHorizontalClearance = "TemplateName_Attribute_Bearing_HorizontalClearance".Translate(afCulture);
            BearingValueVerticalClearance = "TemplateName_Attribute_Bearing_VerticalClearance".Translate(afCulture);
            BearingValueMachineOrientation = "TemplateName_Attribute_MachineOrientation".Translate(afCulture);
            BearingValueShaftReferenceLocation = "TemplateName_Attribute_Bearing_ShaftReferenceLocation".Translate(afCulture);
            // Clearance units are taken from the horizontal clearance attribute only. The vertical
            // clearance has no unit field of its own.
            BearingClearanceUnitIdValue = BearingValueHorizontalClearance + ".UNIT_ID";

            MeasurementValueDataValue = "TemplateName_Attribute_Measurement_Value".Translate(afCulture);
            MeasurementValueDataStatus = "TemplateName_Attribute_Measurement_Status".Translate(afCulture);
            // Measurement units are read through the Value attribute's ".UNIT_ID" suffix, so this
            // line depends on the line just above it.
            MeasurementValueUnitId = MeasurementValueDataValue + ".UNIT_ID";
            MeasurementValueScaledData = "TemplateName_Attribute_Measurement_ScaledData".Translate(afCulture);
            MeasurementValueIsPrimary = "TemplateName_Attribute_Measurement_IsPrimary".Translate(afCulture);
            MeasurementValueSubUnit = "TemplateName_Attribute_Measurement_SubUnit".Translate(afCulture);
            MeasurementValueSubUnitId = "TemplateName_Attribute_Measurement_SubUnit".Translate(afCulture);
            MeasurementValueType = "TemplateName_Attribute_Measurement_Type".Translate(afCulture);
            MeasurementValueTypeId = "TemplateName_Attribute_Measurement_TypeId".Translate(afCulture);
            MeasurementValueIndex = "TemplateName_Attribute_Measurement_Index".Translate(afCulture);
            MeasurementValueNx = "TemplateName_Attribute_Measurement_N".Translate(afCulture);
            // The eight alert, danger, over and under names, together with the two method names,
            // map setpoint attributes one to one to their translated AF attribute names.
            MeasurementValueSetpointAlert = "TemplateName_Attribute_Measurement_Alert".Translate(afCulture);
            MeasurementValueSetpointDanger = "TemplateName_Attribute_Measurement_Danger".Translate(afCulture);
            MeasurementValueSetpointOver = "TemplateName_Attribute_Measurement_Over".Translate(afCulture);
            MeasurementValueSetpointUnder = "TemplateName_Attribute_Measurement_Under".Translate(afCulture);
            MeasurementValueSetpointAlertOver = "TemplateName_Attribute_Measurement_AlertOver".Translate(afCulture);
            MeasurementValueSetpointAlertUnder = "TemplateName_Attribute_Measurement_AlertUnder".Translate(afCulture);
            MeasurementValueSetpointDangerOver = "TemplateName_Attribute_Measurement_DangerOver".Translate(afCulture);
            MeasurementValueSetpointDangerUnder = "TemplateName_Attribute_Measurement_DangerUnder".Translate(afCulture);
            MeasurementValueSetpointDangerMethod = "TemplateName_Attribute_Measurement_DangerMethod".Translate(afCulture);
            MeasurementValueSetpointAlertMethod = "TemplateName_Attribute_Measurement_AlertMethod".Translate(afCulture);
            
            MeasurementValueFullScaleMin = "TemplateName_Attribute_Measurement_Minimum".Translate(afCulture);
            MeasurementValueFullScaleMax = "TemplateName_Attribute_Measurement_Maximum".Translate(afCulture);
            MeasurementValueSpeedReference = "TemplateName_Attribute_Measurement_SpeedReference".Translate(afCulture);
            // Built from the translated speed reference name, so it has to run after the line
            // above.
            MeasurementValueSpeedReferenceId = MeasurementValueSpeedReference + ".ID";
            MeasurementValueSlowrollData = "TemplateName_Attribute_Measurement_SlowrollValue".Translate(afCulture);
            MeasurementValueScaleId = "TemplateName_Attribute_Measurement_ScaleId".Translate(afCulture);
            MeasurementValuePhaseMeasurement = "TemplateName_Attribute_Measurement_PhaseMeasurement".Translate(afCulture);

            WaveformValueDataRate = "TemplateName_Attribute_Waveform_DataRate".Translate(afCulture);
            WaveformValueIsSync = "TemplateName_Attribute_Waveform_IsSyncronous".Translate(afCulture);
            WaveformValueIsDcCoupled = "TemplateName_Attribute_Waveform_IsDcCoupled".Translate(afCulture);
            WaveformValueDataIness = "TemplateName_Attribute_Waveform_Interestingness".Translate(afCulture);
            WaveformValueChangeThreshold = "TemplateName_Attribute_Waveform_ChangeThreshold".Translate(afCulture);
            WaveformValueMinimumCollectionRate = "TemplateName_Attribute_Waveform_MinimumCollectionRate".Translate(afCulture);

            ChannelValueRack = "TemplateName_Attribute_Channel_Rack".Translate(afCulture);
            ChannelValueRackId = ChannelValueRack + ".ID";
            ChannelValueNumber = "TemplateName_Attribute_Channel_Number".Translate(afCulture);
            // The direct status field uses the Channel_DirectStatus key, while the masked status
            // field below uses the plain Channel_Status key.
            ChannelValueStatus = "TemplateName_Attribute_Channel_DirectStatus".Translate(afCulture);
            ChannelValueMaskedStatus = "TemplateName_Attribute_Channel_Status".Translate(afCulture);
            ChannelValueStatusMask = "TemplateName_Attribute_Channel_StatusMask".Translate(afCulture);
            ChannelValueSlotNumber = "TemplateName_Attribute_Channel_SlotNumber".Translate(afCulture);
            ChannelValueType = "TemplateName_Attribute_Channel_Type".Translate(afCulture);
            ChannelValueScaledZeroPosition = "TemplateName_Attribute_Channel_ScaledZeroPosition".Translate(afCulture);
            ChannelValueZeroPosition = "TemplateName_Attribute_Channel_ZeroPosition".Translate(afCulture);
            ChannelValueSampleRate = "TemplateName_Attribute_Channel_SampleRate".Translate(afCulture);
            // Uses a Gen_ resource key instead of a TemplateName_Attribute_ key, so it is
            // translated from a different key family than the other channel names.
            ChannelValueSpeed = "Gen_Speed".Translate(afCulture);

            DiagramValueAggregateStatus = "TemplateName_Attribute_Diagram_AggregateStatus".Translate(afCulture);

            TransducerValueDirection = "TemplateName_Attribute_Channel_Direction".Translate(afCulture);
            TransducerValueOrientation = "TemplateName_Attribute_Channel_Orientation".Translate(afCulture);
            TransducerValueScaleFactor = "TemplateName_Attribute_Channel_ScaleFactor".Translate(afCulture);
            TransducerValueScaleFactorUOM = "TemplateName_Attribute_Channel_ScaleFactorUom".Translate(afCulture);
            TransducerValueScaleFactorUOMId = TransducerValueScaleFactorUOM + ".UNIT_ID";
            TransducerValueName = "TemplateName_Attribute_Channel_Transducer".Translate(afCulture);

            PhaseTriggerValueDirectionOfRotation = "TemplateName_Attribute_Channel_DirectionOfRotation".Translate(afCulture);
            // Not translated separately: it copies the measurement Value name set earlier, so the
            // running speed is read from the same attribute name as a measurement's value.
            PhaseTriggerValueRunningSpeedRpm = MeasurementValueDataValue;

            RackValueStatus = "TemplateName_Attribute_Rack_Status".Translate(afCulture);
            RackValuePiServerName = "TemplateName_Attribute_Rack_PiServerName".Translate(afCulture);
            RackValueSystemEventSequenceNumber = "TemplateName_Attribute_Rack_SystemEventSequenceNumber".Translate(afCulture);
            RackValueAlarmEventSequenceNumber = "TemplateName_Attribute_Rack_AlarmEventSequenceNumber".Translate(afCulture);
            RackValueRootPath = "TemplateName_Attribute_Rack_RootPath".Translate(afCulture);
            RackValueRackVersion = "TemplateName_Attribute_Rack_Version".Translate(afCulture);
            RackValueRackConfig = "TemplateName_Attribute_Rack_Config".Translate(afCulture);
            RackValueRackTagConfig = "TemplateName_Attribute_Rack_TagConfig".Translate(afCulture);

            ServiceValueStatus = "TemplateName_Attribute_Service_Status".Translate(afCulture);
            ServiceValueHeartbeat = "TemplateName_Attribute_Service_Heartbeat".Translate(afCulture);
            ServiceValueVersion = "TemplateName_Attribute_Service_Version".Translate(afCulture);

            EventValueType = "TemplateName_Attribute_Event_Type".Translate(afCulture);
            EventValueSeverity = "TemplateName_Attribute_Event_Severity".Translate(afCulture);
            EventValueDirection = "TemplateName_Attribute_Event_Direction".Translate(afCulture);

            ReferenceValueTimestamp = "TemplateName_Attribute_ReferenceData_Timestamp".Translate(afCulture);
            ReferenceValueStartTime = "TemplateName_Attribute_ReferenceData_TimeRangeStart".Translate(afCulture);
            ReferenceValueEndTime = "TemplateName_Attribute_ReferenceData_TimeRangeEnd".Translate(afCulture);
            ReferenceValueFlags = "TemplateName_Attribute_ReferenceData_Flags".Translate(afCulture);
            ReferenceValueAnnotation = "TemplateName_Attribute_ReferenceData_Annotation".Translate(afCulture);
            ReferenceValueIsManual = "TemplateName_Attribute_ReferenceData_IsManual".Translate(afCulture);
            ReferenceValueManualValue = "TemplateName_Attribute_ReferenceData_ManualValue".Translate(afCulture);

            AmbientPressureValue = "TemplateName_Attribute_AmbientPressure".Translate(afCulture);
            AverageAngleValue = "TemplateName_Attribute_AverageAngle".Translate(afCulture);
            ConnectingRodLengthValue = "TemplateName_Attribute_ConnectingRodLength".Translate(afCulture);
            CrossheadAndPinWeightValue = "TemplateName_Attribute_CrossheadAndPinWeightValue".Translate(afCulture);
            // Uses the same resource key as PhaseTriggerValueDirectionOfRotation, so both fields
            // always hold the same text.
            DirectionOfRotationValue = "TemplateName_Attribute_Channel_DirectionOfRotation".Translate(afCulture);
            FirstCylinderValue = "TemplateName_Attribute_FirstCylinder".Translate(afCulture);
            FirstCylinderIdValue = FirstCylinderValue + ".ID";
            FrameTypeValue = "TemplateName_Attribute_FrameType".Translate(afCulture);
            PinToPistonLengthValue = "TemplateName_Attribute_PinToPistonLength".Translate(afCulture);
            PinToTransducerLengthValue = "TemplateName_Attribute_PinToTransducerLength".Translate(afCulture);
            PistonAndRodWeightValue = "TemplateName_Attribute_PistonAndRodWeight".Translate(afCulture);
            PistonAngleValue = "TemplateName_Attribute_PistonAngle".Translate(afCulture);
            PistonClearanceValue = "TemplateName_Attribute_PistonClearance".Translate(afCulture);
            RecipPartsMassValue = "TemplateName_Attribute_RecipPartsMass".Translate(afCulture);
            RodToTransducerLengthValue = "TemplateName_Attribute_RodToTransducerLength".Translate(afCulture);
            SecondCylinderValue = "TemplateName_Attribute_SecondCylinder".Translate(afCulture);
            SecondCylinderIdValue = SecondCylinderValue + ".ID";
            StrokeValue = "TemplateName_Attribute_Stroke".Translate(afCulture);
            TriggleAngleValue = "TemplateName_Attribute_TriggerAngle".Translate(afCulture);
            UseCrossheadPinWeightTotalValue = "TemplateName_Attribute_UseCrossheadPinWeightTotal".Translate(afCulture);
            // Length, pressure, weight and clearance units for a throw are each read from one
            // chosen attribute, namely the connecting rod length, the ambient pressure, the
            // crosshead and pin weight and the piston clearance. The other attributes of the same
            // quantity are assumed to share that unit.
            ThrowLengthUnitIdValue = ConnectingRodLengthValue + ".UNIT_ID";
            ThrowPressureUnitIdValue = AmbientPressureValue + ".UNIT_ID";
            ThrowWeightUnitIdValue = CrossheadAndPinWeightValue + ".UNIT_ID";
            ThrowClearanceUnitIdValue = PistonClearanceValue + ".UNIT_ID";

            AverageDischargeTempValue = "TemplateName_Attribute_AverageDischargeTemp".Translate(afCulture);
            AverageReferenceTempValue = "TemplateName_Attribute_AverageReferenceTemp".Translate(afCulture);
            AverageSuctionTempValue = "TemplateName_Attribute_AverageSuctionTemp".Translate(afCulture);
            BoreDiameterValue = "TemplateName_Attribute_BoreDiameter".Translate(afCulture);
            ConstantPressureValueValue = "TemplateName_Attribute_ConstantPressure".Translate(afCulture);
            CrankChannelValue = "TemplateName_Attribute_CrankChannel".Translate(afCulture);
            CrankChannelIdValue = CrankChannelValue + ".ID";
            CrankRodDiameterValue = "TemplateName_Attribute_CrankRodDiameter".Translate(afCulture);
            HeadChannelValue = "TemplateName_Attribute_HeadChannel".Translate(afCulture);
            HeadChannelIdValue = HeadChannelValue + ".ID";
            HeadRodDiameterValue = "TemplateName_Attribute_HeadRodDiameter".Translate(afCulture);
            HorizontalCalcCenterGapValue = "TemplateName_Attribute_HorizontalCalcCenterGap".Translate(afCulture);
            HorizontalChannelValue = "TemplateName_Attribute_HorizontalChannel".Translate(afCulture);
            HorizontalChannelIdValue = HorizontalChannelValue + ".ID";
            HorizontalOffsetTypeValue = "TemplateName_Attribute_HorizontalOffsetType".Translate(afCulture);
            HorizontalSetupGapValue = "TemplateName_Attribute_HorizontalSetupGap".Translate(afCulture);
            // These reuse the PinToPistonLength and PinToTransducerLength keys already used for
            // the throw, so the cylinder fields and the throw fields get identical names.
            CylinderPinToPistonLengthValue = "TemplateName_Attribute_PinToPistonLength".Translate(afCulture);
            CylinderPinToTransducerLengthValue = "TemplateName_Attribute_PinToTransducerLength".Translate(afCulture);
            PistonBottomClearanceValue = "TemplateName_Attribute_PistonBottomClearance".Translate(afCulture);
            PistonMaterialValue = "TemplateName_Attribute_PistonMaterial".Translate(afCulture);
            PistonTopClearanceValue = "TemplateName_Attribute_PistonTopClearance".Translate(afCulture);
            SetupCrankAngleValue = "TemplateName_Attribute_SetupCrankAngle".Translate(afCulture);
            VerticalCalcCenterGapValue = "TemplateName_Attribute_VerticalCalcCenterGap".Translate(afCulture);
            VerticalChannelValue = "TemplateName_Attribute_VerticalChannel".Translate(afCulture);
            VerticalChannelIdValue = VerticalChannelValue + ".ID";
            VerticalOffsetTypeValue = "TemplateName_Attribute_VerticalOffsetType".Translate(afCulture);
            VerticalSetupGapValue = "TemplateName_Attribute_VerticalSetupGap".Translate(afCulture);
            CylinderOrderValue = "TemplateName_Attribute_CylinderOrder".Translate(afCulture);
            ClearanceValue = "TemplateName_Attribute_CylinderClearance".Translate(afCulture);
            CylinderAlertValue = "TemplateName_Attribute_Alert".Translate(afCulture);
            CylinderDangerValue = "TemplateName_Attribute_Danger".Translate(afCulture);
            // Cylinder units follow the same pattern: length from the bore diameter, pressure from
            // the constant pressure and temperature from the average discharge temperature, each
            // with ".UNIT_ID" appended.
            CylinderLengthUnitIdValue = BoreDiameterValue + ".UNIT_ID";
            CylinderPressureUnitIdValue = ConstantPressureValueValue + ".UNIT_ID";
            CylinderTemperatureUnitIdValue = AverageDischargeTempValue + ".UNIT_ID";

            // The isentropic exponent names come from Gen_ keys, not from TemplateName_Attribute_
            // keys.
            HeadIsentropicExponentValue = "Gen_HeadIsentropicExponentProperty".Translate(afCulture);
            CrankIsentropicExponentValue = "Gen_CrankIsentropicExponentProperty".Translate(afCulture);
        }

        /// <summary>
        /// Gets the mapped enumeration based on the incoming enumeration set name.
        /// </summary>
        /// <param name="enumSetName">Name of the input enumeration set.</param>
        /// <returns>The type of the corresponding enmeration in the core.domain</returns>
        public Type GetMappedEnumeration(String enumSetName)
        {
            // Returns null in three cases: the name is not a key in the map, Assembly.GetType
            // finds no type with the stored name, or the lookup throws. For example, passing the
            // culture's translation of SetpointTemplateName_Enumeration_SubUnit gives
            // "Normevex.Core.Domain.SubUnits", which is then resolved in Record's assembly.
            Type enumType = null;
            String enumTypeName = String.Empty;

            // Matching uses the dictionary's default comparer, so it is exact and case-sensitive,
            // and callers must pass the translated set name, not the resource key. A null
            // enumSetName makes TryGetValue throw ArgumentNullException here, outside the try
            // block.
            if (afEnumerationToSetpointEnumerationMap.TryGetValue(enumSetName, out enumTypeName ))
            {
                try
                {
                    // Only Record's assembly is searched. The single-argument Assembly.GetType
                    // returns null when the type is missing rather than throwing, so the catch
                    // only handles other failures.
                    enumType = typeof(Record).Assembly.GetType(enumTypeName);
                }
                catch(Exception exception)
                {
                    // The exception is logged together with the requested set name and then
                    // swallowed, so callers only see the null result.
                    exception.Log("Failed to get mapped enumeration: " + enumSetName);
                }
            }

            return enumType;
        }
    }
}
