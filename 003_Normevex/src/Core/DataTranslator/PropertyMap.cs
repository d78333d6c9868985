/*
 * Translates fixed, culture-neutral property keys into the attribute names of one culture and
 * returns them by lookup. The constructor first fills private name fields through Translate. It
 * then builds three tables from them: a key-to-name map that rejects empty or conflicting values,
 * a per-element-type list of QueryValue descriptors, and a table from translated enumeration
 * template names to type names. No method of the class changes these tables after construction.
 * Callers read them through GetMappedPath, GetMappedAssetProperties, IsAssetTypeMapped and
 * GetMappedEnumeration. The fields must be filled before either map is built, and the
 * constructor's fixed call order makes sure of that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// Sealed holder of one culture's attribute-name tables. The public constants are the
    /// culture-neutral keys that callers pass in. Each matching private field holds the translated
    /// name that the key maps to, and is filled once per instance by SetPropertyValues. Two
    /// instances built with different cultures share the constants but can return different names
    /// for the same key.
    /// </summary>
    public sealed class PropertyMap
    {
        // ReSharper disable InconsistentNaming
        public const string SetpointCategory_EventFrame_State = "Setpoint.Category.EventFrame.State";
        public const string SetpointCategory_EventFrame_Alarm = "Setpoint.Category.EventFrame.Alarm";
        public const string SetpointCategory_EventFrame_System = "Setpoint.Category.EventFrame.System";

        public const string SetpointCategory_Element_Service = "Setpoint.Category.Element.Service";
        public const string SetpointCategory_Element_Measurement = "Setpoint.Category.Element.Measurement";
        public const string SetpointCategory_Element_Rack = "Setpoint.Category.Element.Rack";
        public const string SetpointCategory_Element_ReferenceData = "Setpoint.Category.Element.ReferenceData";
        public const string SetpointCategory_Element_Waveform = "Setpoint.Category.Element.Waveform";
        public const string SetpointCategory_Element_Point = "Setpoint.Category.Element.Point";
        public const string SetpointCategory_Element_Event = "Setpoint.Category.Element.Event";
        public const string SetpointCategory_Element_Bearing = "Setpoint.Category.Element.Bearing";
        public const string SetpointCategory_Element_RecipCylinder = "Setpoint.Category.Element.RecipCylinder";
        public const string SetpointCategory_Element_Diagram = "Setpoint.Category.Element.Diagram";
        public const string SetpointCategory_Element_InstrumentRoot = "Setpoint.Category.Element.InstrumentRoot";
        public const string SetpointCategory_Element_RecipThrow = "Setpoint.Category.Element.RecipThrow";
        /// <summary>
        /// The bare element category with no trailing segment. It sits among the more specific
        /// element categories but is a separate value, so a string comparison against it matches
        /// only this exact text and not any of the longer ones.
        /// </summary>
        public const string SetpointCategory_Element = "Setpoint.Category.Element";
        public const string SetpointCategory_Element_HydroChannel = "Setpoint.Category.Element.HydroChannel";

        /// <summary>
        /// Attribute categories follow the same dotted pattern as the element categories. The bare
        /// attribute category, like the bare element one, differs from every more specific member
        /// by its missing last segment.
        /// </summary>
        public const string SetpointCategory_Attribute = "Setpoint.Category.Attribute";
        public const string SetpointCategory_Attribute_Service = "Setpoint.Category.Attribute.Service";
        public const string SetpointCategory_Attribute_Measurement = "Setpoint.Category.Attribute.Measurement";
        public const string SetpointCategory_Attribute_Point = "Setpoint.Category.Attribute.Point";
        public const string SetpointCategory_Attribute_Waveform = "Setpoint.Category.Attribute.Waveform";
        public const string SetpointCategory_Attribute_Rack = "Setpoint.Category.Attribute.Rack";
        public const string SetpointCategory_Attribute_Bearing = "Setpoint.Category.Attribute.Bearing";
        public const string SetpointCategory_Attribute_RecipCylinder = "Setpoint.Category.Attribute.RecipCylinder";
        public const string SetpointCategory_Attribute_RecipThrow = "Setpoint.Category.Attribute.RecipThrow";
        public const string SetpointCategory_Attribute_HydroChannel = "Setpoint.Category.Attribute.HydroChannel";
        public const string SetpointCategory_Attribute_DeviceParameter = "Setpoint.Category.Attribute.DeviceParameter";

        /// <summary>
        /// Unlike the other categories, these two rule categories are space-separated words rather
        /// than dotted paths. Code that splits categories on dots will not split these.
        /// </summary>
        public const string SetpointCategory_Rule_Frequency = "Setpoint Frequency";
        public const string SetpointCategory_Rule_Speed = "Setpoint Speed";

        /// <summary>
        /// Bandpass categories come as a single-attribute form and a collection form. The
        /// collection form joins the words without a dot between them, so prefix tests written for
        /// the single form do not match it.
        /// </summary>
        public const string SetpointCategory_Attribute_Bandpass = "Setpoint.Category.Attribute.Bandpass";
        public const string SetpointCategory_Attribute_Bandpass_Collection = "Setpoint.Category.Attribute.BandpassCollection";

        public const string SetpointCategory_Element_StatefulMachine = "Setpoint.Category.Element.StatefulMachine";

        public const string SetpointCategory_Attribute_RecipScalar = "Setpoint.Category.Attribute.RecipScalar";
        public const string SetpointCategory_Attribute_RecipScalar_Collection = "Setpoint.Category.Attribute.RecipScalarCollection";

        /// <summary>
        /// Suffix appended to a translated reference name to form the name of its companion id
        /// attribute. For a translated channel rack name "Rack", SetPropertyValues builds "Rack.ID"
        /// as the rack id name. The key constants ending in Id map to such derived names.
        /// </summary>
        public const string ElementIdIndicator = ".ID";
        /// <summary>
        /// Suffix appended to a translated name to form the name of its unit id attribute. A
        /// translated name "Stroke" would give "Stroke.UNIT_ID". No resource lookup is involved, so
        /// this suffix is the same in every culture.
        /// </summary>
        public const string UnitIdIndicator = ".UNIT_ID";

        #region Bearing

        /// <summary>
        /// Bearing keys. Each constant is the string a caller passes to GetMappedPath, and the
        /// field of the same meaning below holds what it maps to. X and Y are single letters, so
        /// they are easy to collide with other short keys; AttributeKeyDictionary.Add throws if a
        /// second key equal to them were ever added with a different value.
        /// </summary>
        public const string BearingPropertyX = "X";
        public const string BearingPropertyY = "Y";
        public const string BearingPropertyFirst = "First";
        public const string BearingPropertySecond = "Second";
        /// <summary>
        /// These id keys differ from their base keys, while their mapped values are the translated
        /// First and Second names with ElementIdIndicator appended. The base names must therefore
        /// be set before the id names are built.
        /// </summary>
        public const string BearingPropertyFirstId = "BearingFirstId";
        public const string BearingPropertySecondId = "BearingSecondId";
        /// <summary>
        /// Key whose mapped value is the translated horizontal clearance name plus UnitIdIndicator.
        /// Only the horizontal clearance name feeds it, so the vertical clearance has no unit id
        /// key of its own here.
        /// </summary>
        public const string BearingClearanceUnitIdProperty = "BearingClearanceUnitIdProperty";

        /// <summary>
        /// The horizontal and vertical clearance keys are the two that IsPreferenceDependent
        /// recognises. It compares against these constants, not against their translated names, so
        /// callers must pass the key and not the mapped name.
        /// </summary>
        public const string BearingPropertyHorizontalClearance = "Horizontal Bearing Clearance";
        public const string BearingPropertyVerticalClearance = "Vertical Bearing Clearance";
        public const string BearingPropertyMachineOrientation = "Machine Orientation";
        public const string BearingPropertyShaftReferenceLocation = "Shaft Reference Location";
        /// <summary>
        /// Translated bearing names, set by SetPropertyValues and read later by
        /// InitializePropertyMap and InitializeAssetPropertyMap. They remain null until
        /// SetPropertyValues runs.
        /// </summary>
        private string bearingValueX;
        private string bearingValueY;
        private string bearingValueFirst;
        private string bearingValueSecond;
        private string bearingValueFirstId;
        private string bearingValueSecondId;
        private string bearingClearanceUnitIdValue;

        private string bearingValueHorizontalClearance;
        private string bearingValueVerticalClearance;
        private string bearingValueMachineOrientation;
        private string bearingValueShaftReferenceLocation;

        #endregion Bearing

        #region Measurement

        /// <summary>
        /// Measurement keys. "Data" is also the base for the measurement unit id name and the value
        /// that the running-speed key maps to, so changing how its field is filled changes three
        /// mapped names.
        /// </summary>
        public const string MeasurementPropertyDataValue = "Data";
        public const string MeasurementPropertyDataStatus = "Data Status";
        public const string MeasurementPropertyMeasurementStatus = "Measurement Status";
        public const string MeasurementPropertyScaledData = "ScaledData";
        public const string MeasurementPropertyIsPrimary = "Is Primary";
        public const string MeasurementPropertySubUnit = "Subunit";

        /// <summary>
        /// Key for the unit id of the measurement value. Its mapped name is built from the
        /// translated "Data" name plus UnitIdIndicator, not from a resource of its own.
        /// </summary>
        public const string MeasurementPropertyUnitId = "Measurement Unit Id";

        public const string MeasurementPropertyType = "Measurement Type";
        public const string MeasurementPropertyTypeId = "Measurement Type Id";
        public const string MeasurementPropertyIndex = "Measurement Index";
        public const string MeasurementPropertyNx = "N";

        /// <summary>
        /// Single-word setpoint keys. Each has its own translated name and its own entry in the
        /// property map, separate from the combined Alert Over style keys below.
        /// </summary>
        public const string MeasurementPropertySetpointAlert = "Alert";
        public const string MeasurementPropertySetpointDanger = "Danger";
        public const string MeasurementPropertySetpointOver = "Over";
        public const string MeasurementPropertySetpointUnder = "Under";

        /// <summary>
        /// Combined setpoint keys. The four Over/Under ones appear both in the property map and in
        /// the Measurement descriptor list. The two Method keys are only in the property map, and
        /// their translated names are the ones that GetMappedEnumeration can resolve to an
        /// enumeration type.
        /// </summary>
        public const string MeasurementPropertySetpointAlertOver = "Alert Over";
        public const string MeasurementPropertySetpointDangerOver = "Danger Over";
        public const string MeasurementPropertySetpointAlertUnder = "Alert Under";
        public const string MeasurementPropertySetpointDangerUnder = "Danger Under";
        public const string MeasurementPropertySetpointDangerMethod = "Danger Method";
        public const string MeasurementPropertySetpointAlertMethod = "Alert Method";
        public const string MeasurementPropertyFullScaleMin = "Minimum";
        public const string MeasurementPropertyFullScaleMax = "Maximum";
        public const string MeasurementPropertySpeedReference = "Speed Reference";
        /// <summary>
        /// Id companion of the speed reference. Its mapped name is the translated speed reference
        /// name plus ElementIdIndicator, so it shares that name's text up to the suffix.
        /// </summary>
        public const string MeasurementPropertySpeedReferenceId = "Speed Reference ID";

        public const string MeasurementPropertySlowrollData = "Slowroll Data";

        public const string MeasurementPropertyScaleId = "Scale Id";
        public const string MeasurementPropertyPhaseMeasurement = "Phase Measurement";

        public const string MeasurementPropertyIsSimulated = "Is Simulated";
        public const string MeasurementPropertyExceptionDeviation = "Exception Deviation";
        public const string MeasurementPropertyIsProcessVariable = "Is Process Variable";
        public const string MeasurementPropertyIsIntegrated = "Is Integrated";

        public const string MeasurementPropertyMachineState = "State";
        /// <summary>
        /// Keys for state definitions. SetPropertyValues copies each constant into its field
        /// without translation. GetMappedPath therefore returns these four keys unchanged in every
        /// culture, even though they are present in the map.
        /// </summary>
        public const string MeasurementPropertyStateDefinitionsAlertOver  =  "AlertOverStateDefinitions";
        public const string MeasurementPropertyStateDefinitionsAlertUnder =   "AlertUnderStateDefinitions";
        public const string MeasurementPropertyStateDefinitionsDangerOver =   "DangerOverStateDefinitions";
        public const string MeasurementPropertyStateDefinitionsDangerUnder =   "DangerUnderStateDefinitions";

        private string measurementValueMinor;
        private string measurementValueCritical;
        private string measurementValueEnableSoftwareAlarms;
        /// <summary>
        /// Translated measurement names. Each one is filled from a resource key in
        /// SetPropertyValues and then entered into the property map under the matching constant.
        /// </summary>
        private string measurementValueDataValue;
        private string measurementValueDataStatus;
        private string measurementValueScaledData;
        private string measurementValueIsPrimary;
        private string measurementValueSubUnit;
        /// <summary>
        /// Filled from the same resource key as measurementValueSubUnit, so both fields hold the
        /// same text. The property map uses this field as the value for the Subunit key.
        /// </summary>
        private string measurementValueSubUnitId;

        private string measurementValueUnitId;

        private string measurementValueType;
        private string measurementValueTypeId;
        private string measurementValueIndex;
        private string measurementValueNx;

        private string measurementValueSetpointAlertOver;
        private string measurementValueSetpointDangerOver;
        private string measurementValueSetpointAlertUnder;
        private string measurementValueSetpointDangerUnder;
        private string measurementValueSetpointDangerMethod;
        private string measurementValueSetpointAlertMethod;

        private string measurementValueSetpointAlert;
        private string measurementValueSetpointDanger;
        private string measurementValueSetpointOver;
        private string measurementValueSetpointUnder;
        private string measurementValueFullScaleMin;
        private string measurementValueFullScaleMax;
        private string measurementValueSpeedReference;
        private string measurementValueSpeedReferenceId;
        private string measurementValueSlowrollData;
        private string measurementValueScaleId;
        private string measurementValuePhaseMeasurement;

        private string measurementValueMachineState;
        private string measurementValueStateDefinitionsAlertOver  ;
        private string measurementValueStateDefinitionsAlertUnder  ;
        private string measurementValueStateDefinitionsDangerOver  ;
        private string measurementValueStateDefinitionsDangerUnder   ;

        #endregion Measurement

        #region Waveform

        /// <summary>
        /// Waveform keys. Five of them also appear in the Waveform descriptor list. Data Rate and
        /// Data Length appear only in the key-to-name map.
        /// </summary>
        public const string WaveformPropertyDataRate = "Data Rate";
        public const string WaveformPropertyDataLength = "Data Length";
        public const string WaveformPropertyIsSync = "Is Synchronous";
        public const string WaveformPropertyIsDcCoupled = "Is DC Coupled";
        public const string WaveformPropertyDataIness = "Interestingness";
        public const string WaveformPropertyChangeThreshold = "Change Threshold";
        public const string WaveformPropertyMinimumCollectionRate = "Minimum Collection Rate";

        /// <summary>
        /// Translated waveform names, filled in SetPropertyValues from resource keys that do not
        /// always match the constant's spelling. Match by field name, not by key text.
        /// </summary>
        private string waveformValueDataRate;
        private string waveformValueDataLength;
        private string waveformValueIsSync;
        private string waveformValueIsDcCoupled;
        private string waveformValueDataIness;
        private string waveformValueChangeThreshold;
        private string waveformValueMinimumCollectionRate;

        #endregion Waveform

        #region Channel

        /// <summary>
        /// Channel keys. Rack and Recip Reference each have an id companion whose mapped name is
        /// built with ElementIdIndicator.
        /// </summary>
        public const string ChannelPropertyRack = "Rack";
        public const string ChannelPropertyRackId = "RackId";
        public const string ChannelPropertyNumber = "Channel Number";
        /// <summary>
        /// Two status keys with different targets. "Status" maps to the name translated from the
        /// direct-status resource, while "ChannelStatus" maps to the one from the plain status
        /// resource. Swapping the assignments in SetPropertyValues would swap what callers read.
        /// </summary>
        public const string ChannelPropertyStatus = "Status";
        public const string ChannelPropertyMaskedStatus = "ChannelStatus";

        public const string ChannelPropertyStatusMask = "Status Mask";
        public const string ChannelPropertySlotNumber = "Slot Number";
        public const string ChannelPropertySlotName = "Slot Name";
        public const string ChannelPropertyType = "Channel Type";
        public const string ChannelPropertyScaledZeroPosition = "Scaled Zero Position";
        public const string ChannelPropertyZeroPosition = "Zero Position";
        public const string ChannelPropertySampleRate = "Sample Rate";
        public const string ChannelPropertySpeed = "Speed";
        public const string ChannelPropertyMachineOrder = "MachineOrder";
        /// <summary>
        /// Name and Description, together with MachineOrder and the two trigger speeds, are
        /// translated by passing the constant itself as the resource key, unlike most channel
        /// names, which use a separate resource key.
        /// </summary>
        public const string ChannelPropertyName = "Name";
        public const string ChannelPropertyDescription = "Description";
        public const string ChannelPropertyLowTriggerSpeed = "LowTriggerSpeed";
        public const string ChannelPropertyHighTriggerSpeed = "HighTriggerSpeed";
        public const string ChannelPropertyMachineId = "Machine Id";
        public const string ChannelPropertyDeviceType = "Device Type";
        public const string ChannelPropertyRecipReference = "Recip Reference";
        public const string ChannelPropertyRecipReferenceId = "Recip Reference ID";

        /// <summary>
        /// Translated channel names, set in SetPropertyValues. The id fields among them depend on
        /// their base field having been set first.
        /// </summary>
        private string channelValueRack;
        private string channelValueRackId;
        private string channelValueNumber;
        private string channelValueStatus;
        private string channelValueMaskedStatus;

        private string channelValueStatusMask;
        private string channelValueSlotNumber;
        private string channelValueSlotName;
        private string channelValueType;
        private string channelValueScaledZeroPosition;
        private string channelValueZeroPosition;
        private string channelValueSampleRate;
        private string channelValueSpeed;
        private string channelValueMachineOrder;
        private string channelValueName;
        private string channelValueDescription;
        private string channelValueLowTriggerSpeed;
        private string channelValueHighTriggerSpeed;
        private string channelValueMachineId;
        private string channelValueDeviceType;
        private string channelValueRecipReference;
        private string channelValueRecipReferenceId;
        #endregion Channel

        #region Asset

        public const string AssetAttributeUnitId = "UnitId";

        #endregion Asset
        #region Diagram

        /// <summary>
        /// The diagram has a single mapped attribute. It appears both in the property map and as
        /// the only entry of the Diagram descriptor list.
        /// </summary>
        public const string DiagramPropertyAggregateStatus = "Aggregate Status";
        private string diagramValueAggregateStatus;
        #endregion Diagram

        #region BaseElement

        /// <summary>
        /// The configured-name key doubles as its own resource key: SetPropertyValues translates
        /// this constant directly.
        /// </summary>
        public const string BaseElementPropertyConfiguredName = "ConfiguredName";
        private string baseElementValueConfiguredName;
        #endregion BaseElement

        #region Transducer

        /// <summary>
        /// Transducer keys. Direction and Orientation also feed the Point descriptor list, and
        /// Scale Factor UOM has an id companion built with UnitIdIndicator.
        /// </summary>
        public const string TransducerPropertyDirection = "Direction";
        public const string TransducerPropertyOrientation = "Orientation";
        public const string TransducerPropertyScaleFactor = "Scale Factor";
        public const string TransducerPropertyScaleFactorUOM = "Scale Factor UOM";
        /// <summary>
        /// Mapped to the translated Scale Factor UOM name plus UnitIdIndicator, so it is set only
        /// after that name is set.
        /// </summary>
        public const string TransducerPropertyScaleFactorUOMId = "Scale Factor UOM ID";
        public const string TransducerPropertyName = "Transducer";
        private string transducerValueDirection;
        private string transducerValueOrientation;
        private string transducerValueScaleFactor;
        private string transducerValueScaleFactorUOM;
        private string transducerValueScaleFactorUOMId;
        private string transducerValueName;

        #endregion Transducer

        #region Phase Trigger

        /// <summary>
        /// The phase trigger's direction of rotation is translated from the same resource as the
        /// throw's direction of rotation. The two keys differ ("Direction Of Rotation" and
        /// "Direction Of Rotation Throw"), so both entries can coexist in the property map with
        /// equal values.
        /// </summary>
        public const string PhaseTriggerPropertyDirectionOfRotation = "Direction Of Rotation";
        /// <summary>
        /// Its field is assigned the translated measurement "Data" name rather than a resource of
        /// its own, so this key and the "Data" key map to the same text.
        /// </summary>
        public const string PhaseTriggerPropertyRunningSpeedRpm = "SimulatedRunningSpeed";
        private string phaseTriggerValueDirectionOfRotation;
        private string phaseTriggerValueRunningSpeedRpm;

        #endregion Phase Trigger

        #region Rack

        /// <summary>
        /// Rack keys. All nine appear both in the property map and in the Rack descriptor list,
        /// with the two sequence-number keys passed by the named isGettable argument.
        /// </summary>
        public const string RackPropertyStatus = "RackStatus";
        public const string RackPropertyPiServerName = "PI Server Name";
        public const string RackPropertySystemEventSequenceNumber = "System Event Sequence Number";
        public const string RackPropertyAlarmEventSequenceNumber = "Alarm Event Sequence Number";
        public const string RackPropertyRootPath = "Root Path";
        public const string RackPropertyRackVersion = "Rack Version";
        public const string RackPropertyRackConfig = "Rack Config";
        public const string RackPropertyRackTagConfig = "Rack Tag Config";
        public const string RackPropertyIPAddress = "IP Address";
        private string rackValueStatus;
        private string rackValuePiServerName;
        private string rackValueSystemEventSequenceNumber;
        private string rackValueAlarmEventSequenceNumber;
        private string rackValueRootPath;
        private string rackValueRackVersion;
        private string rackValueRackConfig;
        private string rackValueRackTagConfig;
        private string rackValueIpAddress;

        #endregion Rack

        #region Service

        /// <summary>
        /// Service keys. Only Heartbeat, Status and Version are in the Service descriptor list; the
        /// other three are reachable only through GetMappedPath.
        /// </summary>
        public const string ServicePropertyStatus = "ServiceStatus";
        public const string ServicePropertyHeartbeat = "Service Heartbeat";
        public const string ServicePropertyVersion = "Version";
        public const string ServicePropertyExtractorVersion = "ExtractorVersion";
        public const string ServicePropertyIPAddress = "IPAddress";
        public const string ServicePropertyRunAsAccount = "RunAsAccount";
        private string serviceValueStatus;
        private string serviceValueHeartbeat;
        private string serviceValueVersion;
        private string serviceValueExtractorVersion;
        private string serviceValueIpAddress;
        private string serviceValueRunAsAccount;

        #endregion Service

        #region Event

        /// <summary>
        /// Event keys. EventCategory has no field and is not entered in any table, so GetMappedPath
        /// returns it unchanged.
        /// </summary>
        public const string EventPropertyCategory = "EventCategory";
        public const string EventPropertyType = "EventType";
        public const string EventPropertySeverity = "EventSeverity";
        public const string EventPropertyDirection = "EventDirection";
        public const string EventPropertyExpression = "EventExpression";
        public const string EventPropertySourceId = "EventSourceId";
        public const string EventPropertyColor = "EventColor";
        public const string EventPropertyAssetPath = "Asset Path";
        /// <summary>
        /// Translated stateful-machine names, declared inside the Event region but filled and
        /// mapped like the others. The constants they pair with follow directly below.
        /// </summary>
        private string machinePropertyStateValue;
        private string machinePropertyRackName;
        private string machinePropertyStateName;
        private string machinePropertyStateColor;
        private string machinePropertyDataStatus;
        private string machinePropertyCurrentState;
        /// <summary>
        /// Stateful-machine keys. Each maps to a name translated from its own StatefulMachine
        /// resource. The two "All" keys that follow are not entered in any table.
        /// </summary>
        public const string MachinePropertyStateValue = "State Value";
        public const string MachinePropertyRackName = "Rack Name";
        public const string MachinePropertyStateName = "State Name";
        public const string MachinePropertyStateColor = "State Color";
        public const string MachinePropertyDataStatus = "State Data Status";
        public const string MachinePropertyCurrentState = "Current State";

        public const string MachinePropertyAllStateNames = "AllStateNames";
        public const string MachinePropertyAllStateColors = "AllStateColors";

        private string eventValueType;
        private string eventValueSeverity;
        private string eventValueDirection;
        private string eventValueExpression;
        private string eventValueSourceId;
        private string eventValueColor;
        private string eventValueAssetPath;

        #endregion Event

        #region ReferenceData

        /// <summary>
        /// Reference-data keys, each mapped to a translated name in the property map and not listed
        /// for any element type.
        /// </summary>
        public const string ReferencePropertyTimestamp = "Timestamp";
        public const string ReferencePropertyStartTime = "Time Range Start";
        public const string ReferencePropertyEndTime = "Time Range End";
        public const string ReferencePropertyFlags = "Flags";
        public const string ReferencePropertyAnnotation = "Annotation";
        public const string ReferencePropertyIsManual = "Is Manual";
        public const string ReferencePropertyManualValue = "Manual Value";

        private string referenceValueTimestamp;
        private string referenceValueStartTime;
        private string referenceValueEndTime;
        private string referenceValueFlags;
        private string referenceValueAnnotation;
        private string referenceValueIsManual;
        private string referenceValueManualValue;

        #endregion ReferenceData

        #region Hydro

        /// <summary>
        /// Hydro keys. They are only in the key-to-name map, since the element-type map has no
        /// hydro entry, so IsAssetTypeMapped cannot report a hydro type from this class.
        /// </summary>
        public const string HydroPropertyPoleCount = "Hydro Pole Count";
        public const string HydroPropertyLeadingPole = "Hydro Leading Pole";
        public const string HydroPropertyPoleCountDirection = "Hydro Pole Count Direction";
        public const string HydroPropertySensorGapDistance = "Hydro Sensor Gap Distance";
        public const string HydroPropertySensorGapVoltage = "Hydro Sensor Gap Voltage";
        public const string HydroPropertyInstalledSensorThickness = "Hydro Installed Sensor Thickness";
        public const string HydroPropertyHydroAssetChannelSensorCount = "Hydro Asset Channel Sensor Count";
        public const string HydroPropertySensorLowerTriggerLevel = "Hydro Sensor Lower Trigger Level";
        public const string HydroPropertySensorUpperTriggerLevel = "Hydro Sensor Upper Trigger Level";
        public const string HydroPropertyHistogramBinWidthVoltage = "Hydro Histogram Bin Width Voltage";
        public const string HydroPropertyPoleSamplePercentage = "Hydro Pole Sample Percentage";
        public const string HydroPropertyName = "Hydro Name";
        public const string HydroPropertyNumber = "Hydro Number";

        private string hydroValueSensorGapDistance;
        private string hydroValueSensorGapVoltage;
        private string hydroValueInstalledSensorThickness;
        private string hydroValueHydroAssetChannelSensorCount;
        private string hydroValuePoleCount;
        private string hydroValueLeadingPole;
        private string hydroValuePoleCountDirection;
        private string hydroValueSensorLowerTriggerLevel;
        private string hydroValueSensorUpperTriggerLevel;
        private string hydroValueHistogramBinWidthVoltage;
        private string hydroValuePoleSamplePercentage;
        private string hydroValueName;
        private string hydroValueNumber;

        #endregion Hydro
        // ReSharper restore InconsistentNaming
        #region RecipThrow

        public const string NameAndPathProperty = "NameAndPath";
        public const string UnitProperty = "Unit";
        public const string DisplayNameProperty = "DisplayName";
        public const string DisplayPathProperty = "DisplayPath";
        public const string IsActiveProperty = "IsActive";
        public const string TypeIdProperty = "TypeId";
        public const string SetpointsProperty = "Setpoints";
        public const string IndexProperty = "Index";
        public const string BearingTypeProperty = "Bearing Type";

        /// <summary>
        /// Throw unit-id keys. Each maps to one translated throw name plus UnitIdIndicator: length
        /// uses connecting rod length, pressure uses ambient pressure, weight uses crosshead and
        /// pin weight, and clearance uses piston clearance.
        /// </summary>
        public const string ThrowLengthUnitIdProperty = "ThrowLengthUnitIdProperty";
        public const string ThrowPressureUnitIdProperty = "ThrowPressureUnitIdProperty";
        public const string ThrowWeightUnitIdProperty = "ThrowWeightUnitIdProperty";
        public const string ThrowClearanceUnitIdProperty = "ThrowClearanceUnitIdProperty";

        public const string AmbientPressureProperty = "AmbientPressure";
        public const string AverageAngleProperty = "AverageAngle";
        public const string ConnectingRodLengthProperty = "ConnectingRodLength";
        public const string CrossheadAndPinWeightProperty = "CrossheadAndPinWeight";
        /// <summary>
        /// The key text differs from the phase trigger's key, which keeps the two entries apart in
        /// the property map even though their translated values are the same.
        /// </summary>
        public const string DirectionOfRotationProperty = "Direction Of Rotation Throw";
        public const string FirstCylinderProperty = "FirstCylinder";
        public const string FirstCylinderIdProperty = "FirstCylinderId";
        public const string FrameTypeProperty = "FrameTypeProperty";
        public const string PinToPistonLengthProperty = "PinToPistonLength";
        public const string PinToTransducerLengthProperty = "PinToTransducerLength";
        public const string PistonAndRodWeightProperty = "PistonAndRodWeight";
        public const string PistonAngleProperty = "PistonAngle";
        public const string PistonClearanceProperty = "PistonClearance";
        public const string RecipPartsMassProperty = "RecipPartsMass";
        public const string RodToTransducerLengthProperty = "RodToTransducerLength";
        public const string SecondCylinderProperty = "SecondCylinder";
        public const string SecondCylinderIdProperty = "SecondCylinderId";
        public const string StrokeProperty = "Stroke";
        public const string TriggleAngleProperty = "TriggleAngle";
        public const string UseCrossheadPinWeightTotalProperty = "UseCrossheadPinWeightTotal";

        /// <summary>
        /// Unit-id names for the throw, derived in SetPropertyValues after all throw names are set.
        /// Moving the derivation earlier would concatenate a null name, and C# treats that as
        /// empty, giving just ".UNIT_ID" with no error.
        /// </summary>
        private string throwLengthUnitIdValue;
        private string throwPressureUnitIdValue;
        private string throwWeightUnitIdValue;
        private string throwClearanceUnitIdValue;

        private string ambientPressureValue;
        private string averageAngleValue;
        private string connectingRodLengthValue;
        private string crossheadAndPinWeightValue;
        private string directionOfRotationValue;
        private string firstCylinderValue;
        private string firstCylinderIdValue;
        private string frameTypeValue;
        private string pinToPistonLengthValue;
        private string pinToTransducerLengthValue;
        private string pistonAndRodWeightValue;
        private string pistonAngleValue;
        private string pistonClearanceValue;
        private string recipPartsMassValue;
        private string rodToTransducerLengthValue;
        private string secondCylinderValue;
        private string secondCylinderIdValue;
        private string strokeValue;
        private string triggleAngleValue;
        private string useCrossheadPinWeightTotalValue;

        #endregion RecipThrow
        #region RecipCylinder

        /// <summary>
        /// Cylinder unit-id keys. Length derives from bore diameter, pressure from constant
        /// pressure, and temperature from average discharge temperature, each plus UnitIdIndicator.
        /// </summary>
        public const string CylinderLengthUnitIdProperty = "CylinderLengthUnitIdProperty";
        public const string CylinderPressureUnitIdProperty = "CylinderPressureUnitIdProperty";
        public const string CylinderTemperatureUnitIdProperty = "CylinderTemperatureUnitIdProperty";

        public const string AverageDischargeTempProperty = "AverageDischargeTempProperty";
        public const string AverageReferenceTempProperty = "AverageReferenceTempProperty";
        public const string AverageSuctionTempProperty = "AverageSuctionTempProperty";
        public const string BoreDiameterProperty = "BoreDiameterProperty";
        public const string ConstantPressureValueProperty = "ConstantPressureValueProperty";
        public const string CrankChannelProperty = "CrankChannelProperty";
        public const string CrankChannelIdProperty = "CrankChannelIdProperty";
        public const string CrankRodDiameterProperty = "CrankRodDiameterProperty";
        public const string HeadChannelProperty = "HeadChannelProperty";
        public const string HeadChannelIdProperty = "HeadChannelIdProperty";
        public const string HeadRodDiameterProperty = "HeadRodDiameterProperty";
        /// <summary>
        /// The key text has no "Property" suffix, unlike most neighbours. Callers must pass the
        /// exact constant, because lookups compare the key text ordinally.
        /// </summary>
        public const string HorizontalCalcCenterGapProperty = "HorizontalCalcCenterGap";
        public const string HorizontalChannelProperty = "HorizontalChannelProperty";
        public const string HorizontalChannelIdProperty = "HorizontalChannelIdProperty";
        public const string HorizontalOffsetTypeProperty = "HorizontalOffsetTypeProperty";
        public const string HorizontalSetupGapProperty = "HorizontalSetupGapProperty";
        /// <summary>
        /// Separate keys from the throw's pin-length keys. The translated values come from the same
        /// resources, so throw and cylinder entries map to equal names under different keys.
        /// </summary>
        public const string CylinderPinToPistonLengthProperty = "CylinderPinToPistonLengthProperty";
        public const string CylinderPinToTransducerLengthProperty = "CylinderPinToTransducerLengthProperty";
        public const string PistonBottomClearanceProperty = "PistonBottomClearanceProperty";
        public const string PistonMaterialProperty = "PistonMaterialProperty";
        public const string PistonTopClearanceProperty = "PistonTopClearanceProperty";
        public const string SetupCrankAngleProperty = "SetupCrankAngleProperty";
        public const string VerticalCalcCenterGapProperty = "VerticalCalcCenterGap";
        public const string VerticalChannelProperty = "VerticalChannelProperty";
        public const string VerticalChannelIdProperty = "VerticalChannelIdProperty";
        /// <summary>
        /// Lookups compare this text ordinally, casing included, so only the exact constant string
        /// finds the vertical offset type name.
        /// </summary>
        public const string VerticalOffsetTypeProperty = "VerticalOFfsetTypeProperty";
        public const string VerticalSetupGapProperty = "VerticalSetupGapProperty";
        public const string CylinderOrderProperty = "CylinderOrderProperty";
        public const string ClearanceProperty = "ClearanceProperty";
        public const string CylinderAlertProperty = "CylinderAlertProperty";
        public const string CylinderDangerProperty = "CylinderDangerProperty";
        public const string CrankIsentropicExponentProperty = "CrankIsentropicExponentProperty";
        public const string HeadIsentropicExponentProperty = "HeadIsentropicExponentProperty";


        /// <summary>
        /// Cylinder unit-id names, set after the cylinder names they are built from.
        /// </summary>
        private string cylinderLengthUnitIdValue;
        private string cylinderPressureUnitIdValue;
        private string cylinderTemperatureUnitIdValue;

        private string averageDischargeTempValue;
        private string averageReferenceTempValue;
        private string averageSuctionTempValue;
        private string boreDiameterValue;
        private string constantPressureValueValue;
        private string crankChannelValue;
        private string crankChannelIdValue;
        private string crankRodDiameterValue;
        private string headChannelValue;
        private string headChannelIdValue;
        private string headRodDiameterValue;
        private string horizontalCalcCenterGapValue;
        private string horizontalChannelValue;
        private string horizontalChannelIdValue;
        private string horizontalOffsetTypeValue;
        private string horizontalSetupGapValue;
        private string cylinderPinToPistonLengthValue;
        private string cylinderPinToTransducerLengthValue;
        private string pistonBottomClearanceValue;
        private string pistonMaterialValue;
        private string pistonTopClearanceValue;
        private string setupCrankAngleValue;
        private string verticalCalcCenterGapValue;
        private string verticalChannelValue;
        private string verticalChannelIdValue;
        private string verticalOffsetTypeValue;
        private string verticalSetupGapValue;
        private string cylinderOrderValue;
        private string clearanceValue;
        private string cylinderAlertValue;
        private string cylinderDangerValue;
        private string crankIsentropicExponentValue;
        private string headIsentropicExponentValue;

        #endregion RecipCylinder

        /// <summary>
        /// Capability keys for spectral bands. The filter key has the same text as the recip scalar
        /// filter key further down, so the two constants are interchangeable wherever only the
        /// string is compared.
        /// </summary>
        public const string SpectralBandCapabilitiesProperty = "Spectral Band Enabled";
        public const string SpectralBandCapabilitiesFilterProperty = "Filter";

        #region Bandpass
        /// <summary>
        /// Bandpass keys. All of them except the waveform and frequency-unit keys also appear in
        /// the Point descriptor list.
        /// </summary>
        public const string BandpassWaveformProperty = "BandpassWaveformProperty";
        public const string SpectralBandProperty = "SpectralBandProperty";
        public const string BpHighFrequencyProperty = "BpHighFrequencyProperty";
        public const string BpLowFrequencyProperty = "BpLowFrequencyProperty";
        public const string BpIsIntegratedProperty = "BpIsIntegratedProperty";
        public const string BpFrequencyUnitProperty = "BpFrequencyUnitProperty";
        public const string BpSubunitProperty = "BpSubunitProperty";
        public const string BpWaveformTypeProperty = "BpWaveformTypeProperty";
        private string bandpassWaveformValue;
        private string spectralBand;
        private string bpHighFrequency;
        private string bpLowFrequency;
        private string bpIsIntegrated;
        private string bpFrequencyUnit;
        private string bpSubunit;
        private string bpWaveformType;
        #endregion Bandpass

        /// <summary>
        /// Capability keys for recip calculations. They are not entered in any table here.
        /// </summary>
        public const string RecipScalarCapabilitiesProperty = "Recip Calculation Enabled";
        public const string RecipScalarCapabilitiesFilterProperty = "Filter";

        #region RecipScalar
        /// <summary>
        /// Recip scalar keys, mapped in the property map and listed for the Point type.
        /// </summary>
        public const string RecipScalarNameProperty = "RecipScalarNameProperty";
        public const string RecipScalarTypeProperty = "RecipScalarTypeProperty";
        private string recipScalarName;
        private string recipScalarType;
        #endregion

        #region BookmarkFields
        /// <summary>
        /// Bookmark keys, present only in the key-to-name map.
        /// </summary>
        public const string BookmarkAssociatedElementProperty = "BookmarkAssociatedElement";
        public const string BookmarkNameProperty = "BookmarkName";
        public const string BookmarkDataProperty = "BookmarkData";
        public const string BookmarkUrlProperty = "BookmarkUrl";
        private string bookmarkAssociatedElementValue;
        private string bookmarkNameValue;
        private string bookmarkDataValue;
        private string bookmarkUrlValue;
        #endregion BookmarkFields

        #region AlarmDisplayFields

        /// <summary>
        /// Display link and quick view are the only attributes listed for the Node element type,
        /// and both are also in the key-to-name map.
        /// </summary>
        public const string DisplayLinkProperty = "Display Link";
        public const string QuickViewProperty = "Quick View";
        private string displayLink;
        private string quickView;
        #endregion AlarmDisplayFields

        /// <summary>
        /// Lookup key of the property map: a property key plus a version number. Both must match
        /// for a hit, so the same property under two versions would be two separate entries. Being
        /// a readonly struct, it can be passed by in reference without defensive copies.
        /// </summary>
        private readonly struct QueryFields : IEquatable<QueryFields>
        {
            public readonly string Property;
            private readonly int version;

            /// <summary>
            /// Does not check the property for null. GetHashCode would then throw on first use,
            /// which is why GetMappedPath tests for null or empty before constructing one.
            /// </summary>
            public QueryFields(string property, int version)
            {
                Property = property;
                this.version = version;
            }

            /// <summary>
            /// Mixes the string hash with the version. With version 0 the XOR changes nothing, so
            /// the hash is the string hash times 397. If that product were 794, version 1 would
            /// give 795. In the default unchecked context the multiplication wraps on overflow
            /// instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                return (Property.GetHashCode() * 397) ^ version;
            }

            /// <summary>
            /// String equality here is the ordinal, case-sensitive == operator, so "data" and
            /// "Data" are different keys. The version must also be equal.
            /// </summary>
            public bool Equals(QueryFields other)
            {
                return Property == other.Property && version == other.version;
            }

            /// <summary>
            /// Boxed comparisons succeed only against another QueryFields; any other type, or null,
            /// gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is QueryFields other)
                {
                    return Equals(other);
                }
                return false;
            }

            /// <summary>
            /// Both operators delegate to Equals, so they follow the same ordinal, version-aware
            /// rule as dictionary lookups.
            /// </summary>
            public static bool operator ==(QueryFields left, QueryFields right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(QueryFields left, QueryFields right)
            {
                return !left.Equals(right);
            }
        }

        /// <summary>
        /// Dictionary that refuses empty values and refuses conflicting re-adds. The Add calls in
        /// InitializePropertyMap resolve to the method below rather than the base Dictionary.Add,
        /// because C# prefers an applicable method declared on the more derived type.
        /// </summary>
        private class AttributeKeyDictionary : Dictionary<QueryFields, string>
        {
            /// <summary>
            /// Adds or confirms one entry. Re-adding a key with the same value is accepted, a
            /// different value throws, and a value that IsNullOrEmpty flags throws. The exception
            /// messages name the key so a failed translation can be traced.
            /// </summary>
            public void Add(in QueryFields key, string value)
            {
                if (value.IsNullOrEmpty())
                {
                    throw new Exception("Value should not be empty for key: " + key.Property);
                }

                // Duplicate keys with equal values pass this test. For example, adding ("X", 0)
                // with "X1" twice leaves one entry, while a second add with "X2" throws and
                // reports both values.
                if (TryGetValue(key, out var foundValue) && foundValue != value)
                {
                    throw new Exception("Same key provided, but different values.  Key: " + key.Property + " Value 1: " + this[key] + " Value 2: " + value);
                }

                // The indexer is used rather than base Add so that an identical re-add replaces
                // silently instead of raising the duplicate-key error that Dictionary.Add would
                // raise.
                this[key] = value;
            }
        }

        /// <summary>
        /// Element type to descriptor list. The initializer gives an empty table, which
        /// InitializeAssetPropertyMap then replaces with a filled one.
        /// </summary>
        private Dictionary<NormevexAFElementType, IList<QueryValue>> attributeElementTypeMap = new Dictionary<NormevexAFElementType, IList<QueryValue>>();
        /// <summary>
        /// Key-to-translated-name table behind GetMappedPath. It is rebuilt in
        /// InitializePropertyMap, and every entry there is made with version 0.
        /// </summary>
        private PropertyMap.AttributeKeyDictionary propertyMap = new PropertyMap.AttributeKeyDictionary();
        /// <summary>
        /// Translated enumeration template names to full type names, read by GetMappedEnumeration.
        /// It is filled only in SetEnumerationMap.
        /// </summary>
        private readonly Dictionary<string, string> enumerationToSetpointEnumerationMap = new Dictionary<string, string>();

        /// <summary>
        /// Builds all tables for one culture. SetPropertyValues must come first, because both map
        /// builders read the fields it fills. InitializePropertyMap rethrows on failure, so a bad
        /// translation stops construction. InitializeAssetPropertyMap only logs, so construction
        /// can finish with part of the element-type map.
        /// </summary>
        public PropertyMap(CultureInfo cultureInfo)
        {
            this.CultureInfo = cultureInfo;
            this.SetPropertyValues(cultureInfo);
            this.SetEnumerationMap(cultureInfo);
            this.InitializePropertyMap();
            this.InitializeAssetPropertyMap();
        }

        /// <summary>
        /// Culture that every table was translated with. It is fixed at construction; a different
        /// culture needs a new instance.
        /// </summary>
        public CultureInfo CultureInfo { get; }

        /// <summary>
        /// Maps each translated enumeration template name to a type name. Both the TemplateName and
        /// SetpointTemplateName resource families are registered, so a name from either family
        /// resolves. The indexer overwrites, so if two resources translate to the same text, the
        /// later line wins.
        /// </summary>
        private void SetEnumerationMap(CultureInfo culture)
        {
            // A null translation would make the Dictionary indexer throw ArgumentNullException,
            // and nothing in this method catches it.
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_SetpointMethod", culture)] = "Normevex.Core.Domain.SetpointMethod";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_OrientationDirection", culture)] = "Normevex.Core.Domain.OrientationDirection";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_DirectionOfRotation", culture)] = "Normevex.Core.Domain.DirectionOfRotation";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_EventDirection", culture)] = "Normevex.Core.Domain.Direction";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_EventSeverity", culture)] = "Normevex.Core.Domain.EventSeverity";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_EventType", culture)] = "Normevex.Core.Domain.EventType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_SubUnit", culture)] = "Normevex.Core.Domain.SubUnits";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_RecipThrowFrameType", culture)] = "Normevex.Core.Domain.RecipThrowFrameType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_RecipOffsetType", culture)] = "Normevex.Core.Domain.RecipOffsetType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_RecipPistonMaterialType", culture)] = "Normevex.Core.Domain.RecipPistonMaterialType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("TemplateName_Enumeration_ShaftReferenceLocation", culture)] = "Normevex.Core.Domain.ShaftReferenceLocation";
            // Second family of resource keys, mostly mapping to the same type names as the first.
            // PoleCountDirection and RecipScalarType are registered only in this family.
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_SetpointMethod", culture)] = "Normevex.Core.Domain.SetpointMethod";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_OrientationDirection", culture)] = "Normevex.Core.Domain.OrientationDirection";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_DirectionOfRotation", culture)] = "Normevex.Core.Domain.DirectionOfRotation";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_EventDirection", culture)] = "Normevex.Core.Domain.Direction";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_EventSeverity", culture)] = "Normevex.Core.Domain.EventSeverity";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_EventType", culture)] = "Normevex.Core.Domain.EventType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_SubUnit", culture)] = "Normevex.Core.Domain.SubUnits";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_RecipThrowFrameType", culture)] = "Normevex.Core.Domain.RecipThrowFrameType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_RecipOffsetType", culture)] = "Normevex.Core.Domain.RecipOffsetType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_RecipPistonMaterialType", culture)] = "Normevex.Core.Domain.RecipPistonMaterialType";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_ShaftReferenceLocation", culture)] = "Normevex.Core.Domain.ShaftReferenceLocation";
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_PoleCountDirection", culture)] = "Normevex.Core.Domain.PoleCountDirectionType";
            // This type name sits under a different namespace root from the others.
            // GetMappedEnumeration searches only the assembly of Record, so it resolves only if
            // the type lives in that assembly.
            this.enumerationToSetpointEnumerationMap[StringExtensions.Translate("SetpointTemplateName_Enumeration_RecipScalarType", culture)] = "Normevex.CoreDisplay.DataConverters.RecipScalarType";
        }

        /// <summary>
        /// Returns the enumeration type registered for a translated template name, or null. A name
        /// that is not in the table gives null without logging. A null name makes TryGetValue throw
        /// ArgumentNullException before the try block.
        /// </summary>
        public Type GetMappedEnumeration(string enumSetName)
        {
            Type e = null;
            if (this.enumerationToSetpointEnumerationMap.TryGetValue(enumSetName, out var eName))
            {
                // Assembly.GetType with a single string returns null when the type is not found,
                // so a missing type gives null without logging. The catch covers only exceptions
                // thrown during the lookup.
                try
                {
                    // ReSharper disable once AssignNullToNotNullAttribute
                    e = typeof(Record).Assembly.GetType(eName);
                }
                catch (Exception x)
                {
                    // The failure is logged and swallowed, so callers see the same null as for an
                    // unmapped name.
                    x.Log("Failed to get mapped enumeration: " + enumSetName);
                }
            }
            // Null means either no mapping or no loadable type; callers cannot tell which.
            return e;
        }

        /// <summary>
        /// Fills every translated name field for the culture. Order within the method matters only
        /// for derived names: each one concatenates a base field with ElementIdIndicator or
        /// UnitIdIndicator, so its base must be assigned earlier in this method.
        /// </summary>
        private void SetPropertyValues(CultureInfo culture)
        {
            // Extension-call form of Translate, with the constant itself as the resource key.
            this.baseElementValueConfiguredName = BaseElementPropertyConfiguredName.Translate(culture);
            // Hydro names come from resource keys that differ from the constants' text, so the
            // pairing exists only in these assignments.
            this.hydroValueSensorGapDistance = StringExtensions.Translate("TemplateName_Attribute_SensorGapDistance", culture);
            this.hydroValueSensorGapVoltage = StringExtensions.Translate("TemplateName_Attribute_SensorGapVoltage", culture);
            this.hydroValueInstalledSensorThickness = StringExtensions.Translate("TemplateName_Attribute_InstalledSensorThickness", culture);
            this.hydroValueHydroAssetChannelSensorCount = StringExtensions.Translate("TemplateName_Attribute_SensorCount", culture);
            this.hydroValuePoleCount = StringExtensions.Translate("TemplateName_Attribute_Poles", culture);
            this.hydroValueLeadingPole = StringExtensions.Translate("TemplateName_Attribute_LeadingPole", culture);
            this.hydroValuePoleCountDirection = StringExtensions.Translate("TemplateName_Attribute_PoleCountDirection", culture);
            this.hydroValueSensorLowerTriggerLevel = StringExtensions.Translate("TemplateName_Attribute_LowerOKLimit", culture);
            this.hydroValueSensorUpperTriggerLevel = StringExtensions.Translate("TemplateName_Attribute_UpperOKLimit", culture);
            this.hydroValueHistogramBinWidthVoltage = StringExtensions.Translate("TemplateName_Attribute_HistogramBinWidthVoltage", culture);
            this.hydroValuePoleSamplePercentage = StringExtensions.Translate("TemplateName_Attribute_PoleSamplePercentage", culture);
            this.hydroValueName = StringExtensions.Translate("TemplateName_Attribute_HydroName", culture);
            this.hydroValueNumber = StringExtensions.Translate("TemplateName_Attribute_HydroNumber", culture);

            // Bearing names. The two Id values below depend on First and Second being set on the
            // preceding lines.
            this.bearingValueX = StringExtensions.Translate("Gen_X1", culture);
            this.bearingValueY = StringExtensions.Translate("Gen_Y", culture);
            this.bearingValueFirst = StringExtensions.Translate("TemplateName_Attribute_Bearing_First", culture);
            this.bearingValueSecond = StringExtensions.Translate("TemplateName_Attribute_Bearing_Second", culture);
            // A translated First name "A" gives "A.ID" here. If this line ran before the First
            // assignment, concatenating with null would give ".ID".
            this.bearingValueFirstId = this.bearingValueFirst + ElementIdIndicator;
            this.bearingValueSecondId = this.bearingValueSecond + ElementIdIndicator;
            this.bearingValueHorizontalClearance = StringExtensions.Translate("TemplateName_Attribute_Bearing_HorizontalClearance", culture);
            this.bearingValueVerticalClearance = StringExtensions.Translate("TemplateName_Attribute_Bearing_VerticalClearance", culture);
            this.bearingValueMachineOrientation = StringExtensions.Translate("TemplateName_Attribute_MachineOrientation", culture);
            this.bearingValueShaftReferenceLocation = StringExtensions.Translate("TemplateName_Attribute_Bearing_ShaftReferenceLocation", culture);
            // Only the horizontal clearance feeds the clearance unit id, so it must stay after the
            // horizontal clearance assignment.
            this.bearingClearanceUnitIdValue = this.bearingValueHorizontalClearance + UnitIdIndicator;

            // The measurement value name set here is reused twice below: for the unit id and as
            // the phase trigger running-speed value.
            this.measurementValueDataValue = StringExtensions.Translate("TemplateName_Attribute_Measurement_Value", culture);
            this.measurementValueDataStatus = StringExtensions.Translate("TemplateName_Attribute_Measurement_Status", culture);
            // A translated "Data" name "Value" would yield "Value.UNIT_ID" as the measurement unit
            // id.
            this.measurementValueUnitId = this.measurementValueDataValue + UnitIdIndicator;
            this.measurementValueScaledData = StringExtensions.Translate("TemplateName_Attribute_Measurement_ScaledData", culture);
            this.measurementValueIsPrimary = StringExtensions.Translate("TemplateName_Attribute_Measurement_IsPrimary", culture);
            this.measurementValueSubUnit = StringExtensions.Translate("TemplateName_Attribute_Measurement_SubUnit", culture);
            // Same resource key as the subunit line above, so both fields receive the same
            // translation.
            this.measurementValueSubUnitId = StringExtensions.Translate("TemplateName_Attribute_Measurement_SubUnit", culture);
            this.measurementValueType = StringExtensions.Translate("TemplateName_Attribute_Measurement_Type", culture);
            this.measurementValueTypeId = StringExtensions.Translate("TemplateName_Attribute_Measurement_TypeId", culture);
            this.measurementValueIndex = StringExtensions.Translate("TemplateName_Attribute_Measurement_Index", culture);
            this.measurementValueNx = StringExtensions.Translate("TemplateName_Attribute_Measurement_N", culture);
            this.measurementValueSetpointAlert = StringExtensions.Translate("TemplateName_Attribute_Measurement_Alert", culture);
            this.measurementValueSetpointDanger = StringExtensions.Translate("TemplateName_Attribute_Measurement_Danger", culture);
            this.measurementValueSetpointOver = StringExtensions.Translate("TemplateName_Attribute_Measurement_Over", culture);
            this.measurementValueSetpointUnder = StringExtensions.Translate("TemplateName_Attribute_Measurement_Under", culture);
            this.measurementValueMinor = StringExtensions.Translate("TemplateName_Attribute_Measurement_Minor_Over", culture);
            this.measurementValueCritical = StringExtensions.Translate("TemplateName_Attribute_Measurement_Critical_Over", culture);
            this.measurementValueEnableSoftwareAlarms = StringExtensions.Translate("TemplateName_Attribute_Measurement_Enable_Software_Alarms", culture);
            this.measurementValueSetpointAlertOver = StringExtensions.Translate("TemplateName_Attribute_Measurement_AlertOver", culture);
            this.measurementValueSetpointAlertUnder = StringExtensions.Translate("TemplateName_Attribute_Measurement_AlertUnder", culture);
            this.measurementValueSetpointDangerOver = StringExtensions.Translate("TemplateName_Attribute_Measurement_DangerOver", culture);
            this.measurementValueSetpointDangerUnder = StringExtensions.Translate("TemplateName_Attribute_Measurement_DangerUnder", culture);
            this.measurementValueSetpointDangerMethod = StringExtensions.Translate("TemplateName_Attribute_Measurement_DangerMethod", culture);
            this.measurementValueSetpointAlertMethod = StringExtensions.Translate("TemplateName_Attribute_Measurement_AlertMethod", culture);
            this.measurementValueFullScaleMin = StringExtensions.Translate("TemplateName_Attribute_Measurement_Minimum", culture);
            this.measurementValueFullScaleMax = StringExtensions.Translate("TemplateName_Attribute_Measurement_Maximum", culture);
            this.measurementValueSpeedReference = StringExtensions.Translate("TemplateName_Attribute_Measurement_SpeedReference", culture);
            // Derived from the speed reference name on the line before, with ElementIdIndicator
            // appended.
            this.measurementValueSpeedReferenceId = this.measurementValueSpeedReference + ElementIdIndicator;
            this.measurementValueSlowrollData = StringExtensions.Translate("TemplateName_Attribute_Measurement_SlowrollValue", culture);
            this.measurementValueScaleId = StringExtensions.Translate("TemplateName_Attribute_Measurement_ScaleId", culture);
            this.measurementValuePhaseMeasurement = StringExtensions.Translate("TemplateName_Attribute_Measurement_PhaseMeasurement", culture);
            this.measurementValueMachineState = StringExtensions.Translate("TemplateName_Attribute_Measurement_State", culture);
            // These four take the untranslated constants, so their mapped names are the same in
            // every culture.
            this.measurementValueStateDefinitionsAlertOver = MeasurementPropertyStateDefinitionsAlertOver;
            this.   measurementValueStateDefinitionsAlertUnder = MeasurementPropertyStateDefinitionsAlertUnder;
            this.measurementValueStateDefinitionsDangerOver = MeasurementPropertyStateDefinitionsDangerOver;
            this.measurementValueStateDefinitionsDangerUnder = MeasurementPropertyStateDefinitionsDangerUnder; 

            // Waveform names, each from its own resource key.
            this.waveformValueDataRate = StringExtensions.Translate("TemplateName_Attribute_Waveform_DataRate", culture);
            this.waveformValueDataLength = StringExtensions.Translate("TemplateName_Attribute_Waveform_DataLength", culture);
            this.waveformValueIsSync = StringExtensions.Translate("TemplateName_Attribute_Waveform_IsSyncronous", culture);
            this.waveformValueIsDcCoupled = StringExtensions.Translate("TemplateName_Attribute_Waveform_IsDcCoupled", culture);
            this.waveformValueDataIness = StringExtensions.Translate("TemplateName_Attribute_Waveform_Interestingness", culture);
            this.waveformValueChangeThreshold = StringExtensions.Translate("TemplateName_Attribute_Waveform_ChangeThreshold", culture);
            this.waveformValueMinimumCollectionRate = StringExtensions.Translate("TemplateName_Attribute_Waveform_MinimumCollectionRate", culture);

            // The rack name must precede the rack id that is derived from it on the next line.
            this.channelValueRack = StringExtensions.Translate("TemplateName_Attribute_Channel_Rack", culture);
            this.channelValueRackId = this.channelValueRack + ElementIdIndicator;
            this.channelValueNumber = StringExtensions.Translate("TemplateName_Attribute_Channel_Number", culture);
            // The DirectStatus resource fills the field for the "Status" key, while the Status
            // resource fills the one for "ChannelStatus".
            this.channelValueStatus = StringExtensions.Translate("TemplateName_Attribute_Channel_DirectStatus", culture);
            this.channelValueMaskedStatus = StringExtensions.Translate("TemplateName_Attribute_Channel_Status", culture);

            this.channelValueStatusMask = StringExtensions.Translate("TemplateName_Attribute_Channel_StatusMask", culture);
            this.channelValueSlotNumber = StringExtensions.Translate("TemplateName_Attribute_Channel_SlotNumber", culture);
            this.channelValueSlotName = StringExtensions.Translate("TemplateName_Attribute_Channel_SlotName", culture);
            this.channelValueType = StringExtensions.Translate("TemplateName_Attribute_Channel_Type", culture);
            this.channelValueScaledZeroPosition = StringExtensions.Translate("TemplateName_Attribute_Channel_ScaledZeroPosition", culture);
            this.channelValueZeroPosition = StringExtensions.Translate("TemplateName_Attribute_Channel_ZeroPosition", culture);
            this.channelValueSampleRate = StringExtensions.Translate("TemplateName_Attribute_Channel_SampleRate", culture);
            // Speed comes from a general resource key rather than a channel-specific one.
            this.channelValueSpeed = StringExtensions.Translate("Gen_Speed", culture);
            // These five channel names use the constant itself as the resource key.
            this.channelValueMachineOrder = ChannelPropertyMachineOrder.Translate(culture);
            this.channelValueName = ChannelPropertyName.Translate(culture);
            this.channelValueDescription = ChannelPropertyDescription.Translate(culture);
            this.channelValueLowTriggerSpeed = ChannelPropertyLowTriggerSpeed.Translate(culture);
            this.channelValueHighTriggerSpeed = ChannelPropertyHighTriggerSpeed.Translate(culture);
            this.channelValueMachineId = StringExtensions.Translate("TemplateName_Attribute_Channel_MachineId", culture);
            this.channelValueDeviceType = StringExtensions.Translate("TemplateName_Attribute_Channel_DeviceType", culture);
            this.channelValueRecipReference = StringExtensions.Translate("TemplateName_Attribute_Channel_RecipReference", culture);
            // Depends on the recip reference name set on the line before.
            this.channelValueRecipReferenceId = this.channelValueRecipReference + ElementIdIndicator;

            this.diagramValueAggregateStatus = StringExtensions.Translate("TemplateName_Attribute_Diagram_AggregateStatus", culture);

            this.transducerValueDirection = StringExtensions.Translate("TemplateName_Attribute_Channel_Direction", culture);
            this.transducerValueOrientation = StringExtensions.Translate("TemplateName_Attribute_Channel_Orientation", culture);
            this.transducerValueScaleFactor = StringExtensions.Translate("TemplateName_Attribute_Channel_ScaleFactor", culture);
            this.transducerValueScaleFactorUOM = StringExtensions.Translate("TemplateName_Attribute_Channel_ScaleFactorUom", culture);
            // Depends on the scale factor UOM name set on the line before.
            this.transducerValueScaleFactorUOMId = this.transducerValueScaleFactorUOM + UnitIdIndicator;
            this.transducerValueName = StringExtensions.Translate("TemplateName_Attribute_Channel_Transducer", culture);

            this.phaseTriggerValueDirectionOfRotation = StringExtensions.Translate("TemplateName_Attribute_Channel_DirectionOfRotation", culture);
            // Copies the measurement value name, so the running-speed key maps to the same text as
            // "Data". It must stay after the measurement assignment.
            this.phaseTriggerValueRunningSpeedRpm = this.measurementValueDataValue;

            // Rack names from rack-specific resources.
            this.rackValueStatus = StringExtensions.Translate("TemplateName_Attribute_Rack_Status", culture);
            this.rackValuePiServerName = StringExtensions.Translate("TemplateName_Attribute_Rack_PiServerName", culture);
            this.rackValueSystemEventSequenceNumber = StringExtensions.Translate("TemplateName_Attribute_Rack_SystemEventSequenceNumber", culture);
            this.rackValueAlarmEventSequenceNumber = StringExtensions.Translate("TemplateName_Attribute_Rack_AlarmEventSequenceNumber", culture);
            this.rackValueRootPath = StringExtensions.Translate("TemplateName_Attribute_Rack_RootPath", culture);
            this.rackValueRackVersion = StringExtensions.Translate("TemplateName_Attribute_Rack_Version", culture);
            this.rackValueRackConfig = StringExtensions.Translate("TemplateName_Attribute_Rack_Config", culture);
            this.rackValueRackTagConfig = StringExtensions.Translate("TemplateName_Attribute_Rack_TagConfig", culture);
            this.rackValueIpAddress = StringExtensions.Translate("TemplateName_Attribute_Rack_IPAddress", culture);

            // Service names from service-specific resources.
            this.serviceValueStatus = StringExtensions.Translate("TemplateName_Attribute_Service_Status", culture);
            this.serviceValueHeartbeat = StringExtensions.Translate("TemplateName_Attribute_Service_Heartbeat", culture);
            this.serviceValueVersion = StringExtensions.Translate("TemplateName_Attribute_Service_Version", culture);
            this.serviceValueExtractorVersion = StringExtensions.Translate("TemplateName_Attribute_Service_ExtractorVersion", culture);
            this.serviceValueIpAddress = StringExtensions.Translate("TemplateName_Attribute_Service_IPAdress", culture);
            this.serviceValueRunAsAccount = StringExtensions.Translate("TemplateName_Attribute_Service_RunAsAccount", culture);

            // Event names. The asset path comes from a general resource key.
            this.eventValueType = StringExtensions.Translate("TemplateName_Attribute_Event_Type", culture);
            this.eventValueSeverity = StringExtensions.Translate("TemplateName_Attribute_Event_Severity", culture);
            this.eventValueDirection = StringExtensions.Translate("TemplateName_Attribute_Event_Direction", culture);
            this.eventValueExpression = StringExtensions.Translate("TemplateName_Attribute_Event_Expression", culture);
            this.eventValueColor = StringExtensions.Translate("TemplateName_Attribute_Event_EventColor", culture);
            this.eventValueSourceId = StringExtensions.Translate("TemplateName_Attribute_Event_SourceId", culture);
            this.eventValueAssetPath = StringExtensions.Translate("Gen_AssetPath", culture);

            // Reference-data names.
            this.referenceValueTimestamp = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_Timestamp", culture);
            this.referenceValueStartTime = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_TimeRangeStart", culture);
            this.referenceValueEndTime = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_TimeRangeEnd", culture);
            this.referenceValueFlags = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_Flags", culture);
            this.referenceValueAnnotation = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_Annotation", culture);
            this.referenceValueIsManual = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_IsManual", culture);
            this.referenceValueManualValue = StringExtensions.Translate("TemplateName_Attribute_ReferenceData_ManualValue", culture);

            // Throw names. Their unit-id derivations are grouped after the whole block so that
            // every source is already set.
            this.ambientPressureValue = StringExtensions.Translate("TemplateName_Attribute_AmbientPressure", culture);
            this.averageAngleValue = StringExtensions.Translate("TemplateName_Attribute_AverageAngle", culture);
            this.connectingRodLengthValue = StringExtensions.Translate("TemplateName_Attribute_ConnectingRodLength", culture);
            this.crossheadAndPinWeightValue = StringExtensions.Translate("TemplateName_Attribute_CrossheadAndPinWeightValue", culture);
            // Same resource as the phase trigger direction of rotation, so both fields hold equal
            // text.
            this.directionOfRotationValue = StringExtensions.Translate("TemplateName_Attribute_Channel_DirectionOfRotation", culture);
            this.firstCylinderValue = StringExtensions.Translate("TemplateName_Attribute_FirstCylinder", culture);
            this.firstCylinderIdValue = this.firstCylinderValue + ElementIdIndicator;
            this.frameTypeValue = StringExtensions.Translate("TemplateName_Attribute_FrameType", culture);
            this.pinToPistonLengthValue = StringExtensions.Translate("TemplateName_Attribute_PinToPistonLength", culture);
            this.pinToTransducerLengthValue = StringExtensions.Translate("TemplateName_Attribute_PinToTransducerLength", culture);
            this.pistonAndRodWeightValue = StringExtensions.Translate("TemplateName_Attribute_PistonAndRodWeight", culture);
            this.pistonAngleValue = StringExtensions.Translate("TemplateName_Attribute_PistonAngle", culture);
            this.pistonClearanceValue = StringExtensions.Translate("TemplateName_Attribute_PistonClearance", culture);
            this.recipPartsMassValue = StringExtensions.Translate("TemplateName_Attribute_RecipPartsMass", culture);
            this.rodToTransducerLengthValue = StringExtensions.Translate("TemplateName_Attribute_RodToTransducerLength", culture);
            this.secondCylinderValue = StringExtensions.Translate("TemplateName_Attribute_SecondCylinder", culture);
            this.secondCylinderIdValue = this.secondCylinderValue + ElementIdIndicator;
            this.strokeValue = StringExtensions.Translate("TemplateName_Attribute_Stroke", culture);
            this.triggleAngleValue = StringExtensions.Translate("TemplateName_Attribute_TriggerAngle", culture);
            this.useCrossheadPinWeightTotalValue = StringExtensions.Translate("TemplateName_Attribute_UseCrossheadPinWeightTotal", culture);

            // Each throw unit id depends on one throw name assigned above; reordering these before
            // the block would silently yield bare suffixes.
            this.throwLengthUnitIdValue = this.connectingRodLengthValue + UnitIdIndicator;
            this.throwPressureUnitIdValue = this.ambientPressureValue + UnitIdIndicator;
            this.throwWeightUnitIdValue = this.crossheadAndPinWeightValue + UnitIdIndicator;
            this.throwClearanceUnitIdValue = this.pistonClearanceValue + UnitIdIndicator;

            // Cylinder names. Crank, head, horizontal and vertical channel ids are each derived
            // right after their channel name.
            this.averageDischargeTempValue = StringExtensions.Translate("TemplateName_Attribute_AverageDischargeTemp", culture);
            this.averageReferenceTempValue = StringExtensions.Translate("TemplateName_Attribute_AverageReferenceTemp", culture);
            this.averageSuctionTempValue = StringExtensions.Translate("TemplateName_Attribute_AverageSuctionTemp", culture);
            this.boreDiameterValue = StringExtensions.Translate("TemplateName_Attribute_BoreDiameter", culture);
            this.constantPressureValueValue = StringExtensions.Translate("TemplateName_Attribute_ConstantPressure", culture);
            this.crankChannelValue = StringExtensions.Translate("TemplateName_Attribute_CrankChannel", culture);
            this.crankChannelIdValue = this.crankChannelValue + ElementIdIndicator;
            this.crankRodDiameterValue = StringExtensions.Translate("TemplateName_Attribute_CrankRodDiameter", culture);
            this.headChannelValue = StringExtensions.Translate("TemplateName_Attribute_HeadChannel", culture);
            this.headChannelIdValue = this.headChannelValue + ElementIdIndicator;
            this.headRodDiameterValue = StringExtensions.Translate("TemplateName_Attribute_HeadRodDiameter", culture);
            this.horizontalCalcCenterGapValue = StringExtensions.Translate("TemplateName_Attribute_HorizontalCalcCenterGap", culture);
            this.horizontalChannelValue = StringExtensions.Translate("TemplateName_Attribute_HorizontalChannel", culture);
            this.horizontalChannelIdValue = this.horizontalChannelValue + ElementIdIndicator;
            this.horizontalOffsetTypeValue = StringExtensions.Translate("TemplateName_Attribute_HorizontalOffsetType", culture);
            this.horizontalSetupGapValue = StringExtensions.Translate("TemplateName_Attribute_HorizontalSetupGap", culture);
            // The cylinder pin lengths reuse the throw pin-length resources, so cylinder and throw
            // entries carry equal text under separate keys.
            this.cylinderPinToPistonLengthValue = StringExtensions.Translate("TemplateName_Attribute_PinToPistonLength", culture);
            this.cylinderPinToTransducerLengthValue = StringExtensions.Translate("TemplateName_Attribute_PinToTransducerLength", culture);
            this.pistonBottomClearanceValue = StringExtensions.Translate("TemplateName_Attribute_PistonBottomClearance", culture);
            this.pistonMaterialValue = StringExtensions.Translate("TemplateName_Attribute_PistonMaterial", culture);
            this.pistonTopClearanceValue = StringExtensions.Translate("TemplateName_Attribute_PistonTopClearance", culture);
            this.setupCrankAngleValue = StringExtensions.Translate("TemplateName_Attribute_SetupCrankAngle", culture);
            this.verticalCalcCenterGapValue = StringExtensions.Translate("TemplateName_Attribute_VerticalCalcCenterGap", culture);
            this.verticalChannelValue = StringExtensions.Translate("TemplateName_Attribute_VerticalChannel", culture);
            this.verticalChannelIdValue = this.verticalChannelValue + ElementIdIndicator;
            this.verticalOffsetTypeValue = StringExtensions.Translate("TemplateName_Attribute_VerticalOffsetType", culture);
            this.verticalSetupGapValue = StringExtensions.Translate("TemplateName_Attribute_VerticalSetupGap", culture);
            this.cylinderOrderValue = StringExtensions.Translate("TemplateName_Attribute_CylinderOrder", culture);
            this.clearanceValue = StringExtensions.Translate("TemplateName_Attribute_CylinderClearance", culture);
            // Cylinder alert and danger use general resources rather than the measurement setpoint
            // ones.
            this.cylinderAlertValue = StringExtensions.Translate("TemplateName_Attribute_Alert", culture);
            this.cylinderDangerValue = StringExtensions.Translate("TemplateName_Attribute_Danger", culture);

            // Cylinder unit ids, derived after bore diameter, constant pressure and discharge
            // temperature are all set.
            this.cylinderLengthUnitIdValue = this.boreDiameterValue + UnitIdIndicator;
            this.cylinderPressureUnitIdValue = this.constantPressureValueValue + UnitIdIndicator;
            this.cylinderTemperatureUnitIdValue = this.averageDischargeTempValue + UnitIdIndicator;
            // Isentropic exponent names come from general resources.
            this.headIsentropicExponentValue = StringExtensions.Translate("Gen_HeadIsentropicExponentProperty", culture);
            this.crankIsentropicExponentValue = StringExtensions.Translate("Gen_CrankIsentropicExponentProperty", culture);
            // Bandpass and recip scalar names come from channel resources.
            this.bandpassWaveformValue = StringExtensions.Translate("TemplateName_Attribute_BandpassWaveform", culture);
            this.spectralBand = StringExtensions.Translate("TemplateName_Attribute_Channel_SpectralBand", culture);
            this.bpHighFrequency = StringExtensions.Translate("TemplateName_Attribute_Channel_BpHighFrequency", culture);
            this.bpLowFrequency = StringExtensions.Translate("TemplateName_Attribute_Channel_BpLowFrequency", culture);
            this.bpIsIntegrated = StringExtensions.Translate("TemplateName_Attribute_Channel_BpIsIntegrated", culture);
            this.bpFrequencyUnit = StringExtensions.Translate("TemplateName_Attribute_Channel_BpFrequencyUnit", culture);
            this.bpSubunit = StringExtensions.Translate("TemplateName_Attribute_Channel_BpSubunit", culture);
            this.bpWaveformType = StringExtensions.Translate("TemplateName_Attribute_Channel_BpWaveformType", culture);
            this.recipScalarName = StringExtensions.Translate("TemplateName_Attribute_Channel_RecipScalarName", culture);
            this.recipScalarType = StringExtensions.Translate("TemplateName_Attribute_Channel_RecipScalarType", culture);
            // Bookmark names come from resources without an Attribute segment in their keys.
            this.bookmarkAssociatedElementValue = StringExtensions.Translate("TemplateName_BookmarkAssociatedElement", culture);
            this.bookmarkNameValue = StringExtensions.Translate("TemplateName_BookmarkName", culture);
            this.bookmarkDataValue = StringExtensions.Translate("TemplateName_BookmarkData", culture);
            this.bookmarkUrlValue = StringExtensions.Translate("TemplateName_BookmarkUrl", culture);
            this.displayLink = StringExtensions.Translate("TemplateName_Attribute_DisplayLink", culture);
            this.quickView = StringExtensions.Translate("TemplateName_Attribute_QuickView", culture);

            // Stateful-machine names, set last. Nothing else in this method depends on them.
            this.machinePropertyStateValue = StringExtensions.Translate("TemplateName_Attribute_StatefulMachine_CurrentState_Description", culture);
            this.machinePropertyRackName = StringExtensions.Translate("TemplateName_Attribute_StatefulMachine_Rack", culture);
            this.machinePropertyStateName = StringExtensions.Translate("TemplateName_Attribute_StatefulMachine_StateName", culture);
            this.machinePropertyStateColor = StringExtensions.Translate("TemplateName_Attribute_StatefulMachine_StateColor", culture);
            this.machinePropertyDataStatus = StringExtensions.Translate("TemplateName_Attribute_StatefulMachine_DataStatus", culture);
            this.machinePropertyCurrentState = StringExtensions.Translate("TemplateName_Attribute_StatefulMachine_CurrentState", culture);
        }

        /// <summary>
        /// Builds the element-type table of QueryValue descriptors, each pairing a translated name
        /// with its key. It runs after SetPropertyValues, because it reads those fields. Exceptions
        /// are logged and swallowed, so types assigned after a failure are absent.
        /// </summary>
        private void InitializeAssetPropertyMap()
        {
            try
            {
                // A fresh table is assigned before filling, so a failure leaves only the entries
                // assigned so far, not the initializer's empty table.
                this.attributeElementTypeMap = new Dictionary<NormevexAFElementType, IList<QueryValue>>();

                // Node carries only display link and quick view.
                this.attributeElementTypeMap[NormevexAFElementType.Node] = new List<QueryValue>
               {
                   new QueryValue(this.displayLink, DisplayLinkProperty, false, true),
                   new QueryValue(this.quickView, QuickViewProperty, false, true),
               };
                // Bearing lists six attributes. The first two use positional flags and the four
                // after them use the named isGettable argument.
                this.attributeElementTypeMap[NormevexAFElementType.Bearing] = new List<QueryValue>
                {
                    new QueryValue(this.bearingValueFirst, BearingPropertyFirst, false, true),
                    new QueryValue(this.bearingValueSecond, BearingPropertySecond, false, true),
                    new QueryValue(this.bearingValueHorizontalClearance, BearingPropertyHorizontalClearance, isGettable: true),
                    new QueryValue(this.bearingValueVerticalClearance, BearingPropertyVerticalClearance, isGettable: true),
                    new QueryValue(this.bearingValueMachineOrientation, BearingPropertyMachineOrientation, isGettable: true),
                    new QueryValue(this.bearingValueShaftReferenceLocation, BearingPropertyShaftReferenceLocation, isGettable: true),
                };

                // The largest list. Orientation and Scale Factor pass flag pairs (true,false) and
                // (false,false), unlike the (false,true) used by most other entries.
                this.attributeElementTypeMap[NormevexAFElementType.Point] = new List<QueryValue>
                {
                    new QueryValue(this.channelValueNumber, ChannelPropertyNumber, false, true),
                    new QueryValue(this.channelValueType, ChannelPropertyType, false, true),
                    new QueryValue(this.transducerValueDirection, TransducerPropertyDirection, isGettable: true),
                    new QueryValue(this.phaseTriggerValueDirectionOfRotation, PhaseTriggerPropertyDirectionOfRotation, isGettable: true),
                    new QueryValue(this.transducerValueOrientation, TransducerPropertyOrientation, true, false),
                    new QueryValue(this.transducerValueScaleFactor, TransducerPropertyScaleFactor, false, false),
                    new QueryValue(this.channelValueSlotNumber, ChannelPropertySlotNumber, false, true),
                    new QueryValue(this.channelValueSlotName, ChannelPropertySlotName, false, true),
                    new QueryValue(this.measurementValueSpeedReference, MeasurementPropertySpeedReference, false, true),
                    new QueryValue(this.transducerValueName, TransducerPropertyName, false, true),
                    new QueryValue(this.channelValueZeroPosition, ChannelPropertyZeroPosition, false, true),
                    new QueryValue(this.channelValueMachineId, ChannelPropertyMachineId, false, true),
                    new QueryValue(this.channelValueDeviceType, ChannelPropertyDeviceType, false, true),
                    new QueryValue(this.channelValueRecipReference, ChannelPropertyRecipReference, false, true),
                    new QueryValue(this.spectralBand, SpectralBandProperty, false, true),
                    new QueryValue(this.bpHighFrequency, BpHighFrequencyProperty, false, true),
                    new QueryValue(this.bpLowFrequency, BpLowFrequencyProperty, false, true),
                    new QueryValue(this.bpIsIntegrated, BpIsIntegratedProperty, false, true),
                    new QueryValue(this.bpSubunit, BpSubunitProperty, false, true),
                    new QueryValue(this.bpWaveformType, BpWaveformTypeProperty, false, true),
                    new QueryValue(this.recipScalarName, RecipScalarNameProperty, false, true),
                    new QueryValue(this.recipScalarType, RecipScalarTypeProperty, false, true),
            };

                // Measurement lists the four combined setpoints, full-scale limits and the speed
                // reference.
                this.attributeElementTypeMap[NormevexAFElementType.Measurement] = new List<QueryValue>
                {
                    new QueryValue(this.measurementValueSetpointAlertOver, MeasurementPropertySetpointAlertOver, false, true),
                    new QueryValue(this.measurementValueSetpointAlertUnder, MeasurementPropertySetpointAlertUnder, false, true),
                    new QueryValue(this.measurementValueSetpointDangerOver, MeasurementPropertySetpointDangerOver, false, true),
                    new QueryValue(this.measurementValueSetpointDangerUnder, MeasurementPropertySetpointDangerUnder, false, true),
                    new QueryValue(this.measurementValueFullScaleMax, MeasurementPropertyFullScaleMax, false, true),
                    new QueryValue(this.measurementValueFullScaleMin, MeasurementPropertyFullScaleMin, false, true),
                    new QueryValue(this.measurementValueSpeedReference, MeasurementPropertySpeedReference, false, true),
                };

                // Cylinder lists its geometry, channel and clearance names. Clearance, alert,
                // danger and the isentropic exponents use the named isGettable form.
                this.attributeElementTypeMap[NormevexAFElementType.Cylinder] = new List<QueryValue>
                {
                    new QueryValue(this.averageDischargeTempValue, AverageDischargeTempProperty, false, true),
                    new QueryValue(this.averageReferenceTempValue, AverageReferenceTempProperty, false, true),
                    new QueryValue(this.averageSuctionTempValue, AverageSuctionTempProperty, false, true),
                    new QueryValue(this.boreDiameterValue, BoreDiameterProperty, false, true),
                    new QueryValue(this.constantPressureValueValue, ConstantPressureValueProperty, false, true),
                    new QueryValue(this.crankChannelValue, CrankChannelProperty, false, true),
                    new QueryValue(this.crankRodDiameterValue, CrankRodDiameterProperty, false, true),
                    new QueryValue(this.clearanceValue, ClearanceProperty, isGettable: true),
                    new QueryValue(this.headChannelValue, HeadChannelProperty, false, true),
                    new QueryValue(this.headRodDiameterValue, HeadRodDiameterProperty, false, true),
                    new QueryValue(this.horizontalCalcCenterGapValue, HorizontalCalcCenterGapProperty, false, true),
                    new QueryValue(this.horizontalChannelValue, HorizontalChannelProperty, false, true),
                    new QueryValue(this.horizontalOffsetTypeValue, HorizontalOffsetTypeProperty, false, true),
                    new QueryValue(this.horizontalSetupGapValue, HorizontalSetupGapProperty, false, true),
                    new QueryValue(this.cylinderOrderValue, CylinderOrderProperty, false, true),
                    new QueryValue(this.cylinderPinToPistonLengthValue, CylinderPinToPistonLengthProperty, false, true),
                    new QueryValue(this.cylinderPinToTransducerLengthValue, CylinderPinToTransducerLengthProperty, false, true),
                    new QueryValue(this.pistonBottomClearanceValue, PistonBottomClearanceProperty, false, true),
                    new QueryValue(this.pistonMaterialValue, PistonMaterialProperty, false, true),
                    new QueryValue(this.pistonTopClearanceValue, PistonTopClearanceProperty, false, true),
                    new QueryValue(this.setupCrankAngleValue, SetupCrankAngleProperty, false, true),
                    new QueryValue(this.verticalCalcCenterGapValue, VerticalCalcCenterGapProperty, false, true),
                    new QueryValue(this.verticalChannelValue, VerticalChannelProperty, false, true),
                    new QueryValue(this.verticalOffsetTypeValue, VerticalOffsetTypeProperty, false, true),
                    new QueryValue(this.verticalSetupGapValue, VerticalSetupGapProperty, false, true),
                    new QueryValue(this.cylinderAlertValue, CylinderAlertProperty, isGettable: true),
                    new QueryValue(this.cylinderDangerValue, CylinderDangerProperty, isGettable: true),
                    new QueryValue(this.headIsentropicExponentValue, HeadIsentropicExponentProperty, isGettable: true),
                    new QueryValue(this.crankIsentropicExponentValue, CrankIsentropicExponentProperty, isGettable:true),
                 };
     
                // Diagram has its single aggregate status.
                this.attributeElementTypeMap[NormevexAFElementType.Diagram] = new List<QueryValue>
                {
                    new QueryValue(this.diagramValueAggregateStatus, DiagramPropertyAggregateStatus, false, true),
                };
     
                // Rack lists all nine rack attributes.
                this.attributeElementTypeMap[NormevexAFElementType.Rack] = new List<QueryValue>
                {
                    new QueryValue(this.rackValueAlarmEventSequenceNumber, RackPropertyAlarmEventSequenceNumber, isGettable: true),
                    new QueryValue(this.rackValuePiServerName, RackPropertyPiServerName, false, true),
                    new QueryValue(this.rackValueRackVersion, RackPropertyRackVersion, false, true),
                    new QueryValue(this.rackValueRackConfig, RackPropertyRackConfig, false, true),
                    new QueryValue(this.rackValueRackTagConfig, RackPropertyRackTagConfig, false, true),
                    new QueryValue(this.rackValueRootPath, RackPropertyRootPath, false, true),
                    new QueryValue(this.rackValueStatus, RackPropertyStatus, false, true),
                    new QueryValue(this.rackValueSystemEventSequenceNumber, RackPropertySystemEventSequenceNumber, isGettable: true),
                    new QueryValue(this.rackValueIpAddress, RackPropertyIPAddress, false, true),
                };

                // Service lists only heartbeat, status and version.
                this.attributeElementTypeMap[NormevexAFElementType.Service] = new List<QueryValue>
                {
                    new QueryValue(this.serviceValueHeartbeat, ServicePropertyHeartbeat, false, true),
                    new QueryValue(this.serviceValueStatus, ServicePropertyStatus, false, true),
                    new QueryValue(this.serviceValueVersion, ServicePropertyVersion, false, true),
                };

                // Throw lists its names, but not the id or unit-id names derived from them.
                this.attributeElementTypeMap[NormevexAFElementType.Throw] = new List<QueryValue>
                {
                    new QueryValue(this.ambientPressureValue, AmbientPressureProperty, false, true),
                    new QueryValue(this.averageAngleValue, AverageAngleProperty, false, true),
                    new QueryValue(this.connectingRodLengthValue, ConnectingRodLengthProperty, false, true),
                    new QueryValue(this.crossheadAndPinWeightValue, CrossheadAndPinWeightProperty, false, true),
                    new QueryValue(this.directionOfRotationValue, DirectionOfRotationProperty, false, true),
                    new QueryValue(this.firstCylinderValue, FirstCylinderProperty, false, true),
                    new QueryValue(this.frameTypeValue, FrameTypeProperty, false, true),
                    new QueryValue(this.pinToPistonLengthValue, PinToPistonLengthProperty, false, true),
                    new QueryValue(this.pinToTransducerLengthValue, PinToTransducerLengthProperty, false, true),
                    new QueryValue(this.pistonAndRodWeightValue, PistonAndRodWeightProperty, false, true),
                    new QueryValue(this.pistonAngleValue, PistonAngleProperty, false, true),
                    new QueryValue(this.recipPartsMassValue, RecipPartsMassProperty, false, true),
                    new QueryValue(this.rodToTransducerLengthValue, RodToTransducerLengthProperty, false, true),
                    new QueryValue(this.secondCylinderValue, SecondCylinderProperty, false, true),
                    new QueryValue(this.strokeValue, StrokeProperty, false, true),
                    new QueryValue(this.triggleAngleValue, TriggleAngleProperty, false, true),
                    new QueryValue(this.useCrossheadPinWeightTotalValue, UseCrossheadPinWeightTotalProperty, false, true),
                };

                // Waveform ends with the speed reference, which also appears under Point and
                // Measurement.
                this.attributeElementTypeMap[NormevexAFElementType.Waveform] = new List<QueryValue>
                {
                    new QueryValue(this.waveformValueChangeThreshold, WaveformPropertyChangeThreshold, false, true),
                    new QueryValue(this.waveformValueDataIness, WaveformPropertyDataIness, false, true),
                    new QueryValue(this.waveformValueIsDcCoupled, WaveformPropertyIsDcCoupled, false, true),
                    new QueryValue(this.waveformValueIsSync, WaveformPropertyIsSync, false, true),
                    new QueryValue(this.waveformValueMinimumCollectionRate, WaveformPropertyMinimumCollectionRate, false, true),
                    new QueryValue(this.measurementValueSpeedReference, MeasurementPropertySpeedReference, false, true ),
                };
            }
            catch (Exception x)
            {
                // Swallowed after logging, so the constructor continues with whatever entries were
                // assigned.
                x.Log("Bad add to property record map.");
            }
        }

        /// <summary>
        /// Builds the key-to-name table through AttributeKeyDictionary.Add. Every entry uses
        /// version 0. An empty translated value or a conflicting duplicate throws, and the
        /// exception is logged and rethrown, so the constructor fails rather than leave a partial
        /// map.
        /// </summary>
        private void InitializePropertyMap()
        {
            try
            {
                // A new table replaces the field initializer's one, so nothing from before this
                // call remains.
                this.propertyMap = new AttributeKeyDictionary();
                // Each Add pairs a constant key with the field that SetPropertyValues filled. A
                // field left null or empty makes Add throw here.
                this.propertyMap.Add(new QueryFields(BaseElementPropertyConfiguredName, 0), this.baseElementValueConfiguredName);
                this.propertyMap.Add(new QueryFields(BandpassWaveformProperty, 0), this.bandpassWaveformValue);

                this.propertyMap.Add(new QueryFields(HydroPropertySensorGapDistance, 0), this.hydroValueSensorGapDistance);
                this.propertyMap.Add(new QueryFields(HydroPropertySensorGapVoltage, 0), this.hydroValueSensorGapVoltage);
                this.propertyMap.Add(new QueryFields(HydroPropertyInstalledSensorThickness, 0), this.hydroValueInstalledSensorThickness);
                this.propertyMap.Add(new QueryFields(HydroPropertyHydroAssetChannelSensorCount, 0), this.hydroValueHydroAssetChannelSensorCount);
                this.propertyMap.Add(new QueryFields(HydroPropertyPoleCount, 0), this.hydroValuePoleCount);
                this.propertyMap.Add(new QueryFields(HydroPropertyLeadingPole, 0), this.hydroValueLeadingPole);
                this.propertyMap.Add(new QueryFields(HydroPropertyPoleCountDirection, 0), this.hydroValuePoleCountDirection);
                this.propertyMap.Add(new QueryFields(HydroPropertySensorLowerTriggerLevel, 0), this.hydroValueSensorLowerTriggerLevel);
                this.propertyMap.Add(new QueryFields(HydroPropertySensorUpperTriggerLevel, 0), this.hydroValueSensorUpperTriggerLevel);
                this.propertyMap.Add(new QueryFields(HydroPropertyHistogramBinWidthVoltage, 0), this.hydroValueHistogramBinWidthVoltage);
                this.propertyMap.Add(new QueryFields(HydroPropertyPoleSamplePercentage, 0), this.hydroValuePoleSamplePercentage);
                this.propertyMap.Add(new QueryFields(HydroPropertyName, 0), this.hydroValueName);
                this.propertyMap.Add(new QueryFields(HydroPropertyNumber, 0), this.hydroValueNumber);

                // Bearing entries include the two id names and the clearance unit id derived in
                // SetPropertyValues.
                this.propertyMap.Add(new QueryFields(BearingPropertyX, 0), this.bearingValueX);
                this.propertyMap.Add(new QueryFields(BearingPropertyY, 0), this.bearingValueY);
                this.propertyMap.Add(new QueryFields(BearingPropertyFirst, 0), this.bearingValueFirst);
                this.propertyMap.Add(new QueryFields(BearingPropertySecond, 0), this.bearingValueSecond);
                this.propertyMap.Add(new QueryFields(BearingPropertyFirstId, 0), this.bearingValueFirstId);
                this.propertyMap.Add(new QueryFields(BearingPropertySecondId, 0), this.bearingValueSecondId);
                this.propertyMap.Add(new QueryFields(BearingPropertyHorizontalClearance, 0), this.bearingValueHorizontalClearance);
                this.propertyMap.Add(new QueryFields(BearingPropertyVerticalClearance, 0), this.bearingValueVerticalClearance);
                this.propertyMap.Add(new QueryFields(BearingClearanceUnitIdProperty, 0), this.bearingClearanceUnitIdValue);
                this.propertyMap.Add(new QueryFields(BearingPropertyMachineOrientation, 0), this.bearingValueMachineOrientation);
                this.propertyMap.Add(new QueryFields(BearingPropertyShaftReferenceLocation, 0), this.bearingValueShaftReferenceLocation);

                this.propertyMap.Add(new QueryFields(MeasurementPropertyDataValue, 0), this.measurementValueDataValue);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyDataStatus, 0), this.measurementValueDataStatus);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyScaledData, 0), this.measurementValueScaledData);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyIsPrimary, 0), this.measurementValueIsPrimary);
                // The Subunit key takes the SubUnitId field, which holds the same translation as
                // the SubUnit field.
                this.propertyMap.Add(new QueryFields(MeasurementPropertySubUnit, 0), this.measurementValueSubUnitId);

                this.propertyMap.Add(new QueryFields(MeasurementPropertyUnitId, 0), this.measurementValueUnitId);

                this.propertyMap.Add(new QueryFields(MeasurementPropertyType, 0), this.measurementValueType);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyTypeId, 0), this.measurementValueTypeId);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyIndex, 0), this.measurementValueIndex);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyNx, 0), this.measurementValueNx);

                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointAlertOver, 0), this.measurementValueSetpointAlertOver);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointDangerOver, 0), this.measurementValueSetpointDangerOver);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointAlertUnder, 0), this.measurementValueSetpointAlertUnder);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointDangerUnder, 0), this.measurementValueSetpointDangerUnder);

                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointAlert, 0), this.measurementValueSetpointAlert);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointDanger, 0), this.measurementValueSetpointDanger);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointOver, 0), this.measurementValueSetpointOver);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointUnder, 0), this.measurementValueSetpointUnder);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointDangerMethod, 0), this.measurementValueSetpointDangerMethod);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySetpointAlertMethod, 0), this.measurementValueSetpointAlertMethod);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyFullScaleMin, 0), this.measurementValueFullScaleMin);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyFullScaleMax, 0), this.measurementValueFullScaleMax);
                this.propertyMap.Add(new QueryFields(MeasurementPropertySpeedReference, 0), this.measurementValueSpeedReference);
                // The speed reference and its id map to names that differ only by
                // ElementIdIndicator.
                this.propertyMap.Add(new QueryFields(MeasurementPropertySpeedReferenceId, 0), this.measurementValueSpeedReferenceId);

                this.propertyMap.Add(new QueryFields(MeasurementPropertySlowrollData, 0), this.measurementValueSlowrollData);

                this.propertyMap.Add(new QueryFields(MeasurementPropertyScaleId, 0), this.measurementValueScaleId);
                this.propertyMap.Add(new QueryFields(MeasurementPropertyPhaseMeasurement, 0), this.measurementValuePhaseMeasurement);
              
                this.propertyMap.Add(new QueryFields(MeasurementPropertyMachineState, 0), this.measurementValueMachineState);

                // Value and key are the same constant for these four, so a lookup returns the key
                // text unchanged.
                this.propertyMap.Add(new QueryFields(MeasurementPropertyStateDefinitionsAlertOver, 0), this.measurementValueStateDefinitionsAlertOver );
                this.propertyMap.Add(new QueryFields(MeasurementPropertyStateDefinitionsAlertUnder, 0), this.measurementValueStateDefinitionsAlertUnder );
                this.propertyMap.Add(new QueryFields(MeasurementPropertyStateDefinitionsDangerOver, 0), this.measurementValueStateDefinitionsDangerOver );
                this.propertyMap.Add(new QueryFields(MeasurementPropertyStateDefinitionsDangerUnder, 0), this.measurementValueStateDefinitionsDangerUnder );

                this.propertyMap.Add(new QueryFields(WaveformPropertyDataRate, 0), this.waveformValueDataRate);
                this.propertyMap.Add(new QueryFields(WaveformPropertyDataLength, 0), this.waveformValueDataLength);
                this.propertyMap.Add(new QueryFields(WaveformPropertyIsSync, 0), this.waveformValueIsSync);
                this.propertyMap.Add(new QueryFields(WaveformPropertyIsDcCoupled, 0), this.waveformValueIsDcCoupled);
                this.propertyMap.Add(new QueryFields(WaveformPropertyDataIness, 0), this.waveformValueDataIness);
                this.propertyMap.Add(new QueryFields(WaveformPropertyChangeThreshold, 0), this.waveformValueChangeThreshold);
                this.propertyMap.Add(new QueryFields(WaveformPropertyMinimumCollectionRate, 0), this.waveformValueMinimumCollectionRate);

                this.propertyMap.Add(new QueryFields(ChannelPropertyRack, 0), this.channelValueRack);
                this.propertyMap.Add(new QueryFields(ChannelPropertyRackId, 0), this.channelValueRackId);
                this.propertyMap.Add(new QueryFields(ChannelPropertyNumber, 0), this.channelValueNumber);
                this.propertyMap.Add(new QueryFields(ChannelPropertyStatus, 0), this.channelValueStatus);
                this.propertyMap.Add(new QueryFields(ChannelPropertyMaskedStatus, 0), this.channelValueMaskedStatus);
                this.propertyMap.Add(new QueryFields(ChannelPropertyStatusMask, 0), this.channelValueStatusMask);
                this.propertyMap.Add(new QueryFields(ChannelPropertySlotNumber, 0), this.channelValueSlotNumber);
                this.propertyMap.Add(new QueryFields(ChannelPropertySlotName, 0), this.channelValueSlotName);
                this.propertyMap.Add(new QueryFields(ChannelPropertyType, 0), this.channelValueType);
                this.propertyMap.Add(new QueryFields(ChannelPropertyScaledZeroPosition, 0), this.channelValueScaledZeroPosition);
                this.propertyMap.Add(new QueryFields(ChannelPropertyZeroPosition, 0), this.channelValueZeroPosition);
                this.propertyMap.Add(new QueryFields(ChannelPropertySampleRate, 0), this.channelValueSampleRate);
                this.propertyMap.Add(new QueryFields(ChannelPropertySpeed, 0), this.channelValueSpeed);
                this.propertyMap.Add(new QueryFields( ChannelPropertyMachineOrder, 0), this.channelValueMachineOrder);
                this.propertyMap.Add(new QueryFields( ChannelPropertyName, 0), this.channelValueName);
                this.propertyMap.Add(new QueryFields( ChannelPropertyDescription, 0), this.channelValueDescription);
                this.propertyMap.Add(new QueryFields( ChannelPropertyHighTriggerSpeed, 0), this.channelValueHighTriggerSpeed);
                this.propertyMap.Add(new QueryFields( ChannelPropertyLowTriggerSpeed, 0), this.channelValueLowTriggerSpeed);
                this.propertyMap.Add(new QueryFields(ChannelPropertyMachineId, 0), this.channelValueMachineId);
                this.propertyMap.Add(new QueryFields(ChannelPropertyDeviceType, 0), this.channelValueDeviceType);
                this.propertyMap.Add(new QueryFields(ChannelPropertyRecipReference, 0), this.channelValueRecipReference);
                this.propertyMap.Add(new QueryFields(ChannelPropertyRecipReferenceId, 0), this.channelValueRecipReferenceId);

                this.propertyMap.Add(new QueryFields(DiagramPropertyAggregateStatus, 0), this.diagramValueAggregateStatus);

                this.propertyMap.Add(new QueryFields(TransducerPropertyDirection, 0), this.transducerValueDirection);
                this.propertyMap.Add(new QueryFields(TransducerPropertyOrientation, 0), this.transducerValueOrientation);
                this.propertyMap.Add(new QueryFields(TransducerPropertyScaleFactor, 0), this.transducerValueScaleFactor);
                this.propertyMap.Add(new QueryFields(TransducerPropertyScaleFactorUOM, 0), this.transducerValueScaleFactorUOM);
                this.propertyMap.Add(new QueryFields(TransducerPropertyScaleFactorUOMId, 0), this.transducerValueScaleFactorUOMId);
                this.propertyMap.Add(new QueryFields(TransducerPropertyName, 0), this.transducerValueName);

                this.propertyMap.Add(new QueryFields(PhaseTriggerPropertyDirectionOfRotation, 0), this.phaseTriggerValueDirectionOfRotation);
                // Maps to the same text as the "Data" key above. This is allowed because the keys
                // differ.
                this.propertyMap.Add(new QueryFields(PhaseTriggerPropertyRunningSpeedRpm, 0), this.phaseTriggerValueRunningSpeedRpm);

                this.propertyMap.Add(new QueryFields(RackPropertyStatus, 0), this.rackValueStatus);
                this.propertyMap.Add(new QueryFields(RackPropertyPiServerName, 0), this.rackValuePiServerName);
                this.propertyMap.Add(new QueryFields(RackPropertySystemEventSequenceNumber, 0), this.rackValueSystemEventSequenceNumber);
                this.propertyMap.Add(new QueryFields(RackPropertyAlarmEventSequenceNumber, 0), this.rackValueAlarmEventSequenceNumber);
                this.propertyMap.Add(new QueryFields(RackPropertyRootPath, 0), this.rackValueRootPath);
                this.propertyMap.Add(new QueryFields(RackPropertyRackVersion, 0), this.rackValueRackVersion);
                this.propertyMap.Add(new QueryFields(RackPropertyRackConfig, 0), this.rackValueRackConfig);
                this.propertyMap.Add(new QueryFields(RackPropertyRackTagConfig, 0), this.rackValueRackTagConfig);
                this.propertyMap.Add(new QueryFields(RackPropertyIPAddress, 0), this.rackValueIpAddress);

                this.propertyMap.Add(new QueryFields(ServicePropertyStatus, 0), this.serviceValueStatus);
                this.propertyMap.Add(new QueryFields(ServicePropertyHeartbeat, 0), this.serviceValueHeartbeat);
                this.propertyMap.Add(new QueryFields(ServicePropertyVersion, 0), this.serviceValueVersion);
                this.propertyMap.Add(new QueryFields(ServicePropertyExtractorVersion, 0), this.serviceValueExtractorVersion);
                this.propertyMap.Add(new QueryFields(ServicePropertyIPAddress, 0), this.serviceValueIpAddress);
                this.propertyMap.Add(new QueryFields(ServicePropertyRunAsAccount, 0), this.serviceValueRunAsAccount);

                this.propertyMap.Add(new QueryFields(EventPropertyType, 0), this.eventValueType);
                this.propertyMap.Add(new QueryFields(EventPropertySeverity, 0), this.eventValueSeverity);
                this.propertyMap.Add(new QueryFields(EventPropertyDirection, 0), this.eventValueDirection);
                this.propertyMap.Add(new QueryFields(EventPropertyExpression, 0), this.eventValueExpression);
                this.propertyMap.Add(new QueryFields(EventPropertySourceId, 0), this.eventValueSourceId);
                this.propertyMap.Add(new QueryFields(EventPropertyColor, 0), this.eventValueColor);
                this.propertyMap.Add(new QueryFields(EventPropertyAssetPath, 0), this.eventValueAssetPath);

                this.propertyMap.Add(new QueryFields(ReferencePropertyTimestamp, 0), this.referenceValueTimestamp);
                this.propertyMap.Add(new QueryFields(ReferencePropertyStartTime, 0), this.referenceValueStartTime);
                this.propertyMap.Add(new QueryFields(ReferencePropertyEndTime, 0), this.referenceValueEndTime);
                this.propertyMap.Add(new QueryFields(ReferencePropertyFlags, 0), this.referenceValueFlags);
                this.propertyMap.Add(new QueryFields(ReferencePropertyAnnotation, 0), this.referenceValueAnnotation);
                this.propertyMap.Add(new QueryFields(ReferencePropertyIsManual, 0), this.referenceValueIsManual);
                this.propertyMap.Add(new QueryFields(ReferencePropertyManualValue, 0), this.referenceValueManualValue);

                // Throw unit ids, mapped to names built with UnitIdIndicator.
                this.propertyMap.Add(new QueryFields(ThrowLengthUnitIdProperty,0), this.throwLengthUnitIdValue);
                this.propertyMap.Add(new QueryFields(ThrowPressureUnitIdProperty,0), this.throwPressureUnitIdValue);
                this.propertyMap.Add(new QueryFields(ThrowClearanceUnitIdProperty,0), this.throwClearanceUnitIdValue);
                this.propertyMap.Add(new QueryFields(ThrowWeightUnitIdProperty,0), this.throwWeightUnitIdValue);

                this.propertyMap.Add(new QueryFields(AmbientPressureProperty,0), this.ambientPressureValue);
                this.propertyMap.Add(new QueryFields(AverageAngleProperty,0), this.averageAngleValue);
                this.propertyMap.Add(new QueryFields(ConnectingRodLengthProperty,0), this.connectingRodLengthValue);
                this.propertyMap.Add(new QueryFields(CrossheadAndPinWeightProperty,0), this.crossheadAndPinWeightValue);
                this.propertyMap.Add(new QueryFields(DirectionOfRotationProperty,0), this.directionOfRotationValue);
                this.propertyMap.Add(new QueryFields(FirstCylinderProperty,0), this.firstCylinderValue);
                this.propertyMap.Add(new QueryFields(FirstCylinderIdProperty,0), this.firstCylinderIdValue);
                this.propertyMap.Add(new QueryFields(FrameTypeProperty,0), this.frameTypeValue);
                this.propertyMap.Add(new QueryFields(PinToPistonLengthProperty,0), this.pinToPistonLengthValue);
                this.propertyMap.Add(new QueryFields(PinToTransducerLengthProperty,0), this.pinToTransducerLengthValue);
                this.propertyMap.Add(new QueryFields(PistonAndRodWeightProperty,0), this.pistonAndRodWeightValue);
                this.propertyMap.Add(new QueryFields(PistonAngleProperty,0), this.pistonAngleValue);
                this.propertyMap.Add(new QueryFields(PistonClearanceProperty,0), this.pistonClearanceValue);
                this.propertyMap.Add(new QueryFields(RecipPartsMassProperty,0), this.recipPartsMassValue);
                this.propertyMap.Add(new QueryFields(RodToTransducerLengthProperty,0), this.rodToTransducerLengthValue);
                this.propertyMap.Add(new QueryFields(SecondCylinderProperty,0), this.secondCylinderValue);
                this.propertyMap.Add(new QueryFields(SecondCylinderIdProperty,0), this.secondCylinderIdValue);
                this.propertyMap.Add(new QueryFields(StrokeProperty,0), this.strokeValue);
                this.propertyMap.Add(new QueryFields(TriggleAngleProperty,0), this.triggleAngleValue);
                this.propertyMap.Add(new QueryFields(UseCrossheadPinWeightTotalProperty,0), this.useCrossheadPinWeightTotalValue);

                // Cylinder entries, including three unit-id names and four channel-id names.
                this.propertyMap.Add(new QueryFields(CylinderLengthUnitIdProperty, 0), this.cylinderLengthUnitIdValue);
                this.propertyMap.Add(new QueryFields(CylinderPressureUnitIdProperty, 0), this.cylinderPressureUnitIdValue);
                this.propertyMap.Add(new QueryFields(CylinderTemperatureUnitIdProperty, 0), this.cylinderTemperatureUnitIdValue);
                this.propertyMap.Add(new QueryFields(AverageDischargeTempProperty, 0), this.averageDischargeTempValue);
                this.propertyMap.Add(new QueryFields(AverageReferenceTempProperty, 0), this.averageReferenceTempValue);
                this.propertyMap.Add(new QueryFields(AverageSuctionTempProperty, 0), this.averageSuctionTempValue);
                this.propertyMap.Add(new QueryFields(BoreDiameterProperty, 0), this.boreDiameterValue);
                this.propertyMap.Add(new QueryFields(ConstantPressureValueProperty, 0), this.constantPressureValueValue);
                this.propertyMap.Add(new QueryFields(CrankChannelProperty, 0), this.crankChannelValue);
                this.propertyMap.Add(new QueryFields(CrankChannelIdProperty, 0), this.crankChannelIdValue);
                this.propertyMap.Add(new QueryFields(CrankRodDiameterProperty, 0), this.crankRodDiameterValue);
                this.propertyMap.Add(new QueryFields(HeadChannelProperty, 0), this.headChannelValue);
                this.propertyMap.Add(new QueryFields(HeadChannelIdProperty, 0), this.headChannelIdValue);
                this.propertyMap.Add(new QueryFields(HeadRodDiameterProperty, 0), this.headRodDiameterValue);
                this.propertyMap.Add(new QueryFields(HorizontalCalcCenterGapProperty, 0), this.horizontalCalcCenterGapValue);
                this.propertyMap.Add(new QueryFields(HorizontalChannelProperty, 0), this.horizontalChannelValue);
                this.propertyMap.Add(new QueryFields(HorizontalChannelIdProperty, 0), this.horizontalChannelIdValue);
                this.propertyMap.Add(new QueryFields(HorizontalOffsetTypeProperty, 0), this.horizontalOffsetTypeValue);
                this.propertyMap.Add(new QueryFields(HorizontalSetupGapProperty, 0), this.horizontalSetupGapValue);
                this.propertyMap.Add(new QueryFields(CylinderPinToPistonLengthProperty, 0), this.cylinderPinToPistonLengthValue);
                this.propertyMap.Add(new QueryFields(CylinderPinToTransducerLengthProperty, 0), this.cylinderPinToTransducerLengthValue);
                this.propertyMap.Add(new QueryFields(PistonBottomClearanceProperty, 0), this.pistonBottomClearanceValue);
                this.propertyMap.Add(new QueryFields(PistonMaterialProperty, 0), this.pistonMaterialValue);
                this.propertyMap.Add(new QueryFields(PistonTopClearanceProperty, 0), this.pistonTopClearanceValue);
                this.propertyMap.Add(new QueryFields(SetupCrankAngleProperty, 0), this.setupCrankAngleValue);
                this.propertyMap.Add(new QueryFields(VerticalCalcCenterGapProperty, 0), this.verticalCalcCenterGapValue);
                this.propertyMap.Add(new QueryFields(VerticalChannelProperty, 0), this.verticalChannelValue);
                this.propertyMap.Add(new QueryFields(VerticalChannelIdProperty, 0), this.verticalChannelIdValue);
                this.propertyMap.Add(new QueryFields(VerticalOffsetTypeProperty, 0), this.verticalOffsetTypeValue);
                this.propertyMap.Add(new QueryFields(VerticalSetupGapProperty, 0), this.verticalSetupGapValue);
                this.propertyMap.Add(new QueryFields(CylinderOrderProperty, 0), this.cylinderOrderValue);
                this.propertyMap.Add(new QueryFields(ClearanceProperty, 0), this.clearanceValue);
                this.propertyMap.Add(new QueryFields(CylinderAlertProperty, 0), this.cylinderAlertValue);
                this.propertyMap.Add(new QueryFields(CylinderDangerProperty, 0), this.cylinderDangerValue);

                this.propertyMap.Add(new QueryFields(HeadIsentropicExponentProperty, 0), this.headIsentropicExponentValue);
                this.propertyMap.Add(new QueryFields(CrankIsentropicExponentProperty, 0), this.crankIsentropicExponentValue);

                this.propertyMap.Add(new QueryFields(SpectralBandProperty, 0), this.spectralBand);
                this.propertyMap.Add(new QueryFields(BpHighFrequencyProperty,0), this.bpHighFrequency);
                this.propertyMap.Add(new QueryFields(BpLowFrequencyProperty,0), this.bpLowFrequency);
                this.propertyMap.Add(new QueryFields(BpIsIntegratedProperty,0), this.bpIsIntegrated);
                this.propertyMap.Add(new QueryFields(BpFrequencyUnitProperty,0), this.bpFrequencyUnit);
                this.propertyMap.Add(new QueryFields(BpSubunitProperty,0), this.bpSubunit);
                this.propertyMap.Add(new QueryFields(BpWaveformTypeProperty,0), this.bpWaveformType);
                this.propertyMap.Add(new QueryFields(RecipScalarNameProperty, 0), this.recipScalarName);
                this.propertyMap.Add(new QueryFields(RecipScalarTypeProperty, 0), this.recipScalarType);

                this.propertyMap.Add(new QueryFields(BookmarkAssociatedElementProperty, 0), this.bookmarkAssociatedElementValue);
                this.propertyMap.Add(new QueryFields(BookmarkNameProperty, 0), this.bookmarkNameValue);
                this.propertyMap.Add(new QueryFields(BookmarkDataProperty, 0), this.bookmarkDataValue);
                this.propertyMap.Add(new QueryFields(BookmarkUrlProperty, 0), this.bookmarkUrlValue);

                // Display link and quick view also appear in the Node descriptor list.
                this.propertyMap.Add(new QueryFields(DisplayLinkProperty,0 ), this.displayLink);
                this.propertyMap.Add(new QueryFields(QuickViewProperty, 0 ), this.quickView);

              
                // Stateful-machine entries come last.
                this.propertyMap.Add(new QueryFields( MachinePropertyStateValue, 0), this.machinePropertyStateValue);
                this.propertyMap.Add(new QueryFields( MachinePropertyRackName, 0), this.machinePropertyRackName);
                this.propertyMap.Add(new QueryFields( MachinePropertyStateName, 0), this.machinePropertyStateName);
                this.propertyMap.Add(new QueryFields( MachinePropertyStateColor, 0), this.machinePropertyStateColor);
                this.propertyMap.Add(new QueryFields( MachinePropertyDataStatus, 0), this.machinePropertyDataStatus);
                this.propertyMap.Add(new QueryFields( MachinePropertyCurrentState, 0), this.machinePropertyCurrentState);
            }
            catch (Exception x)
            {
                // The error is logged, then rethrown by the next line, so the constructor
                // propagates it.
                x.Log("Bad add to property map");
                throw;
            }
        }

        /// <summary>
        /// True for a type assigned in InitializeAssetPropertyMap, including when that list is
        /// empty. Types such as hydro are never added and give false.
        /// </summary>
        public bool IsAssetTypeMapped(NormevexAFElementType assetType)
        {
            return this.attributeElementTypeMap.ContainsKey(assetType);
        }

        /// <summary>
        /// Returns the list stored for the type, so callers share it with the map. An unmapped type
        /// gets a new empty list on each call.
        /// </summary>
        public IList<QueryValue> GetMappedAssetProperties(NormevexAFElementType assetType)
        {
            if (!this.attributeElementTypeMap.TryGetValue(assetType, out var AttributeList))
            {
                return new List<QueryValue>();
            }

            return AttributeList;
        }

        /// <summary>
        /// Maps a culture-neutral key to its translated name. A null or empty path, or a key that
        /// is not in the map, comes back unchanged. Every entry uses version 0, so any other
        /// version always misses; GetMappedPath("Data", 1) returns "Data".
        /// </summary>
        public string GetMappedPath(string path, int version = 0)
        {
            // This guard must come before QueryFields is built, because its GetHashCode would
            // throw on a null property.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // The comparison is ordinal and case-sensitive, so "data" misses and is returned as
            // given.
            if (!this.propertyMap.TryGetValue(new QueryFields(path, version), out var mappedPath))
            {
                return path;
            }

            return mappedPath;
        }

        /// <summary>
        /// True only for the two bearing clearance keys, compared ordinally against the constants.
        /// A translated clearance name or any other key gives false.
        /// </summary>
        public bool IsPreferenceDependent(string attribute)
        {
            return attribute == BearingPropertyHorizontalClearance || attribute == BearingPropertyVerticalClearance;
        }
    }
}
