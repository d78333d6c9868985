/*
 * Fills a rack-specific property map by assigning, to each field key defined by the base
 * PropertyMap, the name or dotted path of the source property it reads from. Most paths are
 * prefixed by the object they belong to, such as Measurement, Channel, Transducer, PhaseTrigger,
 * RecipThrow or RecipCylinder. Several keys are paired as a value and its Id and point at the same
 * property. After the values are set, the constructor runs the base routines that build the
 * property map and the asset property map.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// Selects the Rack provider type through the base constructor before any values are assigned.
    /// </summary>
    public class PropertyMap_Rack : PropertyMap
    {
        public PropertyMap_Rack() :
            base(PropertyMap.ProviderType.Rack)
        {
            // Captured from the current thread's culture at the moment the map is built.
            System.Globalization.CultureInfo culture = CultureInfo.CurrentCulture;

            // Values are assigned before the two map-initialising calls, so those calls run with
            // every key already set.
            SetPropertyValues(culture);
            InitializePropertyMap();
            InitializeAssetPropertyMap();
        }
        /// <summary>
        /// Only string keys are assigned here, so the culture argument has no effect on the values
        /// in this override.
        /// </summary>
        protected override void  SetPropertyValues(CultureInfo culture)
        {
 	         // Bearing fields
            BearingValueX                    = "X";
            BearingValueY                    = "Y";
            // The display key and the Id key both name FirstChannelId, so the channel is addressed
            // by its identifier in both roles.
            BearingValueFirst                = "FirstChannelId";
            BearingValueSecond               = "SecondChannelId";
            BearingValueFirstId              = "FirstChannelId";
            BearingValueSecondId             = "SecondChannelId";
            BearingValueHorizontalClearance  = "HorizontalBearingClearance";
            BearingValueVerticalClearance    = "VerticalBearingClearance";
            // The bearing clearance unit is read from the horizontal clearance's unit property, so
            // one unit serves both clearance directions.
            BearingClearanceUnitIdValue      = "HorizontalBearingClearanceUnitId";
            BearingValueMachineOrientation   = "MachineOrientation";
            BearingValueShaftReferenceLocation = "ShaftReferenceLocation";

            // Measurement fields
            MeasurementValueIsPrimary        = "Measurement.IsPrimary";
            MeasurementValueSubUnit          = "Measurement.SubUnit";
            MeasurementValueSubUnitId        = "Measurement.SubUnitId";
            MeasurementValueUnitId           = "Measurement.UnitId";
            MeasurementValueType             = "Measurement.MeasurementType";
            MeasurementValueTypeId           = "Measurement.TypeId";
            MeasurementValueIndex            = "Measurement.Index";
            // The Nx key is the single bare name "N", not a Measurement path like the keys around
            // it.
            MeasurementValueNx               = "N";
            MeasurementValueFullScaleMin     = "Measurement.Minimum";
            MeasurementValueFullScaleMax     = "Measurement.Maximum";
            // Holds descriptive text rather than a dotted property path like its neighbours.
            MeasurementValueSpeedReferenceId = "Speed Reference Explicitly Handled In Rack Provider";
            // The scale comes from the measurement type rather than from the measurement itself.
            MeasurementValueScaleId          = "MeasurementType.ScaleId";

            // Waveform channel fields
            WaveformValueDataRate            = "SampleRate";
            WaveformValueIsSync              = "IsSynchronous";
            WaveformValueMinimumCollectionRate = "Channel.WaveformCollectionRateMinutes";
            WaveformValueChangeThreshold     = "Channel.WaveformPercentChangeThreshold";

            // Channel fields
            ChannelValueRackId        = "Channel.RackId";
            ChannelValueAssetPath     = "Channel.AssetPath";
            // Points at the UI form of the channel number.
            ChannelValueNumber        = "Channel.ChannelNumberUI";
            ChannelValueType          = "Channel.TypeId";

            // Transducer fields
            TransducerValueDirection        = "Transducer.Direction";
            TransducerValueOrientation      = "Transducer.Orientation";
            TransducerValueScaleFactor      = "Transducer.DisplayScaleFactor";
            // The scale-factor unit and its Id both resolve to Transducer.UnitId.
            TransducerValueScaleFactorUOM   = "Transducer.UnitId";
            TransducerValueScaleFactorUOMId = "Transducer.UnitId";
            TransducerValueName             = "Transducer.Name";

            // Specific field types with unique fields (like recip and phase tach)
            PhaseTriggerValueDirectionOfRotation  = "PhaseTrigger.DirectionOfRotation";
            PhaseTriggerValueRunningSpeedRpm      = "PhaseTrigger.RunningSpeedRpm";

            //Recip Throw Fields
            AmbientPressureValue        = "RecipThrow.AmbientPressure";
            AverageAngleValue           = "RecipThrow.AverageAngle";
            ConnectingRodLengthValue    = "RecipThrow.ConnectingRodLength";
            CrossheadAndPinWeightValue  = "RecipThrow.CrossheadAndPinWeight";
            // The throw-level rotation and frame type read the Safe-prefixed properties.
            DirectionOfRotationValue    = "RecipThrow.SafeRotationDirection";
            FrameTypeValue              = "RecipThrow.SafeFrameType";
            PinToPistonLengthValue      = "RecipThrow.PinToPistonLength";
            PinToTransducerLengthValue  = "RecipThrow.PinToTransducerLength";
            PistonAndRodWeightValue     = "RecipThrow.PistonAndRodWeight";
            PistonAngleValue            = "RecipThrow.PistonAngle";
            PistonClearanceValue        = "RecipThrow.PistonClearance";
            RecipPartsMassValue         = "RecipThrow.RecipPartsWeight";
            RodToTransducerLengthValue  = "RecipThrow.RodToTransducerLength";
            StrokeValue                 = "RecipThrow.Stroke";
            TriggleAngleValue           = "RecipThrow.TriggerAngle";
            // Toggles whether the crosshead and pin weight is counted in the total.
            UseCrossheadPinWeightTotalValue = "RecipThrow.UseCrossheadPinWeightInTotal";        
            ThrowClearanceUnitIdValue   = "RecipThrow.ClearanceUnitId";
            ThrowPressureUnitIdValue    = "RecipThrow.PressureUnitId";
            ThrowLengthUnitIdValue      = "RecipThrow.LengthUnitId";
            ThrowWeightUnitIdValue      = "RecipThrow.WeightUnitId";

            //Recip Cylinder Fields
            AverageDischargeTempValue = "RecipCylinder.AverageDischargeTemp";
            AverageReferenceTempValue = "RecipCylinder.AverageReferenceTemp";
            AverageSuctionTempValue = "RecipCylinder.AverageSuctionTemp";
            BoreDiameterValue = "RecipCylinder.BoreDiameter";
            ConstantPressureValueValue = "RecipCylinder.ConstantPressureValue";
            // Each cylinder channel (crank, head, horizontal, vertical) has a value key and an Id
            // key that name the same ChannelId property.
            CrankChannelValue = "RecipCylinder.CrankChannelId";
            CrankChannelIdValue = "RecipCylinder.CrankChannelId";
            CrankRodDiameterValue = "RecipCylinder.CrankRodDiameter";
            HeadChannelValue = "RecipCylinder.HeadChannelId";
            HeadChannelIdValue = "RecipCylinder.HeadChannelId";
            HeadRodDiameterValue = "RecipCylinder.HeadRodDiameter";
            // The calculated center gaps read the Display variants of the properties, while the
            // setup gaps read the plain ones.
            HorizontalCalcCenterGapValue = "RecipCylinder.HorizontalCalcCenterGapDisplay";
            HorizontalChannelValue = "RecipCylinder.HorizontalChannelId";
            HorizontalChannelIdValue = "RecipCylinder.HorizontalChannelId";
            HorizontalOffsetTypeValue = "RecipCylinder.SafeHorizontalOffsetType";
            HorizontalSetupGapValue = "RecipCylinder.HorizontalSetupGap";
            // These cylinder pin lengths use their own keys, separate from the throw-level pin
            // lengths mapped above.
            CylinderPinToPistonLengthValue = "RecipCylinder.PinToPistonLength";
            CylinderPinToTransducerLengthValue = "RecipCylinder.PinToTransducerLength";
            PistonBottomClearanceValue = "RecipCylinder.PistonBottomClearanceLength";
            PistonMaterialValue = "RecipCylinder.SafeRecipPistonMaterial";
            PistonTopClearanceValue = "RecipCylinder.PistonTopClearanceLength";
            SetupCrankAngleValue = "RecipCylinder.SetupCrankAngle";
            VerticalCalcCenterGapValue = "RecipCylinder.VerticalCalcCenterGapDisplay";
            VerticalChannelValue = "RecipCylinder.VerticalChannelId";
            VerticalChannelIdValue = "RecipCylinder.VerticalChannelId";
            VerticalOffsetTypeValue = "RecipCylinder.SafeVerticalOffsetType";    
            VerticalSetupGapValue = "RecipCylinder.VerticalSetupGap";
            CylinderOrderValue = "RecipCylinder.Order";
            // Clearance, alert and danger values are per-cylinder.
            ClearanceValue = "RecipCylinder.Clearance";
            CylinderAlertValue = "RecipCylinder.AlertValue";
            CylinderDangerValue = "RecipCylinder.DangerValue";
            CylinderLengthUnitIdValue = "RecipCylinder.LengthUnitId";
            CylinderPressureUnitIdValue = "RecipCylinder.PressureUnitId";
            CylinderTemperatureUnitIdValue = "RecipCylinder.TemperatureUnitId";
            HeadIsentropicExponentValue = "RecipCylinder.HeadIsentropicExponent";
            CrankIsentropicExponentValue = "RecipCylinder.CrankIsentropicExponent";
        }

        /// <summary>
        /// Overridden only to delegate, so the rack map is built exactly as the base builds it.
        /// </summary>
        protected override void InitializePropertyMap()
        {
            base.InitializePropertyMap();
        }
    }


}
